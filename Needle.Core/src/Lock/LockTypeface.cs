namespace Needle.Lock;

/// <summary>
/// A typeface for the lock screen's date and clock: a design name, a weight
/// and a size factor.
/// </summary>
public readonly record struct LockTypeface(string Design, int Weight, double SizeFactor);

/// <summary>
/// The lock screen's typeface choices.
/// </summary>
public static class LockClockFonts
{
    /// <summary>Every font the user can pick, in the order offered.</summary>
    public static readonly LockClockFont[] All =
    [
        LockClockFont.Rounded, LockClockFont.Classic, LockClockFont.Light, LockClockFont.Serif,
        LockClockFont.Mono, LockClockFont.Tall, LockClockFont.Mond,
    ];

    /// <summary>
    /// The key is the enum name lowered with the invariant culture, so saved keys do not depend on
    /// the user's region.
    /// </summary>
    public static string Key(LockClockFont f) => f.ToString().ToLowerInvariant();

    /// <summary>Whether the font shows the weekday.</summary>
    public static bool Weekday(LockClockFont f) => f == LockClockFont.Mond;

    /// <summary>
    /// The user's font by its key, Rounded when the saved one is unknown.
    /// </summary>
    public static LockClockFont Parse(string? key)
        => All.FirstOrDefault(f => Key(f) == key, LockClockFont.Rounded);

    public static string Title(LockClockFont f) => f.ToString();

    /// <summary>
    /// The clock's design name, weight and size factor.
    /// </summary>
    public static LockTypeface Face(LockClockFont f) => f switch
    {
        LockClockFont.Rounded => new LockTypeface("Rounded", 400, 1.0),
        LockClockFont.Classic => new LockTypeface("Default", 600, 1.0),
        LockClockFont.Light => new LockTypeface("Default", 100, 1.0),
        LockClockFont.Serif => new LockTypeface("Serif", 500, 1.0),
        LockClockFont.Mono => new LockTypeface("Monospaced", 500, 0.9),
        LockClockFont.Tall => new LockTypeface("Compressed", 700, 1.04),
        _ => new LockTypeface("Default", 600, 1.0),
    };

    /// <summary>
    /// The date's own face: the Rounded font's date is set in the default
    /// design; every other choice keeps its clock's face.
    /// </summary>
    public static LockTypeface DateFace(LockClockFont f)
        => f == LockClockFont.Rounded ? new LockTypeface("Default", 600, 1.0) : Face(f);
}
