namespace Needle.Keys;

using System.Buffers.Binary;
using System.Text;

// A .caf arrives as lpcm behind a chunk table. Decode that one shape and stay silent on any other.
public static class Caf
{
	public static float[]? Read(byte[] b, int rate)
	{
		// 'caff' v1: desc says what the frames are, data is the frames. The desc has to precede the data. Float32, Int16 and Int32 are handled.
		if (b.Length < 8 || b[0] != (byte)'c' || b[1] != (byte)'a' || b[2] != (byte)'f' || b[3] != (byte)'f')
			return null;
		// The chunk table begins after the 8-byte file header: the 'caff' tag, then version and
		// flags.
		int p = 8;
		double sampleRate = 0;
		uint flags = 0, bpp = 0, bits = 0;
		bool lpcm = false;
		while (p + 12 <= b.Length)
		{
			string key = Encoding.ASCII.GetString(b, p, 4);
			// Each chunk header is a 4-byte type and an 8-byte big-endian size. A negative size
			// reaches the next check only on a data chunk, where it means "to the end of the
			// file".
			long size = BinaryPrimitives.ReadInt64BigEndian(b.AsSpan(p + 4));
			p += 12;
			if (key == "desc" && p + 32 <= b.Length)
			{
				// The desc stores the rate as a big-endian IEEE double, so the bits are read as an
				// integer and reinterpreted.
				sampleRate = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(b.AsSpan(p)));
				lpcm = Encoding.ASCII.GetString(b, p + 8, 4) == "lpcm";
				flags = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p + 12));
				bpp = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p + 16));
				_ = Math.Max(1u, BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p + 24))); // channels; only the first sample of each frame is read
				bits = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p + 28));
			}
			else if (key == "data")
			{
				// 4 bytes of edit count lead the data.
				if (!lpcm || sampleRate <= 0 || bpp == 0)
					return null;
				// A size of -1 marks a data chunk that runs to the end of the file.
				long end = size < 0 ? b.Length : Math.Min(b.Length, p + size);
				int first = p + 4;
				bool float32 = (flags & 1) != 0, little = (flags & 2) != 0;
				int fb = (int)bpp;
				// Trailing bytes that do not fill a whole frame are dropped. For example, 1003
				// bytes with 4-byte frames give 250 samples.
				int n = (int)(Math.Max(0, end - first) / fb);
				// A frame smaller than its sample is not something to read.
				if (fb < Math.Max(1, (int)bits / 8))
					return null;
				var s = new float[n];
				for (int i = 0; i < n; ++i)
				{
					var f = b.AsSpan(first + i * fb);
					// A float format that is not 32-bit, or an integer width other than 16 or 32,
					// decodes as silence rather than failing.
					s[i] = float32 ? (bits == 32 ? (little ? BinaryPrimitives.ReadSingleLittleEndian(f) : BinaryPrimitives.ReadSingleBigEndian(f)) : 0)
						: bits == 16 ? (little ? BinaryPrimitives.ReadInt16LittleEndian(f) : BinaryPrimitives.ReadInt16BigEndian(f)) / 32768f
						: bits == 32 ? (little ? BinaryPrimitives.ReadInt32LittleEndian(f) : BinaryPrimitives.ReadInt32BigEndian(f)) / 2147483648f
						: 0;
				}

				return Resample(s, sampleRate, rate);
			}

			// A size that runs past the buffer ends the walk instead of overflowing the int
			// offset.
			if (size < 0 || size > b.Length - p) break;
			p += (int)size;
		}

		return null;
	}

	// The samples are taken to the rate of the caller's stream. Otherwise a CAF recorded at its own rate plays back at the wrong pitch.
	public static float[] Resample(float[] s, double from, int to)
	{
		if (Math.Abs(from - to) < .5 || s.Length == 0) return s;
		// For example, 44100 samples at 44100 Hz taken to 48000 Hz give 48000 samples.
		int n = (int)((double)s.Length * to / from);
		var o = new float[n];
		for (int i = 0; i < n; ++i)
		{
			// This is the source position for output sample i. The linear blend below clamps both
			// neighbours to the last sample, so the tail never reads past the end.
			double x = i * from / to;
			int k = (int)x;
			double fraction = x - k;
			o[i] = (float)(s[Math.Min(k, s.Length - 1)] * (1 - fraction) + s[Math.Min(k + 1, s.Length - 1)] * fraction);
		}

		return o;
	}
}
