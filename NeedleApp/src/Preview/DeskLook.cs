/*
 * Holds, as one immutable value, everything that decides how the desktop preview is drawn: the
 * wallpaper, the clock's look, place, visibility and faintness, the media player's place, size,
 * opacity and faintness, the track and its art, the moment shown and the culture to format it
 * with. The constructor and Deconstruct take and give the same fifteen values in the same order,
 * so an instance can be built and taken apart positionally.
 */
using Needle.Desktop;
using Needle.Media;
using Needle.Rendering;

namespace Needle.App.Preview;

/// <summary>
/// The appearance of the desktop: the picture behind it and the clock on it.
/// </summary>
internal sealed record DeskLook
{
    /// <summary>
    /// Copies each argument to its property as given, with no range or null checks, so callers must
    /// keep PlayerSize, PlayerOpacity and the rest within what the drawing code expects.
    /// </summary>
    public DeskLook(Artwork Wallpaper, ClockLook Clock, ClockPlace ClockAt,
        bool ClockShown, bool ClockFaint, bool PlayerShown, bool PlayerFaint,
        bool PlayerUnderClock, ClockPlace PlayerAt, double PlayerSize,
        double PlayerOpacity, Track Track, Artwork Art, DateTime Now, System.Globalization.CultureInfo Region)
    {
        this.Wallpaper = Wallpaper;
        this.Clock = Clock;
        this.ClockAt = ClockAt;
        this.ClockShown = ClockShown;
        this.ClockFaint = ClockFaint;
        this.PlayerShown = PlayerShown;
        this.PlayerFaint = PlayerFaint;
        this.PlayerUnderClock = PlayerUnderClock;
        this.PlayerAt = PlayerAt;
        this.PlayerSize = PlayerSize;
        this.PlayerOpacity = PlayerOpacity;
        this.Track = Track;
        this.Art = Art;
        this.Now = Now;
        this.Region = Region;
    }

    public Artwork Wallpaper { get; init; }
    public ClockLook Clock { get; init; }
    public ClockPlace ClockAt { get; init; }
    public bool ClockShown { get; init; }
    public bool ClockFaint { get; init; }
    public bool PlayerShown { get; init; }
    public bool PlayerFaint { get; init; }
    public bool PlayerUnderClock { get; init; }
    public ClockPlace PlayerAt { get; init; }
    public double PlayerSize { get; init; }
    public double PlayerOpacity { get; init; }
    public Track Track { get; init; }
    public Artwork Art { get; init; }
    public DateTime Now { get; init; }
    public System.Globalization.CultureInfo Region { get; init; }

    /// <summary>
    /// The constructor does not set this, so it keeps its default unless an object initializer or a
    /// with expression supplies it. As a record member it still counts in equality and is copied by
    /// with.
    /// </summary>
    public WallpaperSample Sample { get; init; }

    /// <summary>
    /// Leaves Sample out, so deconstructing and rebuilding through the constructor drops it.
    /// </summary>
    public void Deconstruct(out Artwork Wallpaper, out ClockLook Clock, out ClockPlace ClockAt,
        out bool ClockShown, out bool ClockFaint, out bool PlayerShown, out bool PlayerFaint,
        out bool PlayerUnderClock, out ClockPlace PlayerAt, out double PlayerSize,
        out double PlayerOpacity, out Track Track, out Artwork Art, out DateTime Now,
        out System.Globalization.CultureInfo Region)
    {
        Wallpaper = this.Wallpaper;
        Clock = this.Clock;
        ClockAt = this.ClockAt;
        ClockShown = this.ClockShown;
        ClockFaint = this.ClockFaint;
        PlayerShown = this.PlayerShown;
        PlayerFaint = this.PlayerFaint;
        PlayerUnderClock = this.PlayerUnderClock;
        PlayerAt = this.PlayerAt;
        PlayerSize = this.PlayerSize;
        PlayerOpacity = this.PlayerOpacity;
        Track = this.Track;
        Art = this.Art;
        Now = this.Now;
        Region = this.Region;
    }
}
