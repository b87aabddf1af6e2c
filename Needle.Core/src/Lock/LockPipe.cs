namespace Needle.Lock;
/// <summary>
/// The line protocol between the lock and its keeper: tab-separated lines, one per message, sent as UTF-8.
/// </summary>
public static class LockPipe
{
    /// <summary>Prefix of the per-user pipe name.</summary>
    public const string Prefix = "Needle.Lock.";

    /// <summary>Side of the square cover image in pixels.</summary>
    public const int CoverSide = 192;

    public static string PipeName(string userSid)
    {
        return Prefix + userSid;
    }

    /// <summary>
    /// Flattens a field to one line, so tabs and line breaks in a title or artist cannot break the protocol.
    /// </summary>
    public static string Clean(string s)
    {
        // Null or empty gives an empty field; the result never holds a tab or line break, so a
        // song line always splits into four parts.
        return string.IsNullOrEmpty(s) ? "" : s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    public static string Song(bool playing, string title, string artist)
    {
        // 'S', whether something is playing, title, artist.
        return $"S\t{(playing ? 1 : 0)}\t{Clean(title)}\t{Clean(artist)}";
    }

    /// <summary>A cover as BGRA pixels in one line: <c>C</c>, width, height and the pixels as base64. 0 0 and nothing is no cover.</summary>
    public static string Cover(int width, int height, byte[] bgra)
    {
        // The pixel count must match width times height times four exactly, or the no-cover line
        // is sent instead.
        if (bgra != null && width > 0 && height > 0 && bgra.Length == width * height * 4)
            return $"C\t{width}\t{height}\t{Convert.ToBase64String(bgra)}";
        return "C\t0\t0\t";
    }

    // The media commands the lock may send back.
    public static readonly string[] Commands = { "playpause", "next", "previous" };

    /// <summary>The command a <c>K</c> line carries, or none.</summary>
    public static string Command(string line)
    {
        // A null line or one without the exact "K" and tab prefix carries no command; surrounding
        // spaces are trimmed, and anything not in Commands gives null.
        if (line == null || !line.StartsWith("K\t", StringComparison.Ordinal)) return null;
        var command = line.Substring(2).Trim();
        return Commands.Contains(command) ? command : null;
    }

    /// <summary>
    /// The parts of a song line, or none if the line is not one.
    /// </summary>
    public static (bool Playing, string Title, string Artist)? ParseSong(string line)
    {
        // Split keeps empty fields, so an empty title still yields four parts; a fifth tab makes
        // the line invalid.
        var parts = line.Split('\t');
        if (parts.Length != 4 || parts[0] != "S") return null;
        // Only "1" means playing; any other flag reads as not playing.
        return (parts[1] == "1", parts[2], parts[3]);
    }

    /// <summary>
    /// Crops a BGRA image around its center to a square and scales it to <paramref name="side"/> pixels,
    /// nearest neighbour.
    /// </summary>
    public static byte[] Square(byte[] bgra, int width, int height, int side = CoverSide)
    {
        var result = new byte[side * side * 4];
        // Taking the larger ratio makes the shorter edge fill the side, so the longer edge
        // overflows and is cropped. For 400 by 200 at 192, scale is 0.96 and cropX is (384 - 192)
        // / 2 = 96.
        double scale = Math.Max((double)side / width, (double)side / height);
        double cropX = (width * scale - side) / 2;
        double cropY = (height * scale - side) / 2;
        for (int y = 0; y < side; y++)
        {
            for (int x = 0; x < side; x++)
            {
                // Clamping keeps rounding at the far edges from reading past the source row or
                // image.
                int sx = Math.Clamp((int)((x + cropX) / scale), 0, width - 1);
                int sy = Math.Clamp((int)((y + cropY) / scale), 0, height - 1);
                Buffer.BlockCopy(bgra, (sy * width + sx) * 4, result, (y * side + x) * 4, 4);
            }
        }
        return result;
    }

    /// <summary>A <see cref="LockPipe"/> line as UTF-8, newline added.</summary>
    public static byte[] Utf8Line(string line) => System.Text.Encoding.UTF8.GetBytes(line + "\n");
}
