/*
 * Builds the cached drawable pieces for the current desktop style and decides where each one sits.
 * For returns pieces in drawing order, each with a bitmap size, an anchor inside that bitmap, a
 * cache key and a paint callback; each key is built from the values its callback captures, so a
 * changed value gives a new key. Pose finds pieces by the same name strings that For gives them,
 * so a renamed piece falls through to the default pose. Snapped and Below adjust an existing pose.
 * The Drifts table drives the aura copies through their Drift index in Orbit and DriftAngle.
 */
using System;
using System.Collections.Generic;
using Needle.Desktop;
using Needle.Island;
using Needle.Media;
using System.Numerics;
using Vortice.Direct2D1;

namespace Needle.Rendering.Desktop;

/// <summary>
/// What each piece is and where it sits.
/// The art is taken from <see cref="SceneState"/> rather than passed in: one source of truth.
/// </summary>
public static class ScenePieces
{
    const double CaptionMargin = 20;
    public const double ClearTop = 0.2;
    public const double ClearBottom = 0.15;

    static string Song(SceneState s) => $"{s.Track?.Title}|{s.Track?.Artist}|{s.Art?.Key}";

    /// <summary>The pieces of the current style, backdrop first.</summary>
    public static List<ScenePiece> For(SceneState s, ScenePaint paint, Func<string, string> text)
    {
        // k scales every design size below, so a piece drawn at k = 2 gets twice the bitmap size
        // and the same layout.
        double w = s.Width, h = s.Height, k = s.K;
        var art = s.Art;
        var pieces = new List<ScenePiece>();

        switch (s.Style)
        {
            case DesktopStyle.Turntable:
            {
                pieces.Add(new ScenePiece(
                    "backdrop", w, h, Vector2.Zero,
                    $"bd|{w}|{h}|{art?.Key}",
                    ctx => paint.Backdrop(ctx, w, h, art)));

                // Only the side is used here; the sleeve's position comes from Pose.
                var (_, side) = DesktopLayout.TurntableSleeve(w, h);
                // Padding the sleeve paint gets around its side square, also handed to Sleeve as
                // the offset; at k = 1, m = 62, so a side of 400 gives a 524 square anchored at
                // (262, 262).
                double m = 22 * k * 2 + 18 * k;
                pieces.Add(new ScenePiece(
                    "sleeve", side + 2 * m, side + 2 * m,
                    new Vector2((float)(side / 2 + m), (float)(side / 2 + m)),
                    $"sl|{k}|{art?.Key}",
                    ctx => paint.Sleeve(ctx, side, k, art, m)));

                // Design deck of 600 by 470 with a margin of 72k; at k = 1 the bitmap is 744 by
                // 614 and the anchor is (372, 307), the plinth centre.
                double deckW = 600 * k, deckH = 470 * k;
                double margin = 26 * k * 2 + CaptionMargin * k;
                var o = new Vector2((float)margin, (float)margin);
                var mid = new Vector2(
                    (float)(deckW / 2 + margin), (float)(deckH / 2 + margin));
                // Captured once so the key and the painted state agree.
                bool playing = s.Playing;
                pieces.Add(new ScenePiece(
                    "deck", deckW + 2 * margin, deckH + 2 * margin, mid,
                    $"dk|{k}|{playing}",
                    ctx => paint.Deck(ctx, k, o, playing)));

                // The anchor is the centre of a 2r square, so turning this piece turns it about
                // the spindle.
                double r = 200 * k;
                pieces.Add(new ScenePiece(
                    "spin", 2 * r, 2 * r, new Vector2((float)r, (float)r),
                    $"sp|{k}|{art?.Key}",
                    ctx => { var c = new Vector2((float)r, (float)r); ScenePaint.StrobeDots(ctx, c, r - 4.5 * k, 2.6 * k); ScenePaint.Label(ctx, c, k, art); })
                { Spins = true });

                // Shares the deck's size and anchor, and Pose puts both at the plinth centre, so
                // the record lies exactly over the deck.
                pieces.Add(new ScenePiece(
                    "record", deckW + 2 * margin, deckH + 2 * margin, mid,
                    $"rc|{k}",
                    ctx => paint.RecordAndPivot(ctx, k, o)));

                // The arm bitmap is padded by 14k on each side; the anchor is that padding plus
                // the scaled arm pivot, so rotating the pose swings the arm about its pivot.
                double armW = 90 * k, armH = 410 * k;
                double shadow = 7 * k * 2;
                var ar = new Vector2((float)shadow, (float)shadow);
                Vector2 armHere = ar + DesktopLayout.ArmPivot * (float)k;
                pieces.Add(new ScenePiece(
                    "arm-shadow", armW + 2 * shadow, armH + 2 * shadow, armHere,
                    $"as|{k}|{playing}",
                    ctx => ScenePaint.TonearmShadow(ctx, k, ar, playing)));
                pieces.Add(new ScenePiece(
                    "arm", armW + 2 * shadow, armH + 2 * shadow, armHere,
                    $"ar|{k}",
                    ctx => ScenePaint.Tonearm(ctx, k, ar)));
                break;
            }

            case DesktopStyle.Sleeve:
            {
                pieces.Add(new ScenePiece(
                    "backdrop", w, h, Vector2.Zero,
                    $"bd|{w}|{h}|{art?.Key}",
                    ctx => paint.Backdrop(ctx, w, h, art)));

                // The scene gives the sleeve side, the disc diameter and the vertical gap that
                // sizes the caption.
                var (_, side, disc, vgap) = DesktopLayout.SleeveScene(w, h);
                var vinyl = s.Palette.Vinyl;

                // At k = 1 roomOut is 46, so a 380 disc gets a 472 square anchored at its centre.
                double roomOut = 16 * k * 2 + 14 * k;
                var dc = new Vector2((float)(disc / 2 + roomOut), (float)(disc / 2 + roomOut));
                pieces.Add(new ScenePiece(
                    "disc", disc + 2 * roomOut, disc + 2 * roomOut, dc,
                    $"dc|{k}|{vinyl}",
                    ctx => ScenePaint.Disc(ctx, dc, disc, vinyl, k)));

                // label scales the label and dot against a 380 disc; disc 380 gives label 1, lr 62
                // and a 124 square, disc 190 gives lr 31.
                double label = disc / 380;
                double lr = 62 * label;
                pieces.Add(new ScenePiece(
                    "disc-label", 2 * lr, 2 * lr, new Vector2((float)lr, (float)lr),
                    $"dl|{k}|{art?.Key}",
                    ctx => ScenePaint.Label(ctx, new Vector2((float)lr, (float)lr), label, art))
                { Spins = true });

                // A square of 9 * label, anchored at its middle.
                double dot = 9 * label;
                pieces.Add(new ScenePiece(
                    "disc-dot", dot, dot, new Vector2((float)(dot / 2), (float)(dot / 2)),
                    $"dd|{k}", ctx => ScenePaint.DiscDot(ctx, new Vector2((float)(dot / 2), (float)(dot / 2)), disc)));

                // Same sleeve padding as in the turntable style.
                double m = 22 * k * 2 + 18 * k;
                pieces.Add(new ScenePiece(
                    "sleeve", side + 2 * m, side + 2 * m,
                    new Vector2((float)(side / 2 + m), (float)(side / 2 + m)),
                    $"sl|{k}|{art?.Key}",
                    ctx => paint.Sleeve(ctx, side, k, art, m)));

                // Caption under the sleeve, as wide as the gap it sits in.
                pieces.Add(Caption(s, paint, vgap, k, centred: false));
                break;
            }

            case DesktopStyle.Aura:
            {
                // Full-room piece anchored at the top-left; its key changes only with the room
                // size.
                pieces.Add(new ScenePiece(
                    "aura-base", s.Width, s.Height, Vector2.Zero,
                    $"ab|{s.Width}|{s.Height}",
                    ctx => ScenePaint.AuraBase(ctx, s.Width, s.Height)));

                if (art is not null)
                {
                    // Four copies of the art carry the colour; the first reaches past the room.
                    double big = Math.Max(s.Width, s.Height);
                    // For a 1920 by 1080 room big is 1920, giving sides 2880, 2208, 1824 and 1440;
                    // only the first copy is not soft.
                    double[] sides = { big * 1.5, big * 1.15, big * 0.95, big * 0.75 };
                    for (int i = 0; i < sides.Length; i++)
                    {
                        double side = sides[i];
                        bool soft = i > 0;
                        // Drift i picks row i of Drifts; having a Drift and a MaxPixels also keeps
                        // these pieces out of Snapped and Below.
                        pieces.Add(new ScenePiece(
                            $"aura-{i}", side, side, new Vector2((float)(side / 2), (float)(side / 2)),
                            $"a{i}|{side}|{art.Key}",
                            ctx => ScenePaint.AuraCopy(ctx, art, side, soft))
                        { Drift = i, MaxPixels = 256 });
                    }
                }

                pieces.Add(new ScenePiece(
                    "aura-veil", s.Width, s.Height, Vector2.Zero,
                    $"av|{s.Width}|{s.Height}",
                    ctx => ScenePaint.AuraVeil(ctx, s.Width, s.Height)));

                // Cover designed at 360k with 114k of padding at k = 1.
                double big360 = 360 * k;
                double cm = 44 * k * 2 + 26 * k;
                var deep = s.Palette.Deep;

                // The cover and the caption share one density, and their keys carry it
                // so the cache repaints when it changes.
                double d = DesktopLayout.AuraDrawScale(s.LyricsShown, s.LyricsResting);
                pieces.Add(new ScenePiece(
                    "cover", big360 + 2 * cm, big360 + 2 * cm,
                    new Vector2((float)(big360 / 2 + cm), (float)(big360 / 2 + cm)),
                    $"cv|{k}|{art?.Key}|{deep}|{d:F4}",
                    ctx => ScenePaint.AuraCover(ctx, big360, k, art, deep, cm))
                { Density = d });

                var c = Caption(s, paint, 420 * k, k, centred: true);
                // A with-expression copies the caption, sets its density and appends the same F4
                // density to its key.
                pieces.Add(c with { Density = d, Key = c.Key + $"|{d:F4}" });

                // The lyrics piece exists only while lyrics are shown.
                if (s.LyricsShown)
                {
                    pieces.Add(LyricsPiece(s, paint, DesktopLayout.AuraLyrics(s.Width, s.Height), k, text));
                }
                break;
            }

            // Any other style gets the backdrop and a 900 by 540 lyrics box centred in the room.
            default:
            {
                pieces.Add(new ScenePiece(
                    "backdrop", w, h, Vector2.Zero,
                    $"bd|{w}|{h}|{art?.Key}",
                    ctx => paint.Backdrop(ctx, w, h, art)));
                double lw = 900 * k, lh = 540 * k;
                pieces.Add(LyricsPiece(s, paint, new SceneRect((s.Width - lw) / 2, (s.Height - lh) / 2, lw, lh), k, text));
                break;
            }
        }
        return pieces;
    }

