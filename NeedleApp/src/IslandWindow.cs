using System.Runtime.InteropServices;
using Needle.Animation;
using Needle.Audio;
using Needle.Diagnostics;
using Needle.Hardware;
using Needle.Island;
using Needle.Media;
using Needle.Mirror;
using Needle.Platform;
using Needle.Platform.Camera;
using Needle.Platform.M9;
using Needle.Platform.Shell;
using Needle.Rendering;
using Needle.Rendering.M9;
using Windows.System;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;
using IslandMetrics = Needle.Island.Island;
using Rect = Needle.Island.Rect;
using Size = Needle.Island.Size;

namespace Needle.App;

/// <summary>
/// One copy of the island: a topmost window across the top of one monitor, composed with the
/// island's shape (<see cref="IslandVisual"/>) and what it shows (<see cref="IslandView"/>).
/// The pointer opens and closes it, its buttons are pressed here, and its cover can be lifted
/// off (<see cref="CoverDrag"/>). The window takes only the pointer over the island's body;
/// elsewhere clicks fall through to what is beneath.
/// </summary>
internal sealed class IslandWindow : NativeWindow
{
    public const string ClassName = "Needle.Island";

    const int WheelDelta = 120;

    /// <summary>A copy was brought to the front; the handle says which.</summary>
    public static event Action<nint>? Raised;

    readonly Graphics graphics;
    readonly Fonts fonts;
    readonly IslandState state;
    readonly DispatcherQueue queue;
    readonly Compositor c;
    readonly ContainerVisual root;
    readonly DesktopWindowTarget target;
    readonly CoverDrag drag;
    readonly DispatcherQueueTimer closeLater, fullScreenWatch, settle, tick;
    readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    readonly IslandPress press = new();
    readonly SecondClick second = new();
    readonly PageSwipe swipe = new();

    IslandVisual island;
    IslandView view;
    NotchGeometry geometry;
    double scale = 1;
    (double Scale, int Top) builtFor;   // the monitor the shape and the view were made for
    Size shown;                 // the size the shape is heading to
    string choice = "primary";
    IslandShapeChoice shape;
    bool hideInFullScreen = true, visible, tracking, tour, lifted;
    double holdUntil;
    Hit? pressed;
    (int X, int Y) pressedAt;
    uint pressTime;
    Func<double, double> positionAt = _ => 0;
    GlassLensSwitch? lens;
    (bool glass, double tint) look;
    Track track;
    Artwork? artwork, appIcon, notificationIcon;
    readonly FileDrop drop;
    readonly DispatcherQueueTimer circleTick;
    HardwareReader? hardware;
    MirrorCamera? camera;
    MirrorPicture? picture;
    CameraAway? away;
    readonly MirrorSwitch mirror = new();

    public Action? OnPlayPause, OnNext, OnPrevious, OnCaptionClicked, VisibilityChanged, DragEnded;
    public Action<double>? OnSeek, OnSetVolume;
    public Action<string>? OnPickOutput, Seen, OnCommand;
    public Action<string, double>? OnSetAppVolume;
    public Action<Native.POINT>? OnCoverDropped;
    /// <summary>The pointer came onto this copy.</summary>
    public Action<IslandWindow>? PointerCame;
    /// <summary>This copy, leading, stepped its shape at a spring.</summary>
    public Action<Spring>? Applied;
    /// <summary>This copy was put on a monitor or moved.</summary>
    public Action<IslandWindow>? Placed;

    public IslandWindow(Graphics graphics, Fonts fonts, IslandState state)
    {
        this.graphics = graphics;
        this.fonts = fonts;
        this.state = state;
        queue = DispatcherQueue.GetForCurrentThread();
        c = graphics.Compositor;
        Create(ClassName,
            Native.WS_EX_NOACTIVATE | Native.WS_EX_NOREDIRECTIONBITMAP | Native.WS_EX_TOOLWINDOW | Native.WS_EX_TOPMOST,
            Native.WS_POPUP, 0, 0, 1, 1, "Needle Island");
        root = c.CreateContainerVisual();
        root.Opacity = 0;   // hidden until SetVisible shows it, fading in
        target = CompositionHost.Attach(c, Handle, root);
        drag = new CoverDrag(graphics, queue)
        {
            OnLift = up => { state.CoverLifted = up; view.RebuildLayer(); },
        };
        closeLater = Timer(IslandMetrics.CloseDelay, false, () => Guard.Run("island: closing", CloseNow));
        fullScreenWatch = Timer(TimeSpan.FromSeconds(1), true, () => Guard.Run("island: the full-screen watch", WatchFullScreen));
        settle = Timer(TimeSpan.FromSeconds(1), false, () => Guard.Run("island: settled", Region));
        // The second's tick: the elapsed time and the progress line move on between the
        // player's own events.
        tick = Timer(TimeSpan.FromSeconds(1), true, () => Guard.Run("island: the second's tick", () =>
        {
            // Not while the line is held: the scrub shows where the pointer is.
            if (visible && track is { Playing: true } && pressed?.Name != "scrub") view.UpdateProgress();
        }));
        tick.Start();
        // Made before the first build, whose circle may already ask to be placed.
        circleTick = Timer(TimeSpan.FromSeconds(1), true, () => Guard.Run("island: the circle's second", CircleSecond));
        Build(Needle.Platform.Monitors.Primary());
        // Files carried over the island open it on the shelf's two zones; let go, they are kept or shared by the
        // zone under the pointer. Nothing is dropped onto a locked display, as the state's rule has it.
        drop = new FileDrop(Handle)
        {
            Entered = at => state.Lock == LockIndicator.None && !state.ScreenLocked && Carried(true, at),
            Moved = at => Carried(true, at),
            Left = () => Carried(false, default),
            Dropped = (files, at) => Guard.Run("island: files dropped", () => Dropped(files, at)),
        };
    }

