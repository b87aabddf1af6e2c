using System.Numerics;
using Needle.Animation;

namespace Needle.Desktop;

/// <summary>Every look the desktop view can take.</summary>
public enum DesktopStyle { Turntable, Sleeve, Aura, Words, Live }

public static class DesktopStyles
{
    /// <summary>The still styles.</summary>
    public static readonly DesktopStyle[] All =
        [DesktopStyle.Turntable, DesktopStyle.Sleeve, DesktopStyle.Aura, DesktopStyle.Words];

    /// <summary>The picker's styles: the still ones and live.</summary>
    public static readonly DesktopStyle[] Picker = [.. All, DesktopStyle.Live];

    /// <summary>
    /// Unknown values fall back to "turntable", the same default Parse gives, so a round trip never
    /// fails.
    /// </summary>
    public static string Raw(DesktopStyle s) => s switch
    {
        DesktopStyle.Turntable => "turntable",
        DesktopStyle.Sleeve => "sleeve",
        DesktopStyle.Aura => "aura",
        DesktopStyle.Words => "words",
        DesktopStyle.Live => "live",
        _ => "turntable",
    };

    /// <summary>
    /// "voxels" is still read as Live so older saved values keep working; matching is
    /// case-sensitive and anything else becomes Turntable.
    /// </summary>
    public static DesktopStyle Parse(string? raw) => raw switch
    {
        "sleeve" => DesktopStyle.Sleeve,
        "aura" => DesktopStyle.Aura,
        "words" => DesktopStyle.Words,
        "live" or "voxels" => DesktopStyle.Live,
        _ => DesktopStyle.Turntable
    };

    public static string Symbol(DesktopStyle s) => s switch
    {
        DesktopStyle.Turntable => "opticaldisc",
        DesktopStyle.Sleeve => "square.on.circle",
        DesktopStyle.Aura => "sparkles",
        DesktopStyle.Words => "textformat.size",
        DesktopStyle.Live => "play.rectangle.fill",
        _ => "opticaldisc",
    };
}

/// <summary>A view-space rectangle.</summary>
public readonly record struct SceneRect(double X, double Y, double Width, double Height)
{
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
    /// <summary>
    /// Edges are inclusive on all four sides, so a point on the border counts as inside.
    /// </summary>
    public bool Contains(double x, double y) => x >= X && x <= X + Width && y >= Y && y <= Y + Height;
}

/// <summary>
/// The desktop view's dimensions and motion. The scene is laid out in a fixed
/// reference size and fitted to whatever the window is.
/// </summary>
public static class DesktopLayout
{
    /// <summary>The reference size the whole scene is laid out in.</summary>
    public const double DesignWidth = 1470;
    public const double DesignHeight = 956;

    /// <summary>The fit of a window into the reference size.</summary>
    public static double Scale(double width, double height) =>
        Math.Min(width / DesignWidth, height / DesignHeight);

    /// <summary>The turntable body.</summary>
    public const double DeckWidth = 600;
    public const double DeckHeight = 470;

    /// <summary>The platter rim.</summary>
    public const double PlatterRadius = 200;

    /// <summary>The record itself.</summary>
    public const double RecordRadius = 190;

    /// <summary>The center label.</summary>
    public const double LabelRadius = 62;

    /// <summary>The tonearm: its length and its frame.</summary>
    public const double ArmLength = 300;
    public const double ArmFrameWidth = 90;
    public const double ArmFrameHeight = 410;

    /// <summary>A lifted cover's side.</summary>
    public const double LiftedCover = 76;

    /// <summary>The lifted cover's scale against the turntable sleeve's side.</summary>
    public const double TurntableLandingScale = LiftedCover / 398;

    /// <summary>A lifted cover's scale against a cover's own side.</summary>
    public static double LandingScale(double side) => LiftedCover / side;

    public const double DegreesPerSecond = 200;

    /// <summary>The backdrop's Gaussian sigma, in scene points.</summary>
    public const double BackdropSigma = 45;

    /// <summary>The backdrop blurs at a quarter of the scene's pixels.</summary>
    public const int BackdropShrink = 4;

    /// <summary>The blurred backdrop's pixel size at view scale `scale`,
    /// floored at 8 pixels against degenerate spans.</summary>
    public static (int W, int H) BackdropPixels(double width, double height, double scale) =>
        (Math.Max(8, (int)Math.Ceiling(width * scale / BackdropShrink - 1e-6)),
         Math.Max(8, (int)Math.Ceiling(height * scale / BackdropShrink - 1e-6)));

    /// <summary>The backdrop's Gaussian sigma at view scale `scale`, in pixels.</summary>
    public static double BackdropPixelSigma(double scale) =>
        BackdropSigma * scale / BackdropShrink;

    public static readonly Vector2 Spindle = new(240, 235);

