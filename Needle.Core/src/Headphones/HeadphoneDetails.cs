namespace Needle.Headphones;

// What a pair of headphones reports: one battery figure, the symbol to draw,
// the model, and the levels of each bud and the case where they are known.
public sealed record HeadphoneDetails(
    int? Battery,
    string? Symbol,
    string? ProductId,
    int? Left,
    int? Right,
    int? Case);

// The radio packet the AirPods put out themselves: type, length, the model,
// a status byte, and one nibble per level, the buds' order set by a status bit.
public static class AppleProximity
{
    /// <summary>
    /// Bluetooth company identifier under which this packet arrives; the caller matches it before
    /// handing the payload to Parse.
    /// </summary>
    public const ushort Apple = 0x004C;

    /// <summary>
    /// Returns null for any payload that is too short or not of this type, never a partial result.
    /// </summary>
    public static HeadphoneDetails? Parse(ReadOnlySpan<byte> data)
    {
        // Byte 0 must be type 0x07 and byte 1 a length of at least 6. Nine bytes are required
        // because indexes up to 7 are read below.
        if (data.Length < 9 || data[0] != 0x07 || data[1] < 6)
            return null;

        // Model is little-endian: bytes 0x0E, 0x20 give 0x200E, written "0x200E".
        var model = data[3] | (data[4] << 8);
        var productId = $"0x{model:X4}";

        // Bit 1 of the high nibble of the status byte (0x20 in the byte) decides which nibble is
        // the left bud: clear means low nibble is left.
        var flip = (data[5] >> 4 & 0b10) == 0;
        var high = data[6] >> 4;
        var low = data[6] & 0xF;
        // Nibbles run 0–15; 0–10 scale to 0–100 percent, and 11–15 mean unknown, giving null. For
        // example 7 gives 70 and 15 gives null.
        int? Level(int n) => n > 10 ? null : n * 10;

        var left = Level(flip ? low : high);
        var right = Level(flip ? high : low);
        // Only the low nibble of byte 7 holds the case level.
        var caseLevel = Level(data[7] & 0xF);

        // The symbol comes from the model ID, not the device name.
        var symbol = SymbolOf(productId);

        // The Max has no per-bud levels; it offers one, and that is the only
        // battery figure it has ever given anyone.
        var battery = symbol == "airpodsmax"
            ? Level(high)
            : new[] { left, right }.Where(x => x != null).Min();

        // Battery is the lower of the known bud levels, or null when both are unknown, because Min
        // over nullable ints skips nulls.
        return new HeadphoneDetails(
            battery,
            symbol,
            productId,
            symbol == "airpodsmax" ? null : left,
            symbol == "airpodsmax" ? null : right,
            symbol == "airpodsmax" ? null : caseLevel);
    }

    /// <summary>
    /// The input is upper-cased first, so "0x200e" matches, which is why the patterns are written
    /// with a capital X.
    /// </summary>
    public static string? SymbolOf(string? productId) => productId?.ToUpperInvariant() switch
    {
        "0X200E" or "0X2014" or "0X2024" or "0X2027" => "airpodspro",
        "0X200A" or "0X201F" => "airpodsmax",
        "0X200F" or "0X2002" or "0X2013" or "0X2019" or "0X201B" or "0X2036" => "airpods",
        _ => null
    };

    /// <summary>
    /// Only these two symbols have separate buds; "airpodsmax" and "headphones" do not.
    /// </summary>
    public static bool Earbuds(string? symbol) => symbol is "airpods" or "airpodspro";

    // Only the buds count here; a name that says Max is left out.
    public static bool ShowsAirPods(string name) =>
        name.Contains("airpods", StringComparison.OrdinalIgnoreCase) &&
        !name.Contains("airpods max", StringComparison.OrdinalIgnoreCase);

    public static string? SymbolForName(string name)
    {
        // "airpods max" and "airpods pro" must be tested before plain "airpods", which matches
        // them too.
        var n = name.ToLowerInvariant();
        if (n.Contains("airpods max")) return "airpodsmax";
        if (n.Contains("airpods pro")) return "airpodspro";
        if (n.Contains("airpods")) return "airpods";
        // Plain substring tests: any name containing "qc" or "wh-" anywhere counts as headphones.
        return new[] { "headphone", "headset", "buds", "earphone", "beats", "wh-", "wf-", "qc", "earbud" }
            .Any(n.Contains) ? "headphones" : null;
    }
}

// The Max turning in its case, drawn from a sheet of frames rather than a clip.
public static class SpinFrames
{
    /// <summary>
    /// 180 frames over 12 columns make a 15-row sheet of 84×64 cells.
    /// </summary>
    public const int Count = 180;
    public const int Columns = 12;
    public const int Width = 84;
    public const int Height = 64;
    public const double Fps = 30;

    public const double QuickTurn = 1.3;
    public const int Still = 36;

    /// <summary>
    /// Eases through one full turn in QuickTurn seconds, then turns on at the steady frame rate.
    /// For example, 0.65 s gives half of 180, frame 90, and 2.3 s gives (180 + 30) % 180, frame 30.
    /// </summary>
    public static int At(double elapsed)
    {
        double turning;
        if (elapsed < QuickTurn)
        {
            var t = elapsed / QuickTurn;
            // Ease in-out quad: the first half accelerates and the second half slows, meeting at
            // 0.5 when t is 0.5.
            var eased = t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;
            turning = eased * Count;
        }
        else
        {
            turning = Count + (elapsed - QuickTurn) * Fps;
        }
        // The modulo wraps the steady phase back into 0–179. A negative elapsed would give a
        // negative frame.
        return (int)turning % Count;
    }
}
