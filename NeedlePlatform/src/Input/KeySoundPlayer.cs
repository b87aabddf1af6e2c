using System.Diagnostics;
using System.Runtime.InteropServices;
using Needle.Diagnostics;
using Needle.Keys;

namespace Needle.Platform.Input;

/// <summary>
/// Plays key sounds the moment a key moves: the set's takes (KeyBank: made, or recorded), each press on the
/// next of a few waveOut voices so quick keys overlap, the take and its level picked from the gap since the
/// key's last sound. A failed output is retried only after a while (SoundOutputGate).
/// </summary>
public sealed class KeySoundPlayer : IDisposable
{
	const int Voices = 6;
	readonly object gate = new();
	readonly Dictionary<string, KeyBank> banks = [];
	readonly Dictionary<(bool, KeyKind), long> last = [];
	readonly SoundOutputGate output = new();
	readonly Voice[] voices = new Voice[Voices];
	readonly Stopwatch clock = Stopwatch.StartNew();
	int next;
	float loudness = 1;

	/// <summary>The level of every key sound, 0–1.</summary>
	public void SetLoudness(double level)
	{
		lock (gate) loudness = (float)Math.Clamp(level, 0, 1);
	}

	/// <summary>Builds the set's takes ahead of the first key, and opens the output.</summary>
	public void Warm(KeySet? set)
	{
		lock (gate)
		{
			Bank(set);
			Open();
		}
	}

	public void Press(KeyKind kind, KeySet? set, double volume) => Play(kind, set, volume, true);

	public void Release(KeyKind kind, KeySet? set, double volume) => Play(kind, set, volume, false);

	/// <summary>The output changed: the voices are closed and opened again on the next key.</summary>
	public void Reset()
	{
		lock (gate)
		{
			Close();
			output.Reset();
		}
	}

	void Play(KeyKind kind, KeySet? set, double volume, bool press)
	{
		lock (gate)
		{
			var (takes, lo, hi) = Bank(set).For(kind, press);
			if (takes.Count == 0 || !Open()) return;
			long now = clock.ElapsedTicks;
			double gap = last.TryGetValue((press, kind), out var before) ? (now - before) / (double)Stopwatch.Frequency : 1;
			last[(press, kind)] = now;
			var (index, mod) = KeyBank.Pick(takes.Count, gap, Random.Shared.Next(-1, 2));
			float gain = (float)Math.Clamp(volume, 0, 1) * loudness * mod * (lo + (float)Random.Shared.NextDouble() * (hi - lo));
			if (voices[next].Play(takes[index], gain)) output.Played();
			else if (output.PlayFailed()) Log.Warn("keys: a sound didn't play");
			next = (next + 1) % Voices;
		}
	}

	KeyBank Bank(KeySet? set)
	{
		var id = set?.Id ?? KeySet.MadeSets[0].Id;
		if (banks.TryGetValue(id, out var bank)) return bank;
		bank = set?.Path is { } folder ? KeyBank.Recorded(folder)
			: KeyBank.Made(Enum.TryParse<KeyProfile>(set?.Name, true, out var profile) ? profile : default);
		return banks[id] = bank;
	}

	bool Open()
	{
		if (voices[0] is not null) return true;
		double now = clock.Elapsed.TotalSeconds;
		if (!output.MayTry(now)) return false;
		try
		{
			for (int i = 0; i < Voices; i++) voices[i] = new Voice();
			if (output.Opened()) Log.Info("keys: the sound output is back");
			return true;
		}
		catch (Exception e)
		{
			Close();
			if (output.Failed(now)) Log.Warn("keys: no sound output (" + e.Message + ")");
			return false;
		}
	}

	void Close()
	{
		for (int i = 0; i < Voices; i++) { voices[i]?.Dispose(); voices[i] = null!; }
	}

	public void Dispose()
	{
		lock (gate) Close();
	}

	/// <summary>One waveOut stream of 32-bit float mono at the takes' rate; a new sound cuts the one still playing on it.</summary>
	sealed class Voice : IDisposable
	{
		readonly nint device;
		nint header, samples;

		public unsafe Voice()
		{
			var format = new Native.WAVEFORMATEX { wFormatTag = 3, nChannels = 1, nSamplesPerSec = KeyRecipe.Rate,
				nAvgBytesPerSec = KeyRecipe.Rate * 4, nBlockAlign = 4, wBitsPerSample = 32 };
			int result = Native.waveOutOpen(out device, -1 /* WAVE_MAPPER */, in format, 0, 0, 0);
			if (result != 0) throw new InvalidOperationException($"waveOutOpen failed ({result})");
		}

		public unsafe bool Play(float[] take, float gain)
		{
			Native.waveOutReset(device);
			Free();
			samples = Marshal.AllocHGlobal(take.Length * 4);
			var into = new Span<float>((void*)samples, take.Length);
			for (int i = 0; i < take.Length; i++) into[i] = take[i] * gain;
			header = Marshal.AllocHGlobal(sizeof(Native.WAVEHDR));
			*(Native.WAVEHDR*)header = new Native.WAVEHDR { lpData = samples, dwBufferLength = (uint)(take.Length * 4) };
			int size = sizeof(Native.WAVEHDR);
			return Native.waveOutPrepareHeader(device, header, size) == 0 && Native.waveOutWrite(device, header, size) == 0;
		}

		unsafe void Free()
		{
			if (header != 0)
			{
				Native.waveOutUnprepareHeader(device, header, sizeof(Native.WAVEHDR));
				Marshal.FreeHGlobal(header);
				header = 0;
			}
			if (samples != 0) { Marshal.FreeHGlobal(samples); samples = 0; }
		}

		public void Dispose()
		{
			Native.waveOutReset(device);
			Free();
			Native.waveOutClose(device);
		}
	}
}
