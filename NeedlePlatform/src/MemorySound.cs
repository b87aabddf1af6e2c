using System.Runtime.InteropServices;
using Needle.Island;

namespace Needle.Platform;

/// <summary>A WAV held in memory played without blocking (PlaySound SND_MEMORY); one sound at a time for the process.</summary>
public static class MemorySound
{
	static readonly object gate = new();
	static nint playing;
	static DateTime ends;

	public static void Play(byte[] wav)
	{
		lock (gate)
		{
			// The bytes must stay put while Windows plays them, so they are copied out of the managed heap.
			var copy = Marshal.AllocHGlobal(wav.Length);
			Marshal.Copy(wav, 0, copy, wav.Length);
			Native.PlaySound(copy, 0, Native.SND_MEMORY | Native.SND_ASYNC | Native.SND_NODEFAULT);
			if (playing != 0) Marshal.FreeHGlobal(playing);
			playing = copy;
			ends = DateTime.UtcNow + (AlarmSounds.WavLength(new MemoryStream(wav)) ?? TimeSpan.Zero);
		}
	}

	/// <summary>Waits for the sound still playing to end, at most <paramref name="most"/>, so a closing process doesn't cut it off.</summary>
	public static void LetFinish(TimeSpan most)
	{
		TimeSpan left;
		lock (gate) left = ends - DateTime.UtcNow;
		if (left > TimeSpan.Zero) Thread.Sleep(left < most ? left : most);
	}
}
