using System.Numerics;
using Needle.App.Lock;
using Needle.Desktop;
using Needle.Diagnostics;
using Needle.Lock;
using Needle.Media;
using Needle.Platform;
using Needle.Platform.Desktop;
using Needle.Rendering;
using Needle.Settings;
using Windows.System;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;
using DesktopLayer = Needle.Platform.Desktop.DesktopLayer;

namespace Needle.App.Desktop;

/// <summary>
/// The player card on one monitor's desktop: the lock's card drawn by a <see cref="PlayerView"/> in a
/// <see cref="PlayerWindow"/> put on the desktop layer, sized to the card and placed under the clock or at its own place.
/// It shows while the setting is on, music plays and nothing stands in for it (a scene, Needle Lock); its second ticks
/// only while it is seen. A press on a button or the line goes to the commands.
/// </summary>
public sealed partial class DesktopPlayerController : IDisposable
{
    private const int ExplorerTries = 3;
    private const uint SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;

    private readonly Compositor c;
    private readonly DispatcherQueue queue;
    private readonly HackFuse fuse;
    private readonly LockPainter paint;
    private readonly PlayerView view;
    private readonly DispatcherQueueTimer tick, hideDone, reattach;
    private readonly DesktopCovered covered;
    private PlayerWindow? window;
    private DesktopWindowTarget? target;
    private ContainerVisual? root;
    private DesktopLayer layer;
    private MonitorInfo? monitor;
    private bool shown, onLayer, underLock, seen = true;
    private int explorerTries;
    private CardHit pressed;
    private Native.RECT placedAt;

    // What the last update said, so a change of lock, screen or display can work the card out again.
    private NeedleSettings? settings;
    private Track? track;
    private Func<DateTimeOffset, double> positionAt = _ => 0;
    private bool hasMusic, allowed, withScene;
    private ClockBlock? clock;

    internal DesktopPlayerController(Graphics graphics, Fonts fonts, DispatcherQueue queue, HackFuse fuse)
    {
        c = graphics.Compositor;
        this.queue = queue;
        this.fuse = fuse;
        paint = new LockPainter(graphics, fonts);
        view = new PlayerView(paint) { Position = () => positionAt(DateTimeOffset.Now) };
        tick = Timer(TimeSpan.FromSeconds(1), () => { view.Tick(); Arm(); });
        hideDone = Timer(DesktopLayout.FadeOut, Park);
        // A reattach starts over: off the layer, then shown again.
        reattach = Timer(TimeSpan.FromSeconds(2), () => { if (shown) { Detach(); shown = false; Apply(); } });
        covered = new(queue) { Changed = _ => Safely("covered", Apply) };
    }

    /// <summary>The monitor the setting picked ("primary", "all" is split by the owner, or a device).</summary>
    public string MonitorChoice { get; set; } = "primary";

    internal PlayerCommands? Commands { get; set; }

    /// <summary>The device the card is on, or would be.</summary>
    public string Device => monitor?.Device ?? Monitors.Pick(MonitorChoice).Device;

    /// <summary>The settings, the song, whether there is music and the licence allows the card, the clock's block on this
    /// monitor (null without one) and whether a scene stands behind where the card would be.</summary>
    public void Update(NeedleSettings s, Track? song, Func<DateTimeOffset, double> position, bool music, bool licensed,
                       ClockBlock? block, bool scene) => Safely("update", () =>
    {
        settings = s;
        track = song;
        positionAt = position;
        hasMusic = music;
        allowed = licensed;
        clock = block;
        withScene = scene;
        Apply();
    });

    public void SetArtwork(Artwork? art) => Safely("artwork", () => view.SetArtwork(art));

    /// <summary>Whether the screen is seen at all (display on, not locked): the second only ticks while it is.</summary>
    public void ScreenSeen(bool on) => Safely("screen", () => { seen = on; Arm(); });

    /// <summary>Needle Lock came up or went: under it the card steps aside.</summary>
    public void UnderLock(bool up) => Safely("under needle lock", () =>
    {
        if (up == underLock) return;
        underLock = up;
        Apply();
    });

    /// <summary>The monitors changed: shown again from scratch on whatever is there now.</summary>
    public void DisplayChanged() => Safely("display change", () =>
    {
        monitor = null;
        if (!shown) return;
        Detach();
        shown = false;
        Apply();
    });

