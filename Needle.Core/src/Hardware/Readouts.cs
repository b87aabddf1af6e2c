namespace Needle.Hardware;

/// <summary>What the hardware face shows — and which face is showing (UC-393).</summary>
public static class Readouts
{
    /// <summary>Every readout, in the order the button steps through them.</summary>
    private static readonly HardwareReadout[] Order = Enum.GetValues<HardwareReadout>();

    /// <summary>What the face shows when <paramref name="picked"/> is picked now — the pick itself while this PC's make any, the next one down the order when not (UC-394).</summary>
    public static HardwareReadout Shown(HardwareReadout picked, HardwareSnapshot? s)
    {
        // A null snapshot means nothing has been read yet, so the pick stands rather than being
        // stepped past.
        if (s == null || s.Has(picked))
        {
            return picked;
        }

        return Next(picked, s);
    }

    /// <summary>The next readout after <paramref name="from"/> that this machine's make — stepping the whole order once, so <c>from</c> itself the worst case when it's the only one (UC-394).</summary>
    public static HardwareReadout Next(HardwareReadout from, HardwareSnapshot? s)
    {
        // An index of -1 for an undefined value still lands on the first entry when i is 1, since
        // (-1 + 1) % Length is 0.
        int at = Array.IndexOf(Order, from);
        // Stepping the full length means from itself is tried last, so a machine with only that
        // figure keeps it instead of looping.
        for (int i = 1; i <= Order.Length; i++)
        {
            HardwareReadout candidate = Order[(at + i) % Order.Length];
            if (s == null || s.Has(candidate))
            {
                return candidate;
            }
        }
        // Reached only when no readout, from included, has a figure; the face then keeps what it
        // had.
        return from;
    }

    /// <summary>The settings key for a readout — lower-case, stable, never localised.</summary>
    public static string Key(HardwareReadout r) => r.ToString().ToLowerInvariant();

    /// <summary>The readout an old settings file asked for under <paramref name="key"/> — CPU when the key is new, renamed or missing.</summary>
    public static HardwareReadout Parse(string key)
        => Enum.TryParse<HardwareReadout>(key, ignoreCase: true, out var r) && Enum.IsDefined(r)
            ? r : HardwareReadout.Cpu;

    /// <summary>The settings key for a face — anything but hardware is the mirror.</summary>
    public static string FaceKey(CircleFace f) => f == CircleFace.Hardware ? "hardware" : "mirror";

    /// <summary>The face a settings file asked for under <paramref name="key"/>.</summary>
    public static CircleFace ParseFace(string key)
        => string.Equals(key, "hardware", StringComparison.OrdinalIgnoreCase) ? CircleFace.Hardware : CircleFace.Mirror;
}
