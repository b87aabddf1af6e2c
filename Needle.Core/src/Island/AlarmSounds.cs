using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Needle.Island;

/// <summary>
/// The alarm sounds to pick from: two families of ten numbered sounds, the
/// ones present on the system, and the length of a sound file.
/// </summary>
public static class AlarmSounds
{
	public const string Default = "Alarm01";
	public const string Alarm = "Alarm";
	public const string Ring = "Ring";
	public const double MinVolume = 0.05;

	/// <summary>Every sound name there may be, alarms first, then rings.</summary>
	public static IReadOnlyList<string> Candidates { get; } =
		[.. Enumerable.Range(1, 10).Select(n => Name(Alarm, n)), .. Enumerable.Range(1, 10).Select(n => Name(Ring, n))];

	/// <summary>The candidates that exist.</summary>
	public static IReadOnlyList<string> Available(Func<string, bool> exists) => [.. Candidates.Where(exists)];

	/// <summary>The chosen sound while it is available, otherwise the default,
	/// or the first available one when the default is missing.</summary>
	public static string Pick(string? sound, IReadOnlyList<string> available)
	{
		// The chosen sound is kept only while it is present; a missing one falls through to the
		// default.
		if (sound is not null && available.Contains(sound)) return sound;
		// With nothing available the default is still returned, so the caller always gets a name.
		return available.Count != 0 && !available.Contains(Default) ? available[0] : Default;
	}

	public static string Name(string family, int number) => $"{family}{number:00}";

	/// <summary>The family and number of a sound name, or null when it is not one.</summary>
	public static (string Family, int Number)? Parse(string? name)
	{
		if (name is null) return null;
		foreach (var family in new[] { Alarm, Ring })
		{
			// Exactly two digits after the family, 01 to 10, which is the form Name writes.
			if (name.StartsWith(family, StringComparison.Ordinal) && name.Length == family.Length + 2
				&& int.TryParse(name.AsSpan(family.Length), out var number) && number >= 1 && number <= 10)
				return (family, number);
		}
		return null;
	}

	/// <summary>The same number in another family, or that family's first
	/// available sound when it is missing.</summary>
	public static string? Switch(string? current, string family, IReadOnlyList<string> available)
	{
		// An unparseable current sound is treated as number 1.
		var name = Name(family, Parse(current)?.Number ?? 1);
		if (available.Contains(name)) return name;
		// Null when the family has nothing available.
		return available.FirstOrDefault(s => Parse(s)?.Family == family);
	}

	public static double VolumeAt(double fraction) => Math.Clamp(fraction, MinVolume, 1);

	/// <summary>How long a WAV file plays, from its format and data chunks, or
	/// null when it is not one.</summary>
	public static TimeSpan? WavLength(Stream s)
	{
		try
		{
			using var reader = new BinaryReader(s, Encoding.ASCII, leaveOpen: true);
			if (new string(reader.ReadChars(4)) != "RIFF") return null;
			reader.ReadUInt32();
			if (new string(reader.ReadChars(4)) != "WAVE") return null;
			uint byteRate = 0;
			// Every chunk header is 8 bytes; a shorter tail ends the walk and returns null.
			while (s.Position + 8 <= s.Length)
			{
				var id = new string(reader.ReadChars(4));
				var size = reader.ReadUInt32();
				if (id == "fmt " && size >= 16)
				{
					reader.ReadUInt16();
					reader.ReadUInt16();
					reader.ReadUInt32();
					byteRate = reader.ReadUInt32();
					// 12 of the fmt chunk's bytes are read above, and the rest is skipped by size,
					// so longer fmt chunks are handled too.
					s.Position += size - 12;
				}
				else if (id == "data")
				{
					// Duration is the data size over bytes per second: 176400 bytes at 88200
					// bytes/s is 2 s. A data chunk before any fmt chunk gives null.
					return byteRate != 0 ? TimeSpan.FromSeconds((double)size / byteRate) : null;
				}
				else
				{
					s.Position += size;
				}
				// Chunks are padded to an even length.
				if ((size & 1) == 1) s.Position++;
			}
		}
		catch (EndOfStreamException)
		{
		}
		return null;
	}
}