    /// <summary>The tonearm's pivot.</summary>
    public static readonly Vector2 Pivot = new(520, 110);

    /// <summary>Where the arm pivots relative to its own frame's top-left.</summary>
    public static readonly Vector2 ArmPivot = new(45, 62);

    /// <summary>
    /// These are evaluated after Pivot and Spindle because static fields initialise in textual
    /// order; moving these above them would compute angles from zero vectors.
    /// </summary>
    public static readonly double OuterAngle = ArmAngle(186);
    public static readonly double InnerAngle = ArmAngle(72);

    /// <summary>The fades in and out.</summary>
    public static readonly TimeSpan FadeIn = TimeSpan.FromSeconds(0.7);

    public static readonly TimeSpan FadeOut = TimeSpan.FromSeconds(0.6);

    /// <summary>The settle spring and the delay before it.</summary>
    public static readonly Spring Settle = new(1.1, 0.85);

    public static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(0.9);

    /// <summary>The settle delay after a style change.</summary>
    public static readonly TimeSpan SettleAfterStyle = TimeSpan.FromSeconds(0.8);

    /// <summary>One visual change's cross-fade.</summary>
    public static readonly TimeSpan StyleFade = TimeSpan.FromSeconds(0.6);

    public static readonly TimeSpan CaptionFade = TimeSpan.FromSeconds(0.8);
    public static readonly Spring LyricsToggle = new(0.65, 0.86);
    public static readonly Spring Hover = new(0.35, 0.7);
    public static readonly Spring CoverPause = new(0.55, 0.78);
    public static readonly Spring ArmLift = new(0.6, 0.9);
    public static readonly Spring LyricsGlide = new(0.6, 0.88);
    public static readonly TimeSpan CoverFade = TimeSpan.FromSeconds(0.45);
    public static readonly TimeSpan SharpenFade = TimeSpan.FromSeconds(0.2);

    public static readonly Spring Landing = new(0.8, 0.82);
    public static readonly Spring RecordSlide = new(1.1, 0.86);

    // ------------------------------------------------------------------
    // The first angle, in 0.05-degree steps, at which the arm's tip comes
    // within `radius` of the spindle: Q = pivot + length*(-sin(t), cos(t)).
    // ------------------------------------------------------------------
    public static double ArmAngle(double radius)
    {
        var t = 0d;
        // The search stops at 90, used here as a bound in degrees; if the arm never
        // reaches the radius, about 90 is returned.
        for (; t < 90; t += 0.05)
        {
            var a = t * Math.PI / 180;
            var qx = Pivot.X - ArmLength * Math.Sin(a);
            var qy = Pivot.Y + ArmLength * Math.Cos(a);
            if (Math.Sqrt((qx - Spindle.X) * (qx - Spindle.X) + (qy - Spindle.Y) * (qy - Spindle.Y)) <= radius)
                return t;
        }
        return t;
    }

    /// <summary>The tonearm's angle: up when the arm is lifted or no track is loaded,
    /// otherwise across the grooved area by transport progress.</summary>
    public static double TonearmAngle(bool armDown, bool hasTrack, double progress)
    {
        if (!armDown || !hasTrack) return 0;
        // Progress is clamped, so the arm never swings past the inner groove or back beyond the
        // outer one.
        return OuterAngle + (InnerAngle - OuterAngle) * Math.Clamp(progress, 0, 1);
    }

    /// <summary>Transport progress from position and duration; zero until the
    /// track's length is known (the arm waits at its start).</summary>
    public static double Progress(double position, double duration) =>
        duration > 0 ? Math.Min(1, Math.Max(0, position / duration)) : 0;

    // ------------------------------------------------------------------
    // Layout in the scene's own coordinates, fitted into the window by Scale.
    // ------------------------------------------------------------------
    public static Vector2 PlinthCenter(double width, double height)
    {
        var s = Scale(width, height);
        // 174.5 and 10 are design-point offsets from the window center, scaled with the scene.
        return new Vector2((float)(width / 2 + 174.5 * s), (float)(height / 2 + 10 * s));
    }

    public static (Vector2 Origin, double Side) TurntableSleeve(double width, double height)
    {
        var s = Scale(width, height);
        var center = PlinthCenter(width, height);
        // The sleeve sits 450 design points left of the plinth center and 25 below it, with a side
        // of 398 scaled.
        return (new Vector2(center.X - (float)(450 * s), center.Y + (float)(25 * s)), 398 * s);
    }

    // ------------------------------------------------------------------
    // How far the record slides out: none until settled, more while playing.
    // ------------------------------------------------------------------
    public static double RecordOut(bool settled, bool playing) =>
        settled ? (playing ? 0.6 : 0.47) : 0;