    DispatcherQueueTimer Timer(TimeSpan every, bool repeat, Action tick)
    {
        var t = queue.CreateTimer();
        t.Interval = every;
        t.IsRepeating = repeat;
        t.Tick += (_, _) => tick();
        return t;
    }

    double Now() => clock.Elapsed.TotalSeconds;

    /// <summary>The glass lens switch the look follows.</summary>
    public GlassLensSwitch? Lens
    {
        get => lens;
        set { lens = value; SetLook(look.glass, look.tint); }
    }

    /// <summary>The monitor this copy stands on; empty until it is placed.</summary>
    public string Device => PlacedOn?.Device ?? "";

    public MonitorInfo? PlacedOn { get; private set; }

    public IslandBody BodyNow => island.Body;

    /// <summary>Whether this copy follows the lead's springs rather than its own pointer.</summary>
    public bool Follower { get; private set; }

    /// <summary>Whether the island is asked to show (a full-screen app may still hide it).</summary>
    public bool Visible => visible;

    public bool HiddenByFullScreen { get; private set; }

    /// <summary>Whether something keeps it open: a hold, the tour, or a press in progress.</summary>
    public bool Holding => tour || pressed is not null || Now() < holdUntil;

    public bool Dragging => drag.Following;

    public IslandShapeChoice Shape
    {
        get => shape;
        set
        {
            if (shape == value) return;
            shape = value;
            Build(PlacedOn ?? Needle.Platform.Monitors.Primary());
        }
    }

    public bool HideInFullScreen
    {
        get => hideInFullScreen;
        set { hideInFullScreen = value; WatchFullScreen(); }
    }

    public Func<double, double> PositionAt
    {
        get => positionAt;
        set { positionAt = value; view.PositionAt = value; }
    }

    /// <summary>primary, cursor, or a monitor's device name; read at the next Place.</summary>
    public string MonitorChoice
    {
        get => choice;
        set => choice = string.IsNullOrEmpty(value) ? "primary" : value;
    }

    public void Follow() => Follower = true;

    public void StepUp() => Follower = false;

    public void StepDown() => Follower = true;

    /// <summary>Puts the copy on the monitor its choice names.</summary>
    public void Place() => PlaceOn(Needle.Platform.Monitors.Pick(choice));

    /// <summary>Moves the copy to the monitor under the pointer; animated, its shape springs open
    /// there.</summary>
    public void Move(bool animated)
    {
        PlaceOn(Needle.Platform.Monitors.UnderCursor());
        if (animated) Reshape(IslandMetrics.Open);
    }

    void PlaceOn(MonitorInfo monitor)
    {
        if (builtFor != (monitor.Scale, monitor.TopTaskbar)) Build(monitor);
        PlacedOn = monitor;
        var room = IslandMetrics.WindowRoom;
        int w = (int)Math.Ceiling(room.Width * scale), h = (int)Math.Ceiling(room.Height * scale);
        int x = monitor.Bounds.Left + (monitor.Bounds.Width - w) / 2;
        Native.SetWindowPos(Handle, Native.HWND_TOPMOST, x, monitor.Bounds.Top, w, h, Native.SWP_NOACTIVATE);
        Region();
        Apply();
        Placed?.Invoke(this);
    }

    /// <summary>The shape and the view, made anew for a monitor's scale, its top bar and the
    /// shape chosen, starting from what the copy was showing.</summary>
    void Build(MonitorInfo monitor)
    {
        builtFor = (monitor.Scale, monitor.TopTaskbar);
        scale = monitor.Scale > 0 ? monitor.Scale : 1;
        var room = IslandMetrics.WindowRoom;
        geometry = NotchGeometry.For(room.Width, shape, Math.Max(0, monitor.TopTaskbar));
        if (island is not null) root.Children.Remove(island.Root);
        island = new IslandVisual(c, (float)room.Width, (float)room.Height, geometry, state.Mode, (float)scale);
        var painter = new Painter(graphics, fonts) { Scale = (float)scale };
        view = new IslandView(island, painter, geometry, state, Now)
        {
            PositionAt = positionAt,
            LeyPicture = LeyPictures.Of,
            OnPlayPause = () => OnPlayPause?.Invoke(),
            OnNext = () => OnNext?.Invoke(),
            OnPrevious = () => OnPrevious?.Invoke(),
            OnCaption = () => OnCaptionClicked?.Invoke(),
            OnToggleStyle = ToggleStyle,
            OnToggleDevices = ToggleDevices,
            OnSeek = seconds => OnSeek?.Invoke(seconds),
            OnM9 = Asked,
        };
        root.Scale = new System.Numerics.Vector3((float)scale, (float)scale, 1);
        root.Children.InsertAtTop(island.Root);
        SetLook(look.glass, look.tint);
        view.SetArtwork(artwork, false);
        view.SetAppIcon(appIcon);
        view.SetNotificationIcon(notificationIcon);
        view.SetTrack(track);
        shown = default;
        Reshape(IslandMetrics.Ease, false);
    }