    static ScenePiece Caption(
        SceneState s, ScenePaint paint, double width, double k, bool centred)
    {
        var t = s.Track;
        // CaptionTimes gives the elapsed and remaining times and the played fraction.
        var (gone, left, fraction) = DesktopLayout.CaptionTimes(s.Position, t?.Duration);
        // Without a track both lines become a single space.
        string title = t?.Title ?? " ", artist = t?.Artist ?? " ";
        // Padding of 20k on every side; the body is 120k tall.
        double m = CaptionMargin * k;
        var origin = new Vector2((float)m, (float)m);

        // With a live fill the progress is drawn outside the cache, so the key
        // leaves the fraction out.
        if (s.LiveFill)
        {
            // The anchor is the top middle of the text area, (width / 2 + m, m), so a pose point
            // places the caption's top centre.
            return new ScenePiece(
                "caption", width + 2 * m, 120 * k + 2 * m,
                new Vector2((float)(width / 2 + m), (float)m),
                $"cp|{width}|{title}|{artist}|{gone}|{left}",
                ctx => paint.Caption(ctx, origin, width, k, centred, title, artist, gone, left, -1))
            {
                Fill = paint.CaptionLine(origin, width, k, title, artist),
            };
        }

        // Without a live fill the fraction goes into the key at three places, so 0.4567 keys as
        // 0.457 and the cache repaints each time it moves a thousandth.
        return new ScenePiece(
            "caption", width + 2 * m, 120 * k + 2 * m,
            new Vector2((float)(width / 2 + m), (float)m),
            $"cp|{width}|{title}|{artist}|{gone}|{left}|{fraction:F3}",
            ctx => paint.Caption(ctx, origin, width, k, centred, title, artist, gone, left, fraction));
    }