    // ------------------------------------------------------------------
    // The sleeve view's scene: its center, the record's side, the arm's
    // height and the scene's width.
    // ------------------------------------------------------------------
    public static (Vector2 Center, double Side, double ArmHeight, double Scene) SleeveScene(double width, double height)
    {
        var s = Scale(width, height);
        var disc = 430 * s;
        var arm = ArmFrameHeight * s;
        // The scene width is half the disc, plus the slid-out record at 0.6 of the disc, plus half
        // the arm frame; the center then shifts so the whole scene is centered.
        var scene = disc / 2 + disc * 0.6 + arm / 2;
        var center = new Vector2((float)(width / 2 - scene / 2 + disc / 2), (float)(height / 2 - 52 * s));
        return (center, disc, arm, scene);
    }

    /// <summary>The sleeve caption's center, below the record.</summary>
    public static Vector2 SleeveCaptionCenter(double width, double height)
    {
        var s = Scale(width, height);
        var (center, disc, _, scene) = SleeveScene(width, height);
        return new Vector2(
            (float)(center.X - disc / 2 + scene / 2),
            (float)(center.Y + disc / 2 + 44 * s + 60 * s));
    }

    /// <summary>The aura's cover: centered in grid mode, moved aside in lyrics mode.</summary>
    public static SceneRect AuraCover(double width, double height, bool lyrics)
    {
        var s = Scale(width, height);
        var side = (lyrics ? 300 : 360) * s;
        var centerX = lyrics ? width / 2 - 315 * s : width / 2;
        var centerY = lyrics ? height / 2 - 56 * s : height / 2 - 62 * s;
        return new SceneRect(centerX - side / 2, centerY - side / 2, side, side);
    }

    /// <summary>The aura's caption: its center below the cover, and its scale
    /// against the full-size cover.</summary>
    public static (Vector2 Center, double Scale) AuraCaption(double width, double height, bool lyrics)
    {
        var s = Scale(width, height);
        var cover = AuraCover(width, height, lyrics);
        // Sizes the caption to the cover: 1 in grid mode, 300/360 ≈ 0.83 in lyrics mode.
        var captionSize = cover.Width / (360 * s);
        var lowerEdge = cover.MidY + cover.Width / 2 + 44 * s * captionSize;
        // The +60 and -60 cancel out, so the center sits on the lower edge.
        return (new Vector2((float)(cover.MidX), (float)(lowerEdge + 60 * s - 60 * s)), captionSize);
    }

    /// <summary>The aura's lyrics container in scene points.</summary>
    public static SceneRect AuraLyrics(double width, double height)
    {
        var s = Scale(width, height);
        var w = 560 * s;
        var h = 540 * s;
        var x = width / 2 + 185 * s;
        var y = height / 2 + 4 * s;
        return new SceneRect(x - w / 2, y - h / 2, w, h);
    }

    /// <summary>The aura's vertical spread: 5/6 while resting in lyrics mode, else full.</summary>
    public static double AuraDrawScale(bool lyrics, bool resting) => lyrics && resting ? 5.0 / 6 : 1;

    /// <summary>The aura cover's scale by play state, lifted when hovered.</summary>
    public static double AuraCoverScale(bool playing, bool landing, bool hovered) =>
        (playing || landing ? 1 : 0.92) * (hovered ? 1.03 : 1);

    /// <summary>Caption times in m:ss; the remaining time carries a minus sign.</summary>
    public static string Clock(double seconds)
    {
        // Rounds half away from zero and floors at zero, so 59.5 s shows "1:00" and negatives show
        // "0:00".
        var rounded = Math.Max(0, (int)Math.Round(seconds, MidpointRounding.AwayFromZero));
        return $"{rounded / 60}:{rounded % 60:00}";
    }

    public static (string Elapsed, string Remaining, double Progress) CaptionTimes(
        double position, double? duration)
    {
        // An unknown or zero duration counts as one second, so the division below never divides by
        // zero.
        var total = Math.Max(duration ?? 0, 1);
        // Position is capped at the total so the remaining time never goes negative; a negative
        // position is not floored here, and Clock shows it as 0:00.
        var elapsed = Math.Min(position, total);
        return (Clock(elapsed), "-" + Clock(total - elapsed), elapsed / total);
    }
}

/// <summary>A screen-space point against the work areas: a drop spot lies in one
/// of them and clear of the island, with an 8-point margin around it.</summary>
public static class DesktopHitTest
{
    public static bool IsDropSpot(double x, double y, IEnumerable<SceneRect> workAreas, SceneRect island)
    {
        // Grows the island by 8 points on every side; a point within that margin is never a drop
        // spot even if it lies in a work area.
        var guard = new SceneRect(island.X - 8, island.Y - 8, island.Width + 16, island.Height + 16);
        return workAreas.Any(a => a.Contains(x, y)) && !guard.Contains(x, y);
    }
}
