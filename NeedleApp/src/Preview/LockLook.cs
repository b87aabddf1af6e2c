/*
 * Holds, as one immutable value, what decides how the lock screen preview is drawn: backdrop kind
 * and picture, blur, track and art, clock font and size, glass options, player size, card opacity
 * and the moment shown. From reads most of these off NeedleSettings through helper lookups, while
 * the caller passes the kind, picture, track, art and time. The constructor and Deconstruct share
 * one positional order.
 */
using Needle.Lock;
using Needle.Media;
using Needle.Rendering;
using Needle.Settings;

namespace Needle.App.Preview;

/// <summary>
/// The appearance of the lock screen.
/// </summary>
internal sealed record LockLook
{
    public LockLook(LockBackdropKind Kind, Artwork Picture, double Blur, Track Track,
        Artwork Art, LockClockFont Font, bool GlassClock, bool Record, string Glass,
        double PlayerSize, double CardOpacity, double ClockSize, DateTime Now)
    {
        this.Kind = Kind;
        this.Picture = Picture;
        this.Blur = Blur;
        this.Track = Track;
        this.Art = Art;
        this.Font = Font;
        this.GlassClock = GlassClock;
        this.Record = Record;
        this.Glass = Glass;
        this.PlayerSize = PlayerSize;
        this.CardOpacity = CardOpacity;
        this.ClockSize = ClockSize;
        this.Now = Now;
    }

    public LockBackdropKind Kind { get; init; }
    public Artwork Picture { get; init; }
    public double Blur { get; init; }
    public Track Track { get; init; }
    public Artwork Art { get; init; }
    public LockClockFont Font { get; init; }
    public bool GlassClock { get; init; }
    public bool Record { get; init; }
    /// <summary>
    /// From takes this from LockGlasses.Drawn, which receives the LockGlass setting and the
    /// optional licence argument, null when the caller leaves it out.
    /// </summary>
    public string Glass { get; init; }
    public double PlayerSize { get; init; }
    /// <summary>
    /// From fills this from Looks.LockPlayerOpacity, so it follows the player opacity setting.
    /// </summary>
    public double CardOpacity { get; init; }
    public double ClockSize { get; init; }
    public DateTime Now { get; init; }

    /// <summary>The whole of the look, read off the settings as the lock shows it.</summary>
    public static LockLook From(NeedleSettings s, LockBackdropKind kind, Artwork picture,
        Track track, Artwork art, DateTime now, string licence = null) =>
        new(kind, picture, Looks.LockBlur(s), track, art,
            LockClockFonts.Parse(s.LockClockFont), s.LockClockGlass, s.LockRecord,
            LockGlasses.Drawn(s.LockGlass, licence), Looks.LockPlayerSize(s),
            Looks.LockPlayerOpacity(s), LockClockLook.ClockSize(s), now);

    /// <summary>
    /// Yields the thirteen values in the constructor's order, so a deconstruction or positional
    /// pattern lines up with new LockLook(...).
    /// </summary>
    public void Deconstruct(out LockBackdropKind Kind, out Artwork Picture, out double Blur,
        out Track Track, out Artwork Art, out LockClockFont Font, out bool GlassClock,
        out bool Record, out string Glass, out double PlayerSize, out double CardOpacity,
        out double ClockSize, out DateTime Now)
    {
        Kind = this.Kind;
        Picture = this.Picture;
        Blur = this.Blur;
        Track = this.Track;
        Art = this.Art;
        Font = this.Font;
        GlassClock = this.GlassClock;
        Record = this.Record;
        Glass = this.Glass;
        PlayerSize = this.PlayerSize;
        CardOpacity = this.CardOpacity;
        ClockSize = this.ClockSize;
        Now = this.Now;
    }
}
