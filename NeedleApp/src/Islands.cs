using System;
using System.Collections.Generic;
using System.Linq;
using Windows.System;
using Needle.Animation;
using Needle.Audio;
using Needle.Island;
using Needle.Media;
using Needle.Platform;
using Needle.Platform.Input;
using Needle.Rendering;
using Needle.Diagnostics;
using Needle.Displays;

namespace Needle.App;

/// <summary>
/// The island as it stands on the displays it is asked to stand on. One window each,
/// all answering to the one island state. One copy leads; the others follow it.
/// </summary>
internal sealed class Islands : IDisposable
{
    private readonly Graphics graphics;
    private readonly Fonts fonts;
    private readonly IslandState state;
    private readonly DispatcherQueue queue;
    private IslandWindow lead;
    private readonly List<IslandWindow> windows = new();
    private readonly GlassLensSwitch lens;

    private string choice = "primary";
    private IslandShapeChoice shape;
    private bool hideInFullScreen = true;
    private Action? onPlayPause, onNext, onPrevious, onCaptionClicked, visibilityChanged;
    private Action<double>? onSeek, onSetVolume;
    private Action<string>? onPickOutput, seen, onCommand;
    private Action<string, double>? onSetAppVolume;
    private Action<Native.POINT>? onCoverDropped;
    private Func<double, double> positionAt = _ => 0;

    // Raised when the set of monitors holding a copy changes.
    public event Action? MonitorsChanged;
    // The monitor count read at the last Place.
    private int monitorCount;

    // Following the pointer: the watch on the monitor the island is on, and the
    // dwell that waits before the island moves to the pointer's monitor.
    private PointerMonitorWatch? pointerWatch;
    private DispatcherQueueTimer? dwell;
    /// <summary>
    /// Cleared whenever the dwell is stopped or has run out. FollowPointer.Decide receives it to
    /// tell whether the pointer stayed.
    /// </summary>
    private string? dwellOn;           // the monitor the pending dwell watches
    /// <summary>
    /// Set when the dwell runs out while the island is in use. While set, the watch stays disarmed
    /// until UseMayHaveEnded or UpdateWatch clears it.
    /// </summary>
    private bool followLater;         // waiting for the use to end before following
    // The open sheet is in use.
    private bool sheetUp;

    // The look the copies are following, and the current track: kept so a copy made
    // later starts where the others are.
    private (bool glass, double tint) look;
    private Track track;
    private Artwork? appIcon;
    private Artwork? artwork;

    // Whether the island is showing: kept so a copy made later starts where it
    // stands.
    private bool shown;

    // Whether music is in, as the app last said.
    private bool hasMusic;

    // The notification's icon, kept so a copy made later starts with the same icon
    // as the others.
    private Artwork? notificationIcon;

    public Islands(Graphics graphics, Fonts fonts, IslandState state)
    {
        this.graphics = graphics;
        this.fonts = fonts;
        this.state = state;
        queue = DispatcherQueue.GetForCurrentThread();
        lens = new GlassLensSwitch(queue);
        // The last requested look is applied again, so each copy can take up or drop the lens with
        // no new request.
        lens.Changed += () => SetLook(look.glass, look.tint);
        // There is always a lead from construction on. Drop never disposes it, so the lead field
        // always points at a live copy until Dispose.
        lead = Make(false);
    }

    /// <summary>The island's shape, handed to every copy.</summary>
    public IslandShapeChoice Shape
    {
        get => shape;
        set { shape = value; foreach (var w in windows) w.Shape = value; }
    }

    /// <summary>Whether a copy hides while an app is full screen on its display,
    /// handed to every copy.</summary>
    public bool HideInFullScreen
    {
        get => hideInFullScreen;
        set { hideInFullScreen = value; foreach (var w in windows) w.HideInFullScreen = value; }
    }

    /// <summary>Maps a music position to the playhead x, handed to every copy.</summary>
    public Func<double, double> PositionAt
    {
        get => positionAt;
        set { positionAt = value; foreach (var w in windows) w.PositionAt = value; }
    }

    /// <summary>primary, all, or e.g. \\.\DISPLAY2. Takes effect at the next Place.</summary>
    public string MonitorChoice
    { get => choice; set => choice = string.IsNullOrEmpty(value) ? "primary" : value; }

    // Whatever you give any of these is given to every copy — present or made later.
    public Action? OnPlayPause
    { get => onPlayPause; set { onPlayPause = value; Rewire(); } }

    public Action? OnNext
    { get => onNext; set { onNext = value; Rewire(); } }