    /// <summary>Explorer restarted: a window left on the old desktop is made again, and one that landed at the bottom tries
    /// the layer again a moment later. Says whether the card moves.</summary>
    public bool ExplorerRestarted()
    {
        var moves = false;
        Safely("explorer restarted", () =>
        {
            if (window is null || !onLayer) return;
            if (DesktopLayerHost.Orphaned(window.Handle, layer))
            {
                Log.Info($"desktop player: explorer restarted and the window stayed on its old desktop ({layer}) — back on the new one in a moment");
                moves = true;
                var old = window;
                WindowLost();
                explorerTries = ExplorerTries;
                old.Abandon();
            }
            else if (layer == DesktopLayer.Below && !fuse.Blown && !reattach.IsRunning)
            {
                Log.Info("desktop player: explorer is back — the desktop layer tried again in a moment");
                moves = true;
                explorerTries = 1;
                reattach.Start();
            }
        });
        return moves;
    }

    /// <summary>Shows, moves or hides the card for what the last update said.</summary>
    private void Apply()
    {
        if (settings is not { } s) return;
        // Something over the monitor's desktop (a maximised app, a covered taskbar) stands in for the card as well.
        covered.Watch(s.DesktopPlayer ? (monitor ??= Monitors.Pick(MonitorChoice)).Handle : 0);
        bool show = DesktopPlayerRules.Shows(s.DesktopPlayer, allowed, hasMusic, track is not null, underLock, covered.Covered, withScene);
        if (show)
        {
            hideDone.Stop();
            try { Appear(s); }
            catch (Exception e) { Log.Error("desktop player: showing", e); }
        }
        else if (shown)
        {
            shown = false;
            tick.Stop();
            if (root is not null) Fade(root, 0, DesktopLayout.FadeOut);
            hideDone.Start();
        }
        Arm();
    }

    private void Appear(NeedleSettings s)
    {
        var m = monitor ??= Monitors.Pick(MonitorChoice);
        double scale = m.Scale, width = m.Bounds.Width / scale, height = m.Bounds.Height / scale;
        var work = new SceneRect((m.Work.Left - m.Bounds.Left) / scale, (m.Work.Top - m.Bounds.Top) / scale,
            m.Work.Width / scale, m.Work.Height / scale);
        var (x, y, unit) = Place(s, width, height, work, clock);
        view.SetTrack(track);
        view.Layout(unit, (float)scale, Looks.DesktopPlayerOpacity(s));
        // The window holds the card alone, so a click beside it still reaches the desktop.
        var size = view.Size;
        var at = new Native.RECT
        {
            Left = m.Bounds.Left + (int)Math.Round((x - view.Inset) * scale),
            Top = m.Bounds.Top + (int)Math.Round((y - view.Inset) * scale),
        };
        at.Right = at.Left + (int)Math.Ceiling(size.X * scale);
        at.Bottom = at.Top + (int)Math.Ceiling(size.Y * scale);
        if (root is null)
        {
            root = c.CreateContainerVisual();
            root.Children.InsertAtTop(view.Root);
        }
        if (window is null)
        {
            var made = new PlayerWindow();
            // Lost can come off the dispatcher; news about a window already replaced is dropped.
            made.Lost = () => queue.TryEnqueue(() => Safely("window lost", () => { if (ReferenceEquals(window, made)) WindowLost(); }));
            made.Down = Down;
            made.Moved = Moved;
            made.Up = Up;
            window = made;
            target = CompositionHost.Attach(c, window.Handle, root);
        }
        root.Size = size * (float)scale;
        if (!onLayer)
        {
            layer = DesktopLayerHost.Attach(window.Handle, at, fuse, false);
            onLayer = true;
            placedAt = at;
            AfterExplorer();
        }
        else if (!at.Equals(placedAt))
        {
            // A child is placed in its parent's client coordinates; at the bottom of the z-order, in the screen's.
            var origin = new Native.RECT();
            var parent = Native.GetParent(window.Handle);
            if (parent != 0) Native.GetWindowRect(parent, ref origin);
            Native.SetWindowPos(window.Handle, 0, at.Left - origin.Left, at.Top - origin.Top, at.Width, at.Height, SwpNoZOrder | SwpNoActivate);
            placedAt = at;
        }
        if (!shown)
        {
            shown = true;
            root.Opacity = 0;
            Fade(root, 1, DesktopLayout.FadeIn);
        }
    }