    static ScenePiece LyricsPiece(
        SceneState s, ScenePaint paint, SceneRect r, double k, Func<string, string> text)
    {
        // Index of the current line from the position and the duration, 0 when there is no track.
        int current = s.Lyrics.Current(s.Position, s.Track?.Duration ?? 0);
        double m = 12 * k;
        // The key holds the lyrics object's hash and the current index, so moving to another line
        // repaints.
        return new ScenePiece(
            "lyrics", r.Width + 2 * m, r.Height + 2 * m,
            new Vector2((float)(r.Width / 2 + m), (float)(r.Height / 2 + m)),
            $"ly|{r.Width}|{s.Lyrics.GetHashCode()}|{current}",
            ctx => paint.Lyrics(ctx, new Vector2((float)m, (float)m), r.Width, r.Height, k, s.Lyrics, current, text));
    }

    /// <summary>
    /// Puts a still, unturned piece on the pixel grid; spinning, drifting and
    /// size-capped pieces are left where they are.
    /// </summary>
    public static PiecePose Snapped(ScenePiece piece, PiecePose pose, double scale)
    {
        // Only pieces that neither spin, drift nor have a pixel cap, and have no rotation, are
        // snapped.
        if (!piece.Spins && piece.Drift < 0 && piece.MaxPixels is null && pose.Rotation == 0)
        {
            var snapped = pose;
            // SnapOrigin gets the piece anchor, the pose scale and the output scale to place the
            // origin.
            snapped.Position = PixelGrid.SnapOrigin(pose.Position, piece.Anchor, pose.Scale, scale);
            return snapped;
        }
        return pose;
    }