    public Action? OnPrevious
    { get => onPrevious; set { onPrevious = value; Rewire(); } }

    public Action? OnCaptionClicked
    { get => onCaptionClicked; set { onCaptionClicked = value; Rewire(); } }

    // Settled hide/show of any copy (cf. IslandWindow.VisibilityChanged).
    public Action? VisibilityChanged
    { get => visibilityChanged; set { visibilityChanged = value; Rewire(); } }

    public Action<double>? OnSeek
    { get => onSeek; set { onSeek = value; Rewire(); } }

    public Action<double>? OnSetVolume
    { get => onSetVolume; set { onSetVolume = value; Rewire(); } }

    public Action<string>? OnPickOutput
    { get => onPickOutput; set { onPickOutput = value; Rewire(); } }

    public Action<string>? Seen
    { get => seen; set { seen = value; Rewire(); } }

    public Action<string>? OnCommand
    { get => onCommand; set { onCommand = value; Rewire(); } }

    public Action<string, double>? OnSetAppVolume
    { get => onSetAppVolume; set { onSetAppVolume = value; Rewire(); } }

    public Action<Native.POINT>? OnCoverDropped
    { get => onCoverDropped; set { onCoverDropped = value; Rewire(); } }

    private void Rewire()
    {
        foreach (var w in windows) Wire(w);
    }

    private void Wire(IslandWindow w)
    {
        w.Shape = shape;
        w.HideInFullScreen = hideInFullScreen;
        w.PositionAt = positionAt;
        w.OnPlayPause = onPlayPause;
        w.OnNext = onNext;
        w.OnPrevious = onPrevious;
        w.OnCaptionClicked = onCaptionClicked;
        w.VisibilityChanged = visibilityChanged;
        w.OnSeek = onSeek;
        w.OnSetVolume = onSetVolume;
        w.OnPickOutput = onPickOutput;
        w.Seen = seen;
        w.OnCommand = onCommand;
        w.OnSetAppVolume = onSetAppVolume;
        w.OnCoverDropped = onCoverDropped;
        // These four hooks are the coordination between copies. Rewire sets them again each time,
        // so a copy never loses them.
        w.PointerCame = TakeLead;
        w.Applied = Follow;
        w.Placed = WasPlaced;
        w.DragEnded = UseMayHaveEnded;
    }

    private IslandWindow Make(bool follower)
    {
        var w = new IslandWindow(graphics, fonts, state) { Lens = lens };
        // A follower copy follows the lead from the start.
        if (follower) w.Follow();
        Wire(w);
        windows.Add(w);
        return w;
    }

    /// <summary>The lead copy's window.</summary>
    public IntPtr Handle => lead.Handle;

    public IReadOnlyList<IntPtr> Handles => windows.Select(w => w.Handle).ToList();

    /// <summary>The monitors currently holding a copy, by display name.</summary>
    public IReadOnlyList<string> Monitors => windows.Select(w => w.Device)
        .Where(d => d.Length > 0).ToList();

    /// <summary>The copy on the named display, or Zero when it has none.</summary>
    public IntPtr HandleOn(string device)
    {
        var w = windows.FirstOrDefault(w => Same(w.Device, device));
        return w?.Handle ?? IntPtr.Zero;
    }

    /// <summary>The body of the copy on the named display, read when asked; null
    /// when that display has no copy.</summary>
    public Func<IslandBody>? BodyOn(string device)
    {
        var w = windows.FirstOrDefault(w => Same(w.Device, device));
        return w == null ? null : () => w.BodyNow;
    }