    /// <summary>After a restart, a window that landed at the bottom tries again while tries are left.</summary>
    private void AfterExplorer()
    {
        if (explorerTries <= 0) return;
        if (layer == DesktopLayer.Below && !fuse.Blown)
        {
            explorerTries--;
            Log.Info("desktop player: explorer's new desktop isn't ready yet — at the bottom for now, tried again in a moment");
            reattach.Start();
        }
        else explorerTries = 0;
    }

    /// <summary>The second ticks while the card shows, plays and is seen, just past each second of the song.</summary>
    private void Arm()
    {
        tick.Stop();
        if (!DesktopPlayerRules.Ticks(shown, track?.Playing == true, seen)) return;
        tick.Interval = DesktopPlayerRules.UntilNextSecond(positionAt(DateTimeOffset.Now));
        tick.Start();
    }

    // --- Input: window pixels, the view in points ---------------------------------------

    private double Scale => monitor?.Scale ?? 1;

    private bool Down(int x, int y)
    {
        var (hit, _) = view.HitTest(x / Scale, y / Scale);
        if (hit is CardHit.None || Commands is null) return false;
        pressed = hit;
        if (hit == CardHit.Scrub) view.HoldScrub(view.ScrubFractionAt(x / Scale));
        else view.Press(hit);
        return true;
    }

    private void Moved(int x, int y)
    {
        if (pressed == CardHit.Scrub) view.HoldScrub(view.ScrubFractionAt(x / Scale));
    }

    private void Up(int? x, int? y) => Safely("press", () =>
    {
        var hit = pressed;
        pressed = CardHit.None;
        if (hit == CardHit.Scrub)
        {
            // A lost capture lets the line go without seeking.
            if (view.ReleaseScrub() is { } fraction && x is not null) Commands?.Seek(fraction * (track?.Duration ?? 0));
            return;
        }
        view.Unpress();
        // Only a release over the button pressed counts.
        if (x is not { } ux || y is not { } uy || view.HitTest(ux / Scale, uy / Scale).Hit != hit) return;
        switch (hit)
        {
            case CardHit.PlayPause: Commands?.PlayPause(); break;
            case CardHit.Next: Commands?.Next(); break;
            case CardHit.Previous: Commands?.Previous(); break;
            case CardHit.Shuffle: Commands?.Shuffle(); break;
        }
    });

    // --- The window ---------------------------------------------------------------------

    /// <summary>The fade out has run: the window leaves the layer, unless the card came back meanwhile.</summary>
    private void Park()
    {
        if (shown) return;
        Detach();
        explorerTries = 0;
    }

    private void Detach()
    {
        tick.Stop();
        if (window is not null && onLayer) DesktopLayerHost.Detach(window.Handle, layer);
        onLayer = false;
    }

    /// <summary>The window is gone: its target goes with it, and a card still showing comes back in a new one.</summary>
    private void WindowLost()
    {
        window = null;
        onLayer = false;
        try { target?.Dispose(); } catch (Exception) { }
        target = null;
        if (shown) reattach.Start();
    }

    private void Fade(Visual v, float to, TimeSpan duration)
    {
        var a = c.CreateScalarKeyFrameAnimation();
        a.InsertKeyFrame(1, to, c.CreateCubicBezierEasingFunction(new Vector2(0.42f, 0), new Vector2(0.58f, 1)));
        a.Duration = duration;
        v.StartAnimation("Opacity", a);
        v.Opacity = to;
    }

    private DispatcherQueueTimer Timer(TimeSpan interval, Action action)
    {
        var t = queue.CreateTimer();
        t.Interval = interval;
        t.IsRepeating = false;
        t.Tick += (_, _) => { t.Stop(); Safely("timer", action); };
        return t;
    }

    private static void Safely(string what, Action action) => Guard.Run("desktop player: " + what, action);

    public void Dispose()
    {
        foreach (var t in new[] { tick, hideDone, reattach }) t.Stop();
        covered.Dispose();
        Detach();
        view.Dispose();
        try { target?.Dispose(); } catch (ObjectDisposedException) { }
        try { root?.Dispose(); } catch (ObjectDisposedException) { }
        window?.Dispose();
        paint.Dispose();
    }
}