    // ===== content =====

    public void SetLook(bool glass, double tint)
    {
        look = (glass, tint);
        island.SetLook(glass, tint);
        island.SetLens(glass && lens is { On: true } ? () => c.CreateBackdropBrush() : null);
        view.Glass = glass;
    }

    public void SetTrack(Track t)
    {
        track = t;
        view.SetTrack(t);
        Apply();
    }

    public void SetArtwork(Artwork? art)
    {
        artwork = art;
        view.SetArtwork(art);
    }

    public void SetAppIcon(Artwork? icon)
    {
        appIcon = icon;
        view.SetAppIcon(icon);
        Apply();
    }

    public void SetNotificationIcon(Artwork? icon)
    {
        notificationIcon = icon;
        view.SetNotificationIcon(icon);     // a null icon too: the view draws a bell for it
    }

    /// <summary>The outputs, the level and the apps for the picker; a changed list rebuilds it
    /// and may change the island's height.</summary>
    public void SetAudio(IReadOnlyList<OutputDevice> outputs, string? current, double volume, IReadOnlyList<AppAudio> apps)
    {
        var listChanged = !outputs.Select(o => o.Id).SequenceEqual(state.Outputs.Select(o => o.Id))
            || !apps.Select(a => a.Key).SequenceEqual(state.PickerApps.Select(a => a.Key))
            || current != state.CurrentOutput;
        state.Outputs = outputs;
        state.CurrentOutput = current;
        state.OutputVolume = volume;
        state.PickerApps = apps;
        view.AudioChanged(listChanged);
        if (listChanged && state.ShowDevices) Apply();
    }

    // ===== shape =====

    /// <summary>Steps the shape to the state at this spring (a follower, at the lead's).</summary>
    public void Apply(Spring spring) => Reshape(spring);

    /// <summary>Steps the shape to the state; open holds it open a moment so it is seen.</summary>
    public void Update(bool open)
    {
        if (open) HoldOpen(IslandMetrics.OpenCloseDelay);
        Reshape(open ? IslandMetrics.Open : IslandMetrics.Close);
    }

    void Apply() => Reshape(IslandMetrics.Ease);

    void Reshape(Spring spring, bool animated = true)
    {
        var mode = state.Mode;
        var size = IslandMetrics.Size(geometry.NotchSize, mode, state.PickerRows, state.BigTab, state.Bare,
            state.Scale, view.CaptionRow(), state.NotificationHasText);
        var targets = view.Targets(mode, size);
        double settles = 0;
        if (!animated || view.Still) island.Set(targets);
        else settles = island.Animate(targets, spring, Now());
        view.ModeChanged(mode, animated && !view.Still);
        // While the shape moves, the window takes the pointer over the larger of the two shapes;
        // once it settles, over the new one.
        var before = shown;
        shown = size;
        Region(new Size(Math.Max(before.Width, size.Width), Math.Max(before.Height, size.Height)));
        settle.Stop();
        settle.Interval = TimeSpan.FromSeconds(Math.Max(0.05, settles));
        settle.Start();
        if (!Follower) Applied?.Invoke(spring);
    }

    public void Redraw()
    {
        view.RedrawCover();
        view.RebuildLayer();
        Apply();
    }

    public void RedrawLayer() => view.RebuildLayer();

    public void UpdateSaleClock() => view.UpdateSaleClock();

    /// <summary>The island's size changed: the shape steps to it, the layer is drawn at it.</summary>
    public void Rescaled()
    {
        view.RebuildLayer();
        Apply();
    }

    /// <summary>What it shows changed outside it (a seek, the settings): drawn again.</summary>
    public void Refresh()
    {
        view.RebuildLayer();
        Apply();
    }

    /// <summary>A new step of the level: animated in place where the view can, else the layer
    /// is drawn again at it (the shape has already stepped).</summary>
    public void UpdateHud()
    {
        if (!view.UpdateHud()) view.RebuildLayer();
    }

    /// <summary>A timer second: the pages that show the timer are drawn again.</summary>
    public void UpdateTimerTick()
    {
        if (state.Mode is IslandMode.TimerOpen or IslandMode.Caption
            || state.Mode == IslandMode.Big && state.Widget == BigWidget.Timer)
            view.RebuildLayer();
    }