    /// <summary>Puts the copies on the monitor(s) the choice names: the lead alone for a
    /// single monitor, one copy per monitor for "all", reusing the copies already there
    /// and letting go of the rest.</summary>
    public void Place()
    {
        // Names are read before any copy is dropped or moved, so the comparison at the end sees
        // the real change.
        var devices = Monitors.ToList();   // names first, so a change can be noticed after
        monitorCount = Needle.Platform.Monitors.All().Count;
        if (choice != "all")
        {
            // When a single monitor is chosen, every copy except the lead is disposed. The lead
            // then takes the choice, and a stale follower flag is cleared by StepUp.
            foreach (var w in windows.Where(w => w != lead).ToList()) Drop(w);
            lead.StepUp();
            lead.MonitorChoice = choice;
            lead.Place();
        }
        else
        {
            // Displays keep the copies they already have — only the ones coming or
            // going change a window.
            var wanted = Needle.Platform.Monitors.Resolve("all", null).Select(m => m.Device).ToList();
            var placed = new Dictionary<string, IslandWindow>(StringComparer.OrdinalIgnoreCase);
            // The lead first: if two windows claim one monitor, the lead keeps it.
            foreach (var w in windows.OrderBy(w => w != lead ? 1 : 0))
                if (w.Device.Length > 0 && wanted.Contains(w.Device, StringComparer.OrdinalIgnoreCase)
                    && !placed.ContainsKey(w.Device))
                    placed[w.Device] = w;
            // Copies that lost their monitor, or are duplicates on one, are used first for newly
            // wanted monitors. Only the ones left over are disposed.
            var spare = windows.Where(w => !placed.ContainsValue(w)).ToList();
            foreach (var device in wanted)
            {
                if (placed.ContainsKey(device)) continue;
                IslandWindow w;
                // If the lead is in spare it can be reused here, since it is the first window the
                // list holds.
                if (spare.Count > 0) { w = spare[0]; spare.RemoveAt(0); }
                else w = Fresh();
                placed[device] = w;
            }
            foreach (var (device, w) in placed)
            {
                w.MonitorChoice = device;
                w.Place();
                // A reused or fresh copy takes the current shown state. Otherwise a newly placed
                // copy would show while the others are hidden, or the reverse.
                w.SetVisible(shown);
            }
            // The lead must be one of the placed copies.
            if (!placed.ContainsValue(lead) && wanted.Count > 0) Lead(placed[wanted[0]]);
            // Drop skips the lead, so a lead with no monitor stays in windows.
            foreach (var w in spare) Drop(w);
        }
        if (!devices.SequenceEqual(Monitors, StringComparer.OrdinalIgnoreCase))
            MonitorsChanged?.Invoke();
    }

