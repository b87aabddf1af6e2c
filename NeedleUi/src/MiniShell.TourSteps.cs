/*
 * Runs the mini shell's guided tour, which walks the user through a list of steps. TourIfDue and
 * StartTour build the step list and reset the shared tour state: tour, tourStep, tourDone and
 * checkedStep. ShowTourStep switches to a step's page if needed, scrolls its spot into view and
 * calls DrawTour to dim everything around that spot and place a bubble. TourSaw marks the current
 * step done when its awaited action arrives, and NextTourStep then advances the tour or calls
 * FinishTour. The Pose methods report element bounds in this control's coordinates.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Needle.Settings;
using Needle.Ui.Mini;
using Windows.Foundation;

namespace Needle.Ui;

public sealed partial class MiniShell : UserControl
{
    /// <summary>
    /// Transforms the scroller's own 0,0,width,height box into this control's space, the same way
    /// BoundsIn does for other elements.
    /// </summary>
    internal Rect PoseCards() => scroller.TransformToVisual(this).TransformBounds(new Rect(0, 0, scroller.ActualWidth, scroller.ActualHeight));
    internal double PoseRowHeight => rowHeight;
    internal Rect PoseTitle() => BoundsIn(pageTitle);
    internal Rect PoseSideName()
    {
        // An absent sideName yields the empty default Rect rather than throwing.
        if (sideName is null) return default;
        return BoundsIn(sideName);
    }

    private Rect BoundsIn(FrameworkElement e) => e.TransformToVisual(this).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight));

    /// <summary>
    /// Every tour string is looked up under the "Tour." prefix, so T("Hi") reads "Tour.Hi".
    /// </summary>
    private static string T(string key) => Needle.Localization.Strings.Get($"Tour.{key}");

    /// <summary>
    /// The string that follows the text is the action TourSaw waits for, and is then followed by
    /// the text shown once it is done. On names the page the step must be shown on.
    /// </summary>
    private List<TourStep> TourSteps(bool music)
    {
        var steps = new List<TourStep>
        {
            new(null, T("Hi"), BuddyMood.Typing),
            new("nowPlaying", T(music ? "Song" : "SongIdle"), BuddyMood.Resting),
            new("tiles", T("Tiles"), BuddyMood.Resting, "tile", T("TilesDone")),
            new("island", T("Island"), BuddyMood.Resting, "openIsland", T("IslandDone")),
            new("look", T("Look"), BuddyMood.Resting, "look", T("LookDone"), MiniShell.Page.Island),
            new("islandPages", T("IslandPages"), BuddyMood.Resting, On: MiniShell.Page.Island),
            new("desktop", T(TaskbarOffered ? "Desktop" : "DesktopNoTaskbar"), BuddyMood.Resting, "openDesktop", T("DesktopDone")),
        };
        // The live style step is offered when live rendering is not reported unsupported or is
        // already the chosen style. It is skipped once the trial is over, and a null licence
        // passes this check.
        if (App.State.LiveTrouble != "unsupported" || s.DesktopStyle == "live")
        {
            if (App.State.Licence?.Status != "trialOver")
            {
                steps.Add(new("liveStyle", App.State.Licence?.Status is "trial" ? T("LiveTrial") : T("Live"), BuddyMood.Resting, "live", T("LiveDone"), MiniShell.Page.Desktop));
            }
        }
        steps.AddRange(new TourStep[]
        {
            new("sound", T("Sound"), BuddyMood.Resting, "openSound", Bool("mixerTrayIconHidden") ? T("SoundDonePlain") : T("SoundDone")),
            new("links", SaverBlocked is null ? T("Links") : T("LinksNoSaver"), BuddyMood.Resting),
            new("pages", T("Keys"), BuddyMood.Resting, "keys", T("KeysDone")),
            new("keySounds", T("KeySounds"), BuddyMood.Resting, "keySounds", T("KeySoundsDone"), MiniShell.Page.Keys),
            new("buddy", T("Buddy"), BuddyMood.Record, "buddy", T("BuddyDone"), MiniShell.Page.Keys),
            new("search", T("End"), BuddyMood.Celebrating),
        });
        return steps;
    }

    /// <summary>
    /// Only a JSON true counts as seen; missing settings, a missing key or any other value kind
    /// leave the tour due.
    /// </summary>
    private static bool TourSeen =>
        App.State.Settings?.Other?.TryGetValue("miniTourSeen", out var flag) is true && flag.ValueKind == System.Text.Json.JsonValueKind.True;

    /// <summary>Open the tour if it hasn't been taken yet, starting from the home page</summary>
    private void TourIfDue()
    {
        // tourClosedPending keeps a finished tour from restarting before the seen flag comes back
        // in the settings.
        if (tour is not null || TourSeen || tourClosedPending || App.State.Settings is null) { return; }
        if (page != MiniShell.Page.Home) { ShowPage(MiniShell.Page.Home, animate: false); }
        var music = track is not null;
        // The music choice is taken now, but every guard is checked again after the 0.6 second
        // delay, since the shell may have been hidden or a tour started in the meantime.
        After(0.6, () =>
        {
            if (tour is null && !TourSeen && !tourClosedPending && ((App)Microsoft.UI.Xaml.Application.Current).MiniShown) { StartTour(music); }
        });
    }

    /// <summary>Start a fresh tour, the steps built from the strings as they are in this locale</summary>
    private void StartTour(bool music)
    {
        ClearSearch();
        tour = TourSteps(music);
        tourStep = 0;
        tourDone = false;
        typedFor = null;
        // -1 matches no index, so step 0 is treated as newly shown.
        checkedStep = -1;
        michaelHopped = false;
        ShowTourStep();
    }

    /// <summary>The guided tour: the action a step waits for happened. The highlight holds, and
    /// shortly after the tour carries on past it</summary>
    private void TourSaw(string action)
    {
        // Actions that belong to another step, and repeats after the step is done, are ignored.
        if (tour is null || tourDone || tour[tourStep].Action != action) { return; }
        var at = tourStep;
        tourDone = true;
        ShowTourStep();
        // The delayed advance only fires if the tour is still on the same step and still done;
        // otherwise the stale callback does nothing.
        After(1.8, () => { if (tour is not null && tourStep == at && tourDone) { NextTourStep(); } });
    }

    private void NextTourStep()
    {
        if (tour is null) { return; }
        tourDone = false;
        // Past the last step, FinishTour runs before the app is told the tour ended, passing
        // whether a track is playing.
        if (tourStep + 1 < tour.Count) { tourStep++; ShowTourStep(); }
        else { FinishTour(); ((App)Microsoft.UI.Xaml.Application.Current).TourEnded(track is not null); }
    }

    /// <summary>Close the tour and remember it on the tray's side</summary>
    private void FinishTour()
    {
        tour = null;
        // Stays set so TourIfDue will not reopen the tour while the flag command below is still in
        // flight.
        tourClosedPending = true;
        typedFor = null;
        typing?.Stop();
        bob?.Stop();
        tourLayer.Children.Clear();
        tourLayer.Visibility = Visibility.Collapsed;
        ((App)Microsoft.UI.Xaml.Application.Current).Send(new Needle.Ipc.UiMessage { Type = "command", Name = "flag", Text = "miniTourSeen", Arg = 1 });
    }

    private void ShowTourStep()
    {
        if (tour is null) { return; }
        var step = tour[tourStep];
        // Switches page and returns without drawing; checkedStep is left unchanged, so a later
        // call still treats this step as new.
        if (checkedStep != tourStep && step.On is { } went && page != went) { ShowPage(went, animate: true); return; }
        // Whether this is a new step's own page or a later render of the same one
        var revisit = checkedStep == tourStep;
        checkedStep = tourStep;
        // A step whose action is already done counts as done the first time it is shown
        if (!revisit && !tourDone && step.Action switch
        {
            "openIsland" => page == MiniShell.Page.Island,
            "openDesktop" => page == MiniShell.Page.Desktop,
            "live" => s.DesktopStyle == "live" && s.DesktopTurntable,
            "openSound" => page == MiniShell.Page.Sound,
            "keys" => page == MiniShell.Page.Keys,
            "keySounds" => s.KeySounds,
            "buddy" => s.SpeedShown,
            _ => false,
        }) { tourDone = true; }

        // A null XamlRoot means the spot is not in the live tree. Otherwise the draw waits 0.35
        // seconds so the bring-into-view animation can settle before the bounds are measured.
        if (step.Spot is not null && spots.TryGetValue(step.Spot, out var part) && part.XamlRoot is not null)
        {
            part.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0.5, AnimationDesired = true });
            After(0.35, () => DrawTour(step, part));
        }
        else { DrawTour(step, null); }
    }

    private void TourResized()
    {
        if (tour is null || tourLayer.Visibility != Visibility.Visible) { return; }
        var step = tour[tourStep];
        DrawTour(step, step.Spot is not null && spots.TryGetValue(step.Spot, out var part) && part.XamlRoot is not null ? part : null);
        // The timer is created once and restarted on every resize, so a burst of resizes redraws
        // each time and then runs one full ShowTourStep 0.3 seconds after the last one.
        if (tourSettle is null)
        {
            tourSettle = DispatcherQueue.GetForCurrentThread().CreateTimer();
            tourSettle.Interval = TimeSpan.FromSeconds(0.3);
            tourSettle.IsRepeating = false;
            tourSettle.Tick += (t, _) => { t.Stop(); ShowTourStep(); };
        }
        tourSettle.Stop();
        tourSettle.Start();
    }

    /// <summary>One step's spotlight and bubble: the page around the named detail is dimmed, the
    /// detail sits in a frame, and the bubble sits above or below it</summary>
    private void DrawTour(MiniShell.TourStep step, FrameworkElement? part)
    {
        if (tour is null) { return; }
        var w = root.ActualWidth; var h = root.ActualHeight;
        tourLayer.Children.Clear();
        tourLayer.Visibility = Visibility.Visible;
        Rect? spot = null;
        if (part is not null)
        {
            var bounds = part.TransformToVisual(root).TransformBounds(new Rect(0, 0, part.ActualWidth, part.ActualHeight));
            // Pads the spot 6 px on each side; an element at (20,50) sized 100x40 becomes (14,44)
            // sized 112x52.
            spot = new Rect(bounds.X - 6, bounds.Y - 6, bounds.Width + 12, bounds.Height + 12);
        }

        // EvenOdd makes the rounded spot a hole in the full-size dim rectangle.
        var dim = new GeometryGroup { FillRule = FillRule.EvenOdd };
        dim.Children.Add(new RectangleGeometry { Rect = new Rect(0, 0, w, h) });
        if (spot is { } sp) { dim.Children.Add(RoundedRect(sp, 18)); }
        // The dim passes input through; the transparent bands below are what block clicks outside
        // the spot.
        tourLayer.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = dim, Fill = Look.Brush(Look.Black(0.55)), IsHitTestVisible = false });

        var clear = Look.Brush(Colors.Transparent);
        void Band(double bx, double cy, double bw, double bh)
        {
            if (bw <= 0 || bh <= 0) { return; }
            tourLayer.Children.Add(new Rectangle { Width = bw, Height = bh, Fill = clear, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(bx, cy, 0, 0) });
        }
        // Four bands, clamped to the root, surround the spot so it stays clickable. With w=400,
        // h=600 and a spot at (14,44,112,52), they are top 0–44, bottom 96–600, left 0–14 and
        // right 126–400. With no spot, one band covers everything.
        if (spot is { } s1) { var (sx, sy, sw, sh) = (Math.Max(0, s1.X), Math.Max(0, s1.Y), Math.Min(w, s1.X + s1.Width), Math.Min(h, s1.Y + s1.Height)); Band(0, 0, w, sy); Band(0, sh, w, h - sh); Band(0, sy, sx, sh - sy); Band(sw, sy, w - sw, sh - sy); }
        else { Band(0, 0, w, h); }

        var ring = new Canvas();
        if (spot is { } s2)
        {
            // A done step gets a brighter and thicker frame.
            var frame = new Border { Width = s2.Width, Height = s2.Height, CornerRadius = new CornerRadius(18), BorderBrush = Look.Brush(Look.White(tourDone ? 0.95 : 0.7)), BorderThickness = new Thickness(tourDone ? 2.5 : 1.5), IsHitTestVisible = false };
            Canvas.SetLeft(frame, s2.X); Canvas.SetTop(frame, s2.Y);
            ring.Children.Add(frame);
        }

        // The bubble goes below a spot whose centre is in the upper half, and also below when
        // there is no spot.
        var below = spot is not { } s3 || s3.Y + s3.Height / 2 < h / 2;
        const double wide = 390;
        // Caps the width at 390 and leaves 14 px on each side; at w=360 the width is 332.
        var width = Math.Max(0, Math.Min(w - 28, wide));
        // Aligns with the spot's left edge minus 4 but keeps at least 14 px from either side; with
        // no spot it is centred.
        var left = spot is { } s4 ? Math.Min(Math.Max(s4.X - 4, 14), w - width - 14) : (w - width) / 2;
        var bubble = MichaelSays(step, spot.HasValue && below, width);
        // The bubble is measured first because placing it above the spot needs its height.
        bubble.Measure(new Size(width, h));
        var bh = bubble.DesiredSize.Height;
        var beneath = spot is { } s5 ? (below ? s5.Y + s5.Height + 10 : s5.Y - 10 - bh) : (h - bh) / 2;
        // The inner Math.Max keeps the upper bound at least 8, because Math.Clamp throws when min
        // exceeds max, as it would for a bubble taller than h-16.
        Canvas.SetLeft(bubble, left); Canvas.SetTop(bubble, Math.Clamp(beneath, 8, Math.Max(8, h - bh - 8)));

        ring.Children.Add(bubble);
        tourLayer.Children.Add(ring);
    }
}
