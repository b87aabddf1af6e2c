namespace Needle.App.Desktop;

using Needle.App.Lock;
using Needle.Desktop;
using Needle.Diagnostics;
using Needle.Localization;
using Needle.Platform;
using Needle.Settings;

partial class DesktopFeature
{
    /// <summary>Whether a switch held on <paramref name="device"/> is being arranged.</summary>
    private bool Arranging(ArrangeKind kind, string device) => arrange is { } a && a.Kind == kind && Same(a.Device, device);

    /// <summary>Takes a switch's place on the desktop — the menu bar's (the island) has nothing to say here.</summary>
    public void OpenArrange(string what) => Guard.Run("arrange", () =>
    {
        if (last is not { } l) return;
        var kind = what switch { "clock" => ArrangeKind.Clock, "player" => ArrangeKind.Player, _ => (ArrangeKind?)null };
        if (kind is not { } k) { Log.Info($"arrange: asked for \"{what}\" (not something to move)"); return; }

        // Arranging is refused under the lock, and a layer already open is left in place.
        if (underLock) return; // the lock screen is asleep — it has no idea arranging started, and the scene does not save then

        // Whatever was being arranged before is let go of without saving, so a new one never paints over two.
        EndArrange();

        var s = l.Settings;
        var monitor = k == ArrangeKind.Clock
            ? Monitors.Pick(clocks.FirstOrDefault()?.MonitorChoice ?? "primary")
            : PlayerMonitor(s);
        var (width, height, work) = Geometry(monitor);

        var draw = new LockPainter(graphics, fonts);
        PlayerView? player = null;
        ArrangeView? view = null;
        try
        {
            var hint = Strings.Get(k == ArrangeKind.Clock ? "Arrange.ClockHint" : "Arrange.PlayerHint");
            view = new ArrangeView(draw, width, height, work, monitor.Scale, hint, Strings.Get("Arrange.Keys"), Strings.Get("Arrange.Done"), Strings.Get("Arrange.Cancel"));

            if (k == ArrangeKind.Clock)
            {
                var controller = clocks.FirstOrDefault(x => Same(Monitors.Pick(x.MonitorChoice).Device, monitor.Device));
                var state = new ClockState
                {
                    Look = ClockLook.From(s) with { On = true },
                    Width = width,
                    Height = height,
                    Work = work,
                    Now = DateTime.Now,
                    Region = System.Globalization.CultureInfo.CurrentCulture,
                    Art = art,
                    Place = DesktopPlaces.Clock(s),
                    Wallpaper = controller?.Wallpaper
                };
                view.ShowClock(ClockPieces.For(state, draw));
            }
            else
            {
                // The player is placed under the clock only when the clock is on and has a
                // controller on this monitor.
                var under = s.DesktopClock && clocks.FirstOrDefault(x => Same(Monitors.Pick(x.MonitorChoice).Device, monitor.Device)) is { } c ? c : null;
                var (px, py, gap) = DesktopPlayerLayout.Place(width, height, work, DesktopPlaces.PlayerUnderClock(s), DesktopPlaces.Player(s), under?.Block, Looks.DesktopPlayerSize(s));
                player = new PlayerView(draw)
                {
                    Still = true,
                    Position = () => l.PositionAt(DateTimeOffset.Now)
                };
                player.SetTrack(l.Track);
                player.SetArtwork(art);
                player.Layout(gap, (float)monitor.Scale, Looks.DesktopPlayerOpacity(s));
                view.ShowPlayer(player, px, py, gap);
            }

            // The arrange layer takes over the painter and player view from here; the catch below
            // frees them only if the layer was never made.
            var owner = new Owned(player, draw);
            arrange = new ArrangeLayer(graphics, queue, monitor, k, view, place => Keep(k, place), Arranged, owner);
        }
        catch
        {
            view?.Dispose();
            player?.Dispose();
            draw.Dispose();
            throw;
        }

        // The switch removed from its own place while one is arranging.
        UpdateClocks();
        UpdatePlayers();
    });

    /// <summary>Where the window goes — the first player's monitor, else the players' choice, the primary when that is all of them.</summary>
    private MonitorInfo PlayerMonitor(NeedleSettings s)
    {
        var held = players.FirstOrDefault()?.MonitorChoice;
        // A choice of "all" has no single monitor, so the primary is used.
        return Monitors.Pick(held ?? (DesktopPlayerRules.Choice(s) is var choice && choice != "all" ? choice : "primary"));
    }

    /// <summary>Size and where the work area sits inside the monitor — its inset from each edge.</summary>
    private static (double Width, double Height, SceneRect Work) Geometry(MonitorInfo m)
        => (m.Bounds.Width / m.Scale, m.Bounds.Height / m.Scale,
            new SceneRect((m.Work.Left - m.Bounds.Left) / m.Scale, (m.Work.Top - m.Bounds.Top) / m.Scale,
                m.Work.Width / m.Scale, m.Work.Height / m.Scale));

    /// <summary>The phase gave over — "close", the Escape key, the screen going, running out of time, or the owner ending it.</summary>
    private void Arranged()
    {
        arrange = null;
        UpdateClocks();
        UpdatePlayers();
    }

    /// <summary>The switch let go of without saving — the real layer shows again where it was.</summary>
    private void EndArrange() => arrange?.Cancel();

    /// <summary>Where the arranged window asked to come to rest — into the settings. Delegated to <see cref="DesktopPlaces.Keep"/>: absolute coordinates would turn up on another monitor once this one is gone.</summary>
    private void Keep(ArrangeKind kind, ClockPlace place)
    {
        var (x, y) = DesktopPlaces.Keep(place);
        // The layer is cleared before the save, so the settings round-trip already sees nothing
        // being arranged.
        arrange = null;
        Action<NeedleSettings> apply = s =>
        {
            if (kind == ArrangeKind.Clock) { s.DesktopClockX = x; s.DesktopClockY = y; }
            else { s.DesktopPlayerX = x; s.DesktopPlayerY = y; s.DesktopPlayerUnderClock = false; }
        };
        if (SaveSettings is { } save)
            save(apply);
        // No saver bound — the last settings take it directly.
        else if (last is { } l) apply(l.Settings);
    }

    /// <summary>Saves a change to the settings; bound by the settings' one holder.</summary>
    public Action<Action<NeedleSettings>>? SaveSettings { get; set; }
}