    /// <summary>
    /// Shrinks a piece toward the free part of the room while something covers its top
    /// or bottom; drifts and pieces that fill the room stay as they are.
    /// </summary>
    public static PiecePose Below(
        ScenePiece piece, PiecePose pose, SceneState s, double top, double bottom = 0)
    {
        var (anchor, scale) = Room(s.Width, s.Height, top, bottom);
        // Nothing changes when the room is not covered (scale 1), when the piece drifts, or when
        // it is at least as wide and as tall as the room.
        if (scale >= 1 || piece.Drift >= 0 || piece.Width >= s.Width && piece.Height >= s.Height)
        {
            return pose;
        }

        var below = pose;
        // Position is scaled toward the anchor; in a 1920 by 1080 room with top 300, scale is 780
        // / 864 = 0.903 and the anchor is (960, 1080), so a piece at (960, 540) moves to (960,
        // 592.5).
        below.Position = anchor + (pose.Position - anchor) * (float)scale;
        below.Scale = pose.Scale * scale;
        return below;
    }

    /// <summary>
    /// The anchor and scale of the room left free by a band over its top or its bottom.
    /// </summary>
    public static (Vector2 Anchor, double Scale) Room(
        double width, double height, double top, double bottom)
    {
        // A top band wins over a bottom one; the anchor is the bottom middle, and any top up to
        // 0.2 of the height clamps to scale 1.
        if (top > 0)
        {
            return (new Vector2((float)(width / 2), (float)height),
                Math.Clamp((height - top) / (height * 0.8), 0, 1));
        }
        if (bottom > 0)
        {
            // With a bottom band the anchor is the top middle and the scale is bottom / (0.85h);
            // height 1000 and bottom 425 give 0.5.
            return (new Vector2((float)(width / 2), 0), Math.Clamp(bottom / (height * 0.85), 0, 1));
        }
        return (Vector2.Zero, 1);
    }

