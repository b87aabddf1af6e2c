using Needle.Island;

namespace Needle.Platform;

/// <summary>The timer's alarm: one of Windows' own alarm and ring sounds (Windows\Media), at the island's volume.</summary>
public static class TimerAlarm
{
	public static string FileOf(string name) =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", name + ".wav");

	/// <summary>Starts the sound; returns how long it plays, or null when unknown (nothing could be played).</summary>
	public static TimeSpan? Ring(string name, double volume)
	{
		var path = FileOf(AlarmSounds.Pick(name, AlarmSounds.Available(n => File.Exists(FileOf(n)))));
		if (!File.Exists(path)) return null;
		var wav = File.ReadAllBytes(path);
		Scale(wav, Math.Clamp(volume, AlarmSounds.MinVolume, 1));
		MemorySound.Play(wav);
		return AlarmSounds.WavLength(new MemoryStream(wav));
	}

	public static void Stop() => Native.PlaySound(0, 0, 0);

	/// <summary>Turns 16-bit PCM samples down in place; other formats play as they are.</summary>
	static void Scale(byte[] wav, double volume)
	{
		if (wav.Length < 44 || BitConverter.ToInt16(wav, 20) != 1 || BitConverter.ToInt16(wav, 34) != 16) return;
		for (int at = 12; at + 8 <= wav.Length;)
		{
			int size = BitConverter.ToInt32(wav, at + 4);
			if (wav[at] == 'd' && wav[at + 1] == 'a' && wav[at + 2] == 't' && wav[at + 3] == 'a')
			{
				for (int i = at + 8; i + 1 < Math.Min(wav.Length, at + 8 + size); i += 2)
				{
					var s = (short)(BitConverter.ToInt16(wav, i) * volume);
					wav[i] = (byte)s; wav[i + 1] = (byte)(s >> 8);
				}
				return;
			}
			if (size < 0) return;
			at += 8 + size + (size & 1);
		}
	}
}