    /// <summary>The shelf changed: its pictures are asked for, and the shelf drawn again.</summary>
    public void LeyChanged()
    {
        LeyPictures.Want(state.LeyFiles, queue, () => view.RebuildLayer());
        view.RebuildLayer();
        Apply();
    }

    /// <summary>Tasks swept away: their rows leave, then the list is drawn again.</summary>
    public void TasksGone(IReadOnlyCollection<string> ids)
    {
        if (!view.TasksLeave(ids, view.RebuildLayer)) view.RebuildLayer();
    }

    /// <summary>The camera's picture is let go: the mirror shows off.</summary>
    public void MirrorOff(string why) => Do(mirror.Off(), why);

    /// <summary>What the mirror's switch asks for: the state takes its look, the camera is let go or started,
    /// and the face shows it. A switch with nothing to do leaves the look to the copy whose camera holds it.</summary>
    void Do(MirrorDo what, string why = "")
    {
        if (what == MirrorDo.None) return;
        state.Mirror = mirror.Look;
        state.MirrorTrouble = mirror.Trouble;
        if (what.HasFlag(MirrorDo.Stop))
        {
            Log.Info("island: the mirror is off (" + why + ")");
            camera?.Dispose();
            camera = null;
            away?.Dispose();
            away = null;
        }
        if (what.HasFlag(MirrorDo.Redraw)) view.MirrorChanged();
        if (what.HasFlag(MirrorDo.Stop)) view.MirrorShown(null);
        if (what.HasFlag(MirrorDo.Start)) _ = StartCamera(mirror.Run);
    }

    // ===== holding =====

    public void HoldOpen(TimeSpan seconds)
    {
        holdUntil = Math.Max(holdUntil, Now() + seconds.TotalSeconds);
        CloseAfter(seconds);
    }

    public void HoldOpenOn(IslandPage page, TimeSpan seconds)
    {
        state.Page = page;
        state.Open = true;
        HoldOpen(seconds);
        Reshape(IslandMetrics.Open);
    }

    public void OpenForTour()
    {
        tour = true;
        state.Open = true;
        Reshape(IslandMetrics.Open);
        Seen?.Invoke("open");
    }

    public void CloseForTour()
    {
        tour = false;
        CloseNow();
    }

    void CloseAfter(TimeSpan wait)
    {
        closeLater.Stop();
        closeLater.Interval = wait > TimeSpan.Zero ? wait : TimeSpan.FromMilliseconds(1);
        closeLater.Start();
    }

    /// <summary>The pointer has been away long enough: the island closes, unless it is held,
    /// in which case it looks again when the hold ends.</summary>
    void CloseNow()
    {
        if (Holding)
        {
            if (!tour && pressed is null) CloseAfter(TimeSpan.FromSeconds(holdUntil - Now()));
            return;
        }
        // While typing the island stays; a press elsewhere ends the typing and closes it.
        if (state.NotesEditing || !state.Hovered && !state.Open) return;
        state.Hovered = false;
        state.Open = false;
        state.ShowDevices = false;
        Reshape(IslandMetrics.Close);
        DragEnded?.Invoke();
    }

    // ===== visibility and placement =====

    public void SetVisible(bool show, TimeSpan? duration = null)
    {
        var change = visible != show;
        visible = show;
        if (change) Fade(duration ?? IslandMetrics.FadeDuration);
    }

    void Fade(TimeSpan duration)
    {
        bool showing = visible && !HiddenByFullScreen;
        if (showing)
        {
            Native.ShowWindow(Handle, Native.SW_SHOWNOACTIVATE);
            BringToFront();
            IslandVisual.Shown();
            // The circle shown again (its second stopped while hidden) takes up its second.
            if (CircleShown && !circleTick.IsRunning) circleTick.Start();
        }
        var fade = c.CreateScalarKeyFrameAnimation();
        fade.InsertKeyFrame(1, showing ? 1 : 0);
        fade.Duration = duration > TimeSpan.Zero ? duration : TimeSpan.FromMilliseconds(1);
        var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        root.StartAnimation("Opacity", fade);
        batch.End();
        batch.Completed += (_, _) => Guard.Run("island: shown or hidden", () =>
        {
            // A later change has its own fade; only the last one settles the window.
            if (showing != (visible && !HiddenByFullScreen)) return;
            if (!showing) Native.ShowWindow(Handle, Native.SW_HIDE);
            VisibilityChanged?.Invoke();
        });
        if (showing && hideInFullScreen) fullScreenWatch.Start();
        else fullScreenWatch.Stop();
    }

    void WatchFullScreen()
    {
        var hidden = hideInFullScreen && visible && PlacedOn is { } m
            && Needle.Platform.Monitors.FullScreenInFront(m.Handle, m.Device);
        if (hidden == HiddenByFullScreen) return;
        HiddenByFullScreen = hidden;
        Fade(IslandMetrics.FadeDuration);
        if (hidden) fullScreenWatch.Start();
    }

    public void BringToFront()
    {
        Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        Raised?.Invoke(Handle);
    }