    /// <summary>Where a piece sits and how it turns, a landing included.</summary>
    public static PiecePose Pose(ScenePiece piece, SceneState s)
    {
        double w = s.Width, h = s.Height, k = s.K;
        var landing = s.Landing;

        switch (s.Style)
        {
            case DesktopStyle.Turntable:
                switch (piece.Name)
                {
                    case "sleeve":
                    {
                        var (p, _) = DesktopLayout.TurntableSleeve(w, h);
                        if (landing is not null)
                        {
                            // On landing the sleeve goes to the landing point with a fixed scale
                            // and a -4 turn; settled it sits at the layout point turned -6.
                            return Un(landing.Value, rot: -4, scale: 0.19095477386934673);
                        }
                        return Un(p, rot: -6);
                    }

                    case "deck":
                    case "record":
                        // Both pieces share one anchor in For, so one point places both.
                        return Un(DesktopLayout.PlinthCenter(w, h));

                    case "spin":
                        return Un(DeckPoint(w, h, DesktopLayout.Spindle));

                    case "arm":
                    case "arm-shadow":
                    {
                        // The arm angle comes from whether the scene has settled, whether there is
                        // a track, and the played progress.
                        double progress = DesktopLayout.Progress(s.Position, s.Track?.Duration ?? 0);
                        double angle = DesktopLayout.TonearmAngle(s.Settled, s.Track is not null, progress);
                        var at = DeckPoint(w, h, DesktopLayout.Pivot);
                        // The shadow sits further off the arm while the record is stopped.
                        if (piece.Name == "arm-shadow")
                        {
                            // Playing offsets the shadow by (6k, 8k), stopped by (12k, 16k).
                            at += new Vector2((float)((s.Playing ? 6 : 12) * k), (float)((s.Playing ? 8 : 16) * k));
                        }
                        return Un(at, angle);
                    }
                }
                break;

            case DesktopStyle.Sleeve:
                switch (piece.Name)
                {
                    case "disc":
                    case "disc-label":
                    case "disc-dot":
                    {
                        var (anchor, side, _, _) = DesktopLayout.SleeveScene(w, h);
                        // All three disc pieces share one point, moved right by side times
                        // RecordOut, and are hidden while a landing runs.
                        double out_ = DesktopLayout.RecordOut(s.Settled, s.Playing);
                        var settled = new Vector2((float)(anchor.X + side * out_), anchor.Y);
                        return Un(settled, opacity: landing is null ? 1 : 0);
                    }

                    case "sleeve":
                    {
                        var (anchor2, side, _, _) = DesktopLayout.SleeveScene(w, h);
                        if (landing is not null)
                        {
                            return Un(landing.Value, rot: 0, scale: DesktopLayout.LandingScale(side));
                        }
                        return Un(anchor2, rot: 0, scale: 1);
                    }

                    case "caption":
                    {
                        // Since the caption's anchor is its top middle, raising the point by 60k,
                        // half the 120k body, centres the text on the layout point.
                        var c = DesktopLayout.SleeveCaptionCenter(w, h) - new Vector2(0, (float)(60 * k));
                        return Un(c, opacity: s.Settled ? 1 : 0);
                    }
                }
                break;

            case DesktopStyle.Aura:
                switch (piece.Name)
                {
                    case "cover":
                    {
                        var cover = DesktopLayout.AuraCover(w, h, s.LyricsShown);
                        // Dividing the laid-out width by the 360k design width fits the cover
                        // bitmap to the layout; a 720 cover at k = 1 gives 2 before the cover
                        // scale is applied.
                        double now = cover.Width / (360 * k)
                            * DesktopLayout.AuraCoverScale(s.Playing, landing is not null, s.CoverHovered);
                        if (landing is not null)
                        {
                            // During a landing the cover scale ignores play and hover.
                            return Un(landing.Value, rot: 0,
                                scale: DesktopLayout.LandingScale(cover.Width)
                                    * cover.Width / (360 * k));
                        }
                        return Un(new Vector2((float)cover.MidX, (float)cover.MidY), rot: 0, scale: now);
                    }

                    case "caption":
                    {
                        var (p, scale) = DesktopLayout.AuraCaption(w, h, s.LyricsShown);
                        return Un(p, scale: scale, opacity: s.Settled ? 1 : 0);
                    }

                    case "lyrics":
                    {
                        var r = DesktopLayout.AuraLyrics(w, h);
                        return Un(new Vector2((float)r.MidX, (float)r.MidY));
                    }
                }
                break;

            case DesktopStyle.Words:
                if (piece.Name == "lyrics")
                {
                    // Matches the default branch of For, which centres the lyrics box in the room.
                    return Un(new Vector2((float)(w / 2), (float)(h / 2)));
                }
                break;
        }

        // Drifting pieces are placed on their orbit at time 0; every other unmatched piece, such
        // as a backdrop, sits at the origin with its top-left anchor.
        return piece.Drift >= 0
            ? Un(Orbit(piece.Drift, 0, w, h), DriftAngle(piece.Drift, 0))
            : Un(Vector2.Zero);
    }

