using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Windows.System;
using Windows.UI;
using Windows.UI.Composition;
using Windows.UI.Composition.Interactions;
using Needle.Animation;
using Needle.Island;

namespace Needle.Rendering;

// A black rounded rectangle growing out of the top of its host window, with
// optional wings stood on its sides.
//
// The shape is a small set of named numbers that track Island.Size while
// Animation.Spring carries them between modes, retargetably.
//
// `glass` grows one more layer (solid black when it is off): a frosted rim,
// and, behind it, a lens over a captured backdrop.

/// The island's rounded rectangle, drawn as one shape. Its width, height, flare
/// and corner radius (`w`, `h`, `f`, `c`) are named numbers on `p` that the
/// expressions read, so a retarget only moves the numbers.
public sealed partial class IslandVisual
{
    public const string Top = "p.t";

    public static readonly string Left = PixelGrid.Left;
    public static readonly string Right = PixelGrid.Right;

    public ContainerVisual Root { get; }

    public ContainerVisual Content { get; }

    public CompositionPropertySet Properties => p;
    public Compositor Compositor => c;

    /// Round `dips` to whole physical pixels.
    public static string Snap(string dips) => PixelGrid.SnapExpression(dips);

    public double LastStart { get; private set; }

    public IslandVisual(
        Compositor compositor,
        float width,
        float height,
        NotchGeometry geometry,
        IslandMode start,
        float scale = 1f)
    {
        c = compositor;
        // `classic` fixes the shape for the visual's lifetime. It decides whether flares exist and
        // how the body geometry and the insets place the top corners.
        classic = geometry.HasNotch;

        p = c.CreatePropertySet();
        p.InsertScalar("win", width);
        // A zero or negative scale falls back to 1 so the pixel snapping never divides by zero.
        p.InsertScalar("s", scale > 0 ? scale : 1);
        // Where the shape's flat top sits below the window's top edge, in dips.
        p.InsertScalar("t", (float)geometry.Top);

        // The starting mode is measured once, so the named numbers exist before any expression
        // that reads them is built.
        Size small = Island.Island.Size(geometry.NotchSize, start, 0, default(BigTab), false, 1, 0, true);
        Define("w", small.Width);
        Define("h", small.Height);
        Define("f", Island.Island.Flare(start, classic));
        Define("c", Island.Island.Corner(start, classic, small.Height, 1));
        top = geometry.Top;
        // Publishing here means `Body` is never null once the constructor returns.
        Publish();

        Root = c.CreateContainerVisual();
        Root.Size = new Vector2(width, height);

        black = c.CreateColorBrush(Color.FromArgb(255, 0, 0, 0));

        notchHeight = geometry.Notch.Height;

        ShapeVisual body = c.CreateShapeVisual();
        body.RelativeSizeAdjustment = Vector2.One;
        // The body geometry is bound to `p`, so this shape follows `w`, `h`, `c` and `t` without
        // being rebuilt.
        this.body = c.CreateSpriteShape(BodyGeometry());
        // the default, and all of SetLook without `glass`
        this.body.FillBrush = black;
        body.Shapes.Add(this.body);
        Root.Children.InsertAtTop(body);

        if (classic)
        {
            Root.Children.InsertAtTop(Flare(left: true, fill: black));
            Root.Children.InsertAtTop(Flare(left: false, fill: black));
        }

        rim       = Rim();
        rim.IsVisible = false;
        // The rim is built once and only toggled by SetLook, so switching glass on and off creates
        // no new visuals.
        Root.Children.InsertAtTop(rim);

        // Where the host puts its content, above the black and the rim. Clipped to
        // the shape rather than left to the window, so resizing the island is what
        // resizes the content.
        Content = c.CreateContainerVisual();
        Content.RelativeSizeAdjustment = Vector2.One;
        // This is a separate geometry instance from the body's, built from the same expressions,
        // so the clip and the body always match.
        Content.Clip = c.CreateGeometricClip(BodyGeometry());
        Root.Children.InsertAtTop(Content);
    }

    /// <summary>
    /// This is how far the shape reaches below the notch, and it is never negative.
    /// </summary>
    private string Growth => "Max(0, p.h - " + F(notchHeight) + ")";
    /// <summary>
    /// The glass fades in over 24 dips of growth after the first 6. Example: a growth of 18 gives
    /// (18 − 6) / 24 = 0.5, and the glass is fully shown from a growth of 30 on.
    /// </summary>
    private string Reveal => "Clamp((" + Growth + " - 6) / 24, 0, 1)";
    /// <summary>
    /// This is the height from the top that stays solid black before the fade begins, never more
    /// than `h`. Example: notch 32 and h 62 give a growth of 30 and a reveal of 1, so 32 + 30 × 0.2
    /// = 38.
    /// </summary>
    private string Solid => $"Min(p.h, {F(notchHeight)} + {Growth} * (1 - 0.8 * {Reveal}))";
    /// <summary>
    /// The invariant culture keeps a decimal point in the expression text, whatever the thread's
    /// locale.
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private readonly Compositor c;
    private readonly CompositionPropertySet p;

    private readonly double notchHeight;
    private readonly double top;
    private readonly bool   classic;

    private double askedNow;
    private long askedAt;
    private bool flushQueued;

    private readonly Dictionary<string, SpringValue> values = new();

    private readonly DispatcherQueue queue = DispatcherQueue.GetForCurrentThread();
    private readonly Dictionary<string, (double target, Spring spring)> pending = new();
    private readonly CompositionColorBrush black;
    private readonly CompositionSpriteShape body;
    private readonly ContainerVisual rim;
    private ContainerVisual? lens;

    /// Read by other threads: replaced whole on each Publish rather than mutated.
    private volatile Island.IslandBody published;
    private double clock;

    public Island.IslandBody Body => published;

    public static event Action? BodyMoved;

    /// <summary>
    /// This runs after every change to the named numbers. The copies mean a reader on another
    /// thread never sees a SpringValue that later calls mutate.
    /// </summary>
    private void Publish()
    {
        published = new Island.IslandBody(
            values["w"].Copy(), values["h"].Copy(),
            values["f"].Copy(), values["c"].Copy(),
            clock, top, classic);
        BodyMoved?.Invoke();
    }

    public static void Shown()
    {
        BodyMoved?.Invoke();
    }
}