    /// <summary>Where the open card's sheet hangs: the island's body on the screen, as left,
    /// top, right, bottom in physical pixels.</summary>
    public int[] SheetAnchor()
    {
        var body = Body(shown);
        var at = new Native.RECT();
        Native.GetWindowRect(Handle, ref at);
        return [at.Left + (int)Math.Floor(body.X * scale), at.Top + (int)Math.Floor(body.Y * scale),
            at.Left + (int)Math.Ceiling(body.Right * scale), at.Top + (int)Math.Ceiling(body.Bottom * scale)];
    }

    /// <summary>The body of a shape this size in the window, in dips.</summary>
    Rect Body(Size size) => new((IslandMetrics.WindowRoom.Width - size.Width) / 2, geometry.Top, size.Width, size.Height);

    void Region() => Region(shown);

    /// <summary>The window takes the pointer only over the island's body (the flares too).</summary>
    void Region(Size size)
    {
        if (Handle == 0) return;
        var body = Body(size).Inflate(IslandMetrics.Flare(state.Mode, geometry.HasNotch));
        Native.SetWindowRgn(Handle, Native.CreateRectRgn((int)Math.Floor(body.X * scale), 0,
            (int)Math.Ceiling(body.Right * scale), (int)Math.Ceiling(body.Bottom * scale)), true);
    }

    // ===== the pointer =====

    /// <summary>A point in the window's pixels, in the body's dips (what the view's hits use).</summary>
    (double X, double Y) InBody(nint lParam)
    {
        var body = Body(shown);
        return (Native.LoWord(lParam) / scale - body.X, Native.HiWord(lParam) / scale - body.Y);
    }

    protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case Native.WM_MOUSEACTIVATE:
                return Native.MA_NOACTIVATE;
            case Native.WM_MOUSEMOVE:
                Guard.Run("island: the pointer moved", () => Moved(lParam));
                return 0;
            case Native.WM_MOUSELEAVE:
                tracking = false;
                Guard.Run("island: the pointer left", Left);
                return 0;
            case Native.WM_LBUTTONDOWN:
                Guard.Run("island: a press", () => Down(lParam));
                return 0;
            case Native.WM_LBUTTONUP:
                Guard.Run("island: a release", () => Up(lParam, false));
                return 0;
            case Native.WM_CAPTURECHANGED:
                if (pressed is not null || drag.Following) Guard.Run("island: the capture was lost", () => Up(lParam, true));
                return 0;
            case Native.WM_MOUSEWHEEL or Native.WM_MOUSEHWHEEL:
                Guard.Run("island: the wheel", () => Wheel(wParam, lParam, msg == Native.WM_MOUSEHWHEEL));
                return 0;
            case Native.WM_CHAR:
                Guard.Run("island: a key", () => Typed((char)wParam));
                return 0;
            case Native.WM_ACTIVATE when Native.LoWord(wParam) == 0:
                Guard.Run("island: the keys went elsewhere", Deactivated);
                return null;
            case Native.WM_DPICHANGED:
                Guard.Run("island: the scale changed", Place);
                return 0;
        }
        return null;
    }

    void Moved(nint lParam)
    {
        if (!tracking)
        {
            var track = new Native.TRACKMOUSEEVENT
            {
                cbSize = Marshal.SizeOf<Native.TRACKMOUSEEVENT>(), dwFlags = Native.TME_LEAVE, hwndTrack = Handle,
            };
            tracking = Native.TrackMouseEvent(ref track);
        }
        closeLater.Stop();
        var (x, y) = InBody(lParam);
        if (!state.Hovered)
        {
            state.Hovered = true;
            PointerCame?.Invoke(this);
            Seen?.Invoke("hover");
            Reshape(IslandMetrics.Peek);
        }
        if (drag.Following || lifted)
        {
            var at = Screen(lParam);
            drag.PointerAt(at.X, at.Y);
            return;
        }
        if (pressed is { } hit)
        {
            Held(hit, x, y, lParam);
            return;
        }
        view.HoverAt(x, y);
        view.LeyPointer(x, y);
    }

    /// <summary>A press being held and moved: the cover lifts off once it has moved far enough;
    /// the scrub, the volume, an app's line and the alarm's volume follow the pointer.</summary>
    void Held(Hit hit, double x, double y, nint lParam)
    {
        switch (hit.Name)
        {
            case "cover" or "bigcover" when !drag.Following
                && CoverLift.IsDrag(Native.LoWord(lParam) - pressedAt.X, Native.HiWord(lParam) - pressedAt.Y):
                var start = Screen(lParam);
                var origin = Body(shown);
                var cover = new Rect(Screen(0).X + (origin.X + hit.Area.X) * scale, Screen(0).Y + (origin.Y + hit.Area.Y) * scale,
                    hit.Area.Width * scale, hit.Area.Height * scale);
                lifted = true;
                drag.Lift(artwork, cover, scale, start.X, start.Y);
                break;
            case "scrub":
                view.UpdateProgress(Math.Clamp((x - hit.Area.X) / Math.Max(1, hit.Area.Width), 0, 1));
                break;
            case "volume" or IslandView.VolumeRow:
                var level = view.VolumeAt(x);
                view.DragVolume(true, level);
                OnSetVolume?.Invoke(level);
                break;
            case "alarm.volume":
                state.AlarmVolume = view.AlarmVolumeAt(x);
                view.DragAlarm(true, state.AlarmVolume);
                break;
            default:
                if (view.RowAt(x, y) is { app: true, level: { } appLevel } row)
                {
                    view.DragApp(row.id, appLevel);
                    OnSetAppVolume?.Invoke(row.id, appLevel);
                }
                break;
        }
    }

    void Left()
    {
        view.HoverAt(null, 0);
        view.LeyPointer(null, 0);
        if (pressed is null && !drag.Following) CloseAfter(IslandMetrics.CloseAfter(state.Open));
    }

    void Down(nint lParam)
    {
        var (x, y) = InBody(lParam);
        // The second click of a double click on a button that swapped what shows would land on
        // what replaced it: it is let go.
        if (second.Ignore((uint)Environment.TickCount, x, y) is not null) return;
        press.Pressed();
        pressTime = (uint)Environment.TickCount;
        pressedAt = (Native.LoWord(lParam), Native.HiWord(lParam));
        pressed = view.HitTest(x, y) ?? new Hit("body", Body(shown));
        if (pressed.Pressed is { } box) view.SetPressed(box, true);
        Native.SetCapture(Handle);
    }

    void Up(nint lParam, bool lost)
    {
        var hit = pressed;
        pressed = null;
        if (!lost) Native.ReleaseCapture();
        else press.Lost();
        var clicked = press.Released();
        if (hit?.Pressed is { } box) view.SetPressed(box, false);
        if (lifted)
        {
            lifted = false;
            var at = Screen(lParam);
            var origin = Body(shown);
            var onScreen = new Rect(Screen(0).X + origin.X * scale, Screen(0).Y + origin.Y * scale,
                origin.Width * scale, origin.Height * scale);
            var work = Needle.Platform.Monitors.All()
                .Select(m => new Rect(m.Work.Left, m.Work.Top, m.Work.Width, m.Work.Height));
            if (!lost && drag.Drop(at.X, at.Y, onScreen, work))
            {
                OnCoverDropped?.Invoke(new Native.POINT { X = at.X, Y = at.Y });
                Seen?.Invoke("drop");
            }
            DragEnded?.Invoke();
            return;
        }
        if (hit is null || !clicked) return;
        var (x, y) = InBody(lParam);
        switch (hit.Name)
        {
            case "scrub":
                var fraction = Math.Clamp((x - hit.Area.X) / Math.Max(1, hit.Area.Width), 0, 1);
                OnSeek?.Invoke(fraction * (track?.Duration ?? 0));
                view.UpdateProgress(null);
                return;
            case "volume" or IslandView.VolumeRow:
                view.DragVolume(false, view.VolumeAt(x));
                return;
            case "list":
                // A release on an output's row picks it; an app's row is for its slider.
                if (view.RowAt(x, y) is { app: false } output) OnPickOutput?.Invoke(output.id);
                return;
            case "alarm.volume":
                view.DragAlarm(false, state.AlarmVolume);
                Asked("alarm.volume");
                return;
            case "body":
                // A click on the island where no button is opens it, or closes it again.
                state.Open = !state.Open;
                if (state.Open) Seen?.Invoke("open");
                Reshape(state.Open ? IslandMetrics.Open : IslandMetrics.Close);
                return;
        }
        // The tap runs only when the release is still on the button it started on.
        if (!hit.Area.Contains(x, y)) return;
        if (SecondClick.Swaps(hit.Name)) second.Swapped(hit.Name, pressTime, hit.Area, Needle.Platform.Lock.LockNative.GetDoubleClickTime());
        hit.Tap?.Invoke();
        DragEnded?.Invoke();
    }

    /// <summary>The wheel: the shelf and the picker's list scroll; elsewhere it, or a swipe
    /// across, turns the page once it adds up to a clear step.</summary>
    void Wheel(nint wParam, nint lParam, bool across)
    {
        int delta = Native.HiWord(wParam);
        var at = new Native.POINT { X = Native.LoWord(lParam), Y = Native.HiWord(lParam) };
        var window = new Native.RECT();
        Native.GetWindowRect(Handle, ref window);
        var body = Body(shown);
        double x = (at.X - window.Left) / scale - body.X, y = (at.Y - window.Top) / scale - body.Y;
        if (!across)
        {
            double notches = delta / (double)WheelDelta;
            if (view.ScrollLey(x, y, notches)) return;
            // Over a timer wheel, a notch turns that unit of the duration; the "timer." command
            // saves it.
            if (view.TimerUnitAt(x, y) is { } unit)
            {
                state.Timer?.Turn(unit.Seconds, unit.Modulo, Math.Sign(delta));
                OnCommand?.Invoke("timer.turn");
                return;
            }
            if (state.ShowDevices) { view.ScrollList(notches); return; }
        }
        var step = swipe.Add(across ? delta : -delta, DateTimeOffset.Now);
        if (step == 0 || !state.Paged || state.PageAfter(step) is not { } page) return;
        state.PageOnward = step > 0;
        state.PageSlide = true;
        state.Page = page;
        Reshape(IslandMetrics.Ease);
    }

    /// <summary>A point in the window's pixels on the screen.</summary>
    (int X, int Y) Screen(nint lParam)
    {
        var window = new Native.RECT();
        Native.GetWindowRect(Handle, ref window);
        return (window.Left + Native.LoWord(lParam), window.Top + Native.HiWord(lParam));
    }

    // ===== the view's own asks =====

    void ToggleDevices()
    {
        state.ShowDevices = !state.ShowDevices;
        view.DevicesChanged(true);
        Apply();
    }

    void ToggleStyle()
    {
        state.BigStyle = !state.BigStyle;
        Apply();
        OnCommand?.Invoke("style");
    }

    /// <summary>What the view asks: the pages it answers itself (the alarm's, the notes', the
    /// big tabs), the rest passed on as island commands.</summary>
    void Asked(string what)
    {
        switch (what)
        {
            case "timer.gear":
                state.AlarmOpen = true;
                view.RebuildLayer();
                return;
            case "alarm.done":
                state.AlarmOpen = false;
                view.RebuildLayer();
                return;
            case "notes.edit" or "task.new":
                StartTyping();
                return;
            case "big.need" or "big.ley":
                state.BigTab = what == "big.need" ? BigTab.Need : BigTab.Ley;
                if (state.BigTab == BigTab.Ley) LeyPictures.Want(state.LeyFiles, queue, () => view.RebuildLayer());
                Apply();
                OnCommand?.Invoke("opened");
                return;
            case "circle.tap":
                view.TurnCircle();
                Mirror(true);
                OnCommand?.Invoke("circle");
                return;
            case "circle.placed":
                // The circle is on the layer: its second starts (the machine read, the camera kept to its face),
                // and the mirror's camera comes if its face shows.
                // Placed again by every redraw: a running second is left to run.
                if (!circleTick.IsRunning) circleTick.Start();
                Mirror(true);
                return;
        }
        if (what.StartsWith("alarm.family.", StringComparison.Ordinal))
        {
            state.AlarmSound = AlarmSounds.Switch(state.AlarmSound, what["alarm.family.".Length..], state.AlarmSoundsHere)
                ?? state.AlarmSound;
            what = "alarm.sound";
        }
        else if (what.StartsWith("alarm.sound.", StringComparison.Ordinal))
        {
            state.AlarmSound = what["alarm.sound.".Length..];
            what = "alarm.sound";
        }
        if (what == "alarm.sound") view.RebuildLayer();
        OnCommand?.Invoke(what);
    }

    // ===== typing =====

    /// <summary>The tasks' draft takes the keys while the big island shows the tasks; else the notes.</summary>
    bool TasksTyping => state.Mode == IslandMode.Big && state.Widget == BigWidget.Tasks;

    /// <summary>The island takes the keys: the click that asked for them lets it come to the front.</summary>
    void StartTyping()
    {
        state.NotesEditing = true;
        view.RebuildLayer();
        Native.SetForegroundWindow(Handle);
    }

    void Typed(char key)
    {
        if (!state.NotesEditing) return;
        var tasks = TasksTyping;
        var text = tasks ? view.TaskDraft : state.Notes;
        switch (key)
        {
            case '\u001b':
                EndTyping();
                return;
            case '\b':
                if (text.Length > 0) text = text[..^1];
                break;
            case '\r' when tasks:
                // Enter files the draft as a new task.
                if (text.Trim().Length > 0) OnCommand?.Invoke("task.add:" + text.Trim());
                text = "";
                break;
            case '\r':
                text += "\n";
                break;
            default:
                if (char.IsControl(key)) return;
                text += key;
                break;
        }
        if (tasks) view.TaskDraft = text;
        else state.Notes = text;
        view.RebuildLayer();
    }

    /// <summary>Typing ends: the notes are kept, the draft let go.</summary>
    void EndTyping()
    {
        if (!state.NotesEditing) return;
        state.NotesEditing = false;
        if (!TasksTyping) OnCommand?.Invoke("notes");
        view.TaskDraft = "";
        view.RebuildLayer();
        DragEnded?.Invoke();
    }

    /// <summary>The keys went elsewhere, which a press outside the island does: it ends the
    /// typing and closes the island, or only closes it, as the rule says.</summary>
    void Deactivated()
    {
        switch (OutsideClick.Judge(state.Open, false, Dragging, state.NotesEditing, Holding))
        {
            case OutsidePress.EndTypingAndClose:
                EndTyping();
                CloseNow();
                break;
            case OutsidePress.Close:
                CloseNow();
                break;
        }
    }

    // ===== the circle and the shelf =====

    /// <summary>Whether the big island's circle can be seen: on the Need tab of a shown copy.</summary>
    bool CircleShown => visible && !HiddenByFullScreen && state.Mode == IslandMode.Big && state.BigTab == BigTab.Need;

    /// <summary>Each second while the circle shows: the lead reads the machine (the copies share the state),
    /// the rings follow, and a camera whose face has gone is let go.</summary>
    void CircleSecond()
    {
        Mirror(false);
        if (!CircleShown)
        {
            circleTick.Stop();
            return;
        }
        if (!Follower && hardware is not null) state.Hardware = hardware.Read();
        // The lead's reader, made at its first second (a copy may take the lead later); its first period is
        // primed when it is made, so its first read waits the next second.
        if (!Follower) hardware ??= new HardwareReader();
        view.CircleSample();
    }

    /// <summary>The camera follows the circle's face: off once the mirror can't be seen; on when it shows
    /// and <paramref name="start"/> (the circle placed or turned), unless its no-access sign is still up, which
    /// the second's tick ends after <see cref="MirrorSwitch.NoAccessSeconds"/>. Only the lead opens it: one camera
    /// can't be opened twice.</summary>
    void Mirror(bool start)
    {
        var wanted = !Follower && CircleShown && state.Face == CircleFace.Mirror;
        if (!wanted)
        {
            // Only a copy whose switch started the camera or shows its no-access has something to end.
            MirrorOff("the mirror can't be seen");
            return;
        }
        Do(mirror.Tick(Now()));
        if (start && camera is null && state.Mirror == MirrorLook.Off) Do(mirror.Click());
    }

    async Task StartCamera(int run)
    {
        var opening = camera = new MirrorCamera();
        // Sleep, a lock or a switched session let the camera go, as Needle Lock does.
        away ??= new CameraAway { Away = why => Guard.Run("island: the machine went away", () => MirrorOff(why)) };
        picture ??= new MirrorPicture(graphics);
        opening.Arrived = () => queue.TryEnqueue(() => Guard.Run("island: a camera frame", () => Frame(opening, run)));
        opening.Failed = (trouble, why) => queue.TryEnqueue(() => Guard.Run("island: the camera failed", () => CameraFailed(run, trouble, why)));
        var failed = await opening.StartAsync(view.MirrorPixels);
        // Let go while it opened: it is closed again now that it has.
        if (camera != opening)
        {
            opening.Dispose();
            return;
        }
        if (failed is not null) CameraFailed(run, failed.Trouble, failed.Why);
    }

    /// <summary>A frame to draw: the picture takes the circle's size and the frame, and the mirror is on.</summary>
    void Frame(MirrorCamera from, int run)
    {
        if (camera != from || picture is not { } p) return;
        var size = view.MirrorSize;
        from.Take((pixels, width, height, stride) =>
        {
            // The mirror face not on screen (turning, rebuilding): the frame waits for the next.
            if (size is not var (dips, scale)) return;
            p.Resize(dips, scale);
            p.Frame(pixels, width, height, stride);
        });
        if (size is null) return;
        Do(mirror.Started(run));
        view.MirrorShown(p);
    }

    /// <summary>The camera couldn't open or stopped: a lost one is just off; otherwise the face says there's
    /// no access, and why.</summary>
    void CameraFailed(int run, MirrorTrouble trouble, string why) => Do(mirror.Failed(run, trouble, Now()), "the camera " + trouble + ": " + why);

    /// <summary>Files carried over the island, or away: the big island shows the shelf's zones, the one under
    /// the pointer lit.</summary>
    bool Carried(bool over, (int X, int Y) at)
    {
        LeyZone? zone = over ? ZoneAt(at) : null;
        if (state.FileDrag == over && state.DropTarget == zone) return true;
        var opening = state.FileDrag != over;
        state.FileDrag = over;
        state.DropTarget = zone;
        if (over) state.BigTab = BigTab.Ley;
        view.RebuildLayer();
        if (opening) Reshape(over ? IslandMetrics.Open : IslandMetrics.Close);
        return true;
    }

    /// <summary>The zone under a point on the screen: Keep on the body's left half, Share on its right, as
    /// the two are drawn.</summary>
    LeyZone ZoneAt((int X, int Y) at)
    {
        var window = new Native.RECT();
        Native.GetWindowRect(Handle, ref window);
        var body = Body(shown);
        return (at.X - window.Left) / scale - body.X < body.Width / 2 ? LeyZone.Keep : LeyZone.Share;
    }

    void Dropped(IReadOnlyList<string> files, (int X, int Y) at)
    {
        var zone = ZoneAt(at);
        Carried(false, default);
        // Kept, the shelf's Changed draws them on every copy.
        if (zone == LeyZone.Keep) state.Shelf?.Add(files);
        else ShareSheet.Show(Handle, files);
    }

    public override void Dispose()
    {
        closeLater.Stop();
        circleTick.Stop();
        drop.Dispose();
        camera?.Dispose();
        away?.Dispose();
        picture?.Dispose();
        hardware?.Dispose();
        fullScreenWatch.Stop();
        settle.Stop();
        tick.Stop();
        drag.Dispose();
        try
        {
            target.Dispose();
        }
        catch (Exception)
        {
            // The target may already be gone with the device; the window still goes below.
        }
        base.Dispose();
    }
}