    /// <summary>Turntable deck point relative to the plinth, already scaled.</summary>
    static Vector2 DeckPoint(double w, double h, Vector2 deck)
    {
        // Deck points are measured from the top-left of the 600 by 470 design deck, so half of it
        // is taken off the plinth centre before the scaled point is added.
        double scale = DesktopLayout.Scale(w, h);
        return DesktopLayout.PlinthCenter(w, h)
            - new Vector2((float)(300 * scale), (float)(235 * scale))
            + deck * (float)scale;
    }

    /// <summary>Amplitude, period and phase differ per drift so they are not in step.</summary>
    public static Vector2 Orbit(int i, double t, double w, double h)
    {
        // For row 0 at t = 0, x is w * 0.5 and y is h * (0.5 + 0.05), so a 1920 by 1080 room gives
        // (960, 594).
        var (ax, ay, per, perY, phase, _, _) = Drifts[i];
        return new Vector2(
            (float)(w * (0.5 + ax * Math.Sin(2 * Math.PI * t / per + phase))),
            (float)(h * (0.5 + ay * Math.Cos(2 * Math.PI * t / perY + phase * 1.7))));
    }

    /// <summary>Each turns its own way and at its own rate from its own start.</summary>
    public static double DriftAngle(int i, double t) => (Drifts[i].Rate * t + Drifts[i].Deg) % 360;

    /// <summary>
    /// Each row holds an x and y amplitude as fractions of the room, x and y periods, a phase, a
    /// turn rate and a start angle; DriftAngle uses C# %, which keeps the sign, so row 1 at t = 40
    /// gives -200 + 90 = -110.
    /// </summary>
    public static readonly (double Ax, double Ay, double Per, double PerY, double Phase, double Rate, double Deg)[] Drifts =
    {
        (0.06, 0.05, 71, 53, 0.0, 3, 0),
        (0.28, 0.24, 41, 59, 1.0, -5, 90),
        (0.30, 0.26, 37, 31, 2.6, 7, 200),
        (0.26, 0.30, 29, 43, 4.1, -9, 40),
    };

    /// <summary>
    /// Builds a pose from a position, a turn, a scale and an opacity, defaulting to unturned, full
    /// size and opaque.
    /// </summary>
    internal static PiecePose Un(Vector2 p, double rot = 0, double scale = 1, double opacity = 1)
        => new(p, rot, scale, opacity);
}