    /// <summary>A new copy, started in the look, track, icons and picture the others
    /// are showing.</summary>
    private IslandWindow Fresh()
    {
        var w = Make(true);
        w.SetLook(look.glass, look.tint);
        w.SetTrack(track);
        w.SetAppIcon(appIcon);
        w.SetNotificationIcon(notificationIcon);
        w.SetArtwork(artwork);
        return w;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Lets go of a copy; the lead is never let go.</summary>
    private void Drop(IslandWindow w)
    {
        if (w == lead) return;
        windows.Remove(w);
        Log.Info("island let go: " + (w.Device.Length > 0 ? w.Device : "unplaced"));
        w.Dispose();
    }

    private void Lead(IslandWindow w)
    {
        // windows.Contains guards against calling StepDown on a copy that is no longer in the
        // list.
        if (w != lead && windows.Contains(lead)) lead.StepDown();
        lead = w;
        w.StepUp();
    }

    /// <summary>The pointer reaching a copy: a follower takes the lead, unless notes
    /// are being edited.</summary>
    private void TakeLead(IslandWindow w)
    {
        // A lead switch while notes are being edited would move keyboard focus away from the copy
        // being typed in.
        if (w == lead || !w.Follower || state.NotesEditing) return;
        Lead(w);
    }

    /// <summary>Steps every follower copy at the spring the lead applied.</summary>
    private void Follow(Spring spring)
    {
        foreach (var w in windows)
            if (w.Follower) w.Apply(spring);
        // A spring step may end a hold, so a follow that was put off gets another chance after
        // each frame.
        UseMayHaveEnded();
    }

    /// <summary>Whether the open sheet is in use.</summary>
    public bool SheetUp
    {
        get => sheetUp;
        set
        {
            if (sheetUp == value) return;
            sheetUp = value;
            if (!value) UseMayHaveEnded();
        }
    }

    /// <summary>What keeps the island where it is: the island open, hovered, held on
    /// any copy, notes being edited, or the open sheet in use.</summary>
    private FollowUse Use => new(state.Open, state.Hovered,
        windows.Exists(w => w.Holding), state.NotesEditing, sheetUp);

    /// <summary>Arms or lets go of the pointer watch to the current state. Called
    /// where the watching condition can change: shown or hidden, or the lead
    /// placed.</summary>
    private void UpdateWatch()
    {
        // The watch exists only while following is allowed and the lead has a monitor. Any pending
        // dwell is cancelled here, so each state change begins again from the lead's monitor.
        var watch = FollowPointer.Watch(choice, monitorCount, shown) && lead.PlacedOn != null;
        if (watch && pointerWatch == null)
            pointerWatch = new PointerMonitorWatch(() => queue.TryEnqueue(
                () => Guard.Run("island: the pointer left the watched monitor", PointerMoved)));
        if (pointerWatch != null) pointerWatch.On = watch;
        dwell?.Stop();
        dwellOn = null;
        if (!watch) { followLater = false; return; }
        // While a follow waits for the use to end, the watch stays disarmed. This avoids dwells
        // that would only come back as Later.
        if (followLater) { pointerWatch!.Disarm(); return; }
        // lead.PlacedOn was checked to be non-null in watch, so the dereference holds.
        pointerWatch!.Arm(lead.PlacedOn!.Bounds);
    }

    /// <summary>Any copy placed or moved: only the lead's placement moves the
    /// pointer watch.</summary>
    private void WasPlaced(IslandWindow w)
    {
        if (w == lead) UpdateWatch();
    }

    /// <summary>A use may have ended: a wait to follow the pointer goes on once the
    /// island is no longer in use.</summary>
    private void UseMayHaveEnded()
    {
        if (followLater && !Use.InUse) PointerMoved();
    }

    /// <summary>The pointer crossed onto another monitor, or came back: back home the
    /// watch is armed again, elsewhere the dwell starts.</summary>
    private void PointerMoved()
    {
        followLater = false;
        // The local name shown hides the field: here it means the lead's placement, not
        // visibility.
        if (pointerWatch is not { On: true } || lead.PlacedOn is not { } shown) return;
        var (device, bounds) = Needle.Platform.Monitors.PlaceUnderCursor();
        // If the pointer is on no known monitor, it counts as being at home, so the island does
        // not move somewhere unknown.
        if (device.Length == 0 || Same(device, shown.Device))
        {
            dwell?.Stop();
            dwellOn = null;
            pointerWatch!.Arm(shown.Bounds);
            return;
        }
        StartDwell(device, bounds);
    }

    /// <summary>Arms the watch on the monitor the pointer is on and waits out the
    /// dwell; arriving somewhere else resumes the wait there (StartDwell again).</summary>
    private void StartDwell(string device, Native.RECT bounds)
    {
        if (dwell == null)
        {
            dwell = queue.CreateTimer();
            dwell.IsRepeating = false;
            dwell.Interval = FollowPointer.Dwell;
            dwell.Tick += (_, _) =>
            {
                dwell.Stop();
                Guard.Run("island: following the pointer", Dwelt);
            };
        }
        dwellOn = device;
        // The watch moves to the pointer's monitor. Leaving that monitor again calls PointerMoved
        // and restarts the dwell somewhere else.
        pointerWatch?.Arm(bounds);
        // Stop, then Start, resets the interval, so each new monitor gets a full dwell.
        dwell.Stop();
        dwell.Start();
    }

    /// <summary>The dwell is up: where the pointer is now decides, through
    /// FollowPointer.Decide.</summary>
    private void Dwelt()
    {
        var (device, bounds) = Needle.Platform.Monitors.PlaceUnderCursor();
        var step = FollowPointer.Decide(choice, monitorCount, shown, lead.Device,
            dwellOn, device, Use);
        // dwellOn is cleared before acting, and an Again sets it again through StartDwell.
        dwellOn = null;
        switch (step)
        {
            case FollowStep.Again: StartDwell(device, bounds); break;
            case FollowStep.Wait:
                followLater = true;
                pointerWatch?.Disarm();
                break;
            case FollowStep.Stay:
                // Stays where it is, watching its own monitor again.
                if (lead.PlacedOn is { } here) pointerWatch?.Arm(here.Bounds);
                break;
            default:
                Log.Info("island follows the pointer to " + device);
                var before = Monitors.ToList();
                // Only the lead moves. In "all" mode every monitor already has a copy, so
                // following matters only for a single-monitor choice.
                lead.Move(true);
                // Only a change in the monitors holding a copy is reported.
                if (!before.SequenceEqual(Monitors, StringComparer.OrdinalIgnoreCase))
                    MonitorsChanged?.Invoke();
                break;
        }
    }

    public void SetLook(bool glass, double tint)
    {
        look = (glass, tint);
        foreach (var w in windows) w.SetLook(glass, tint);
    }

    public void SetTrack(Track t)
    {
        track = t;
        foreach (var w in windows) w.SetTrack(t);
    }

    public void SetAppIcon(Artwork? icon)
    {
        appIcon = icon;
        foreach (var w in windows) w.SetAppIcon(icon);
    }

    /// <summary>The notification's icon, on every copy.</summary>
    public void SetNotificationIcon(Artwork? icon)
    {
        notificationIcon = icon;
        foreach (var w in windows) w.SetNotificationIcon(icon);
    }

    public void SetArtwork(Artwork? art)
    {
        artwork = art;
        foreach (var w in windows) w.SetArtwork(art);
    }

    /// <param name="duration">Handed to every copy along with the visibility.</param>
    public void SetVisible(bool show, TimeSpan? duration = null)
    {
        // Showing, where the choice lets the island follow the pointer, first moves
        // the lead to the pointer's monitor. Hiding stays where it is.
        if (show && !lead.Visible && FollowPointer.Watch(choice, monitorCount, true)
            && Needle.Platform.Monitors.PlaceUnderCursor().Item1 is { Length: > 0 } there
            && !Same(there, lead.Device))
        {
            Log.Info("island follows the pointer to " + there + " (as it shows)");
            var before = Monitors.ToList();
            lead.Move(false);
            if (!before.SequenceEqual(Monitors, StringComparer.OrdinalIgnoreCase))
                MonitorsChanged?.Invoke();
        }

        var change = show != shown;
        shown = show;
        foreach (var w in windows) w.SetVisible(show, duration);
        // The watch is rebuilt only on a real visibility change. Repeated SetVisible calls leave a
        // running dwell alone.
        if (change) UpdateWatch();
    }

    public void BringToFront()
    {
        foreach (var w in windows) w.BringToFront();
    }

    /// <summary>Steps the lead at the spring.</summary>
    public void Apply(Spring spring) => lead.Apply(spring);

    /// <summary>Updates the lead; open keeps it open.</summary>
    public void Update(bool open = false) => lead.Update(open);

    /// <summary>Redraws every copy.</summary>
    public void Redraw()
    {
        foreach (var w in windows) w.Redraw();
    }

    /// <summary>Redraws the overlay layer of every copy.</summary>
    public void RedrawLayer()
    {
        foreach (var w in windows) w.RedrawLayer();
    }

    public void UpdateSaleClock()
    {
        foreach (var w in windows) w.UpdateSaleClock();
    }

    public void Rescaled()
    {
        foreach (var w in windows) w.Rescaled();
    }

    /// <summary>Settings changed: every copy is refreshed.</summary>
    public void Refresh()
    {
        foreach (var w in windows) w.Refresh();
    }

    public void UpdateHud()
    {
        foreach (var w in windows) w.UpdateHud();
    }

    /// <summary>Whether music is in: the copies step to the shape it gives.</summary>
    public bool HasMusic
    {
        get => hasMusic;
        set
        {
            if (hasMusic == value) return;
            hasMusic = value;
            foreach (var w in windows) w.Update(false);
        }
    }

    /// <summary>Whether any copy is being dragged.</summary>
    public bool Dragging => windows.Exists(w => w.Dragging);

    /// <summary>Whether the lead is hidden by a full-screen app on its display.</summary>
    public bool HiddenByFullScreen => lead.HiddenByFullScreen;

    public void UpdateTimerTick()
    {
        foreach (var w in windows) w.UpdateTimerTick();
    }

    public void LeyChanged()
    {
        foreach (var w in windows) w.LeyChanged();
    }

    public void TasksGone(IReadOnlyCollection<string> ids)
    {
        foreach (var w in windows) w.TasksGone(ids);
    }

    public void MirrorOff(string why)
    {
        foreach (var w in windows) w.MirrorOff(why);
    }

    /// <summary>The sound outputs and volumes, handed to the lead.</summary>
    public void SetAudio(IReadOnlyList<OutputDevice> outputs, string? current, double volume,
        IReadOnlyList<AppAudio> apps)
    {
        // Only the lead gets audio, so a follower's audio view is not kept up to date.
        lead.SetAudio(outputs, current, volume, apps);
    }

    /// <summary>Holds the lead open.</summary>
    public void HoldOpen(TimeSpan seconds) => lead.HoldOpen(seconds);

    /// <summary>Tour: the lead opened.</summary>
    public void OpenForTour() => lead.OpenForTour();

    /// <summary>Tour: the lead closed again.</summary>
    public void CloseForTour() => lead.CloseForTour();
    public void HoldOpenOn(IslandPage page, TimeSpan seconds) => lead.HoldOpenOn(page, seconds);

    /// <summary>Where the open card's sheet hangs, on the lead.</summary>
    public int[] SheetAnchor() => lead.SheetAnchor();

    public void Dispose()
    {
        dwell?.Stop();
        pointerWatch?.Dispose();
        pointerWatch = null;
        // The lead is in windows, so it is disposed here too. After this the lead field points at
        // a disposed window.
        foreach (var w in windows) w.Dispose();
        windows.Clear();
    }
}
