using System;
using System.Collections.Generic;
using System.Linq;
using Needle.Audio;
using Needle.Headphones;
using Needle.Hardware;
using Needle.Licensing;
using Needle.Mirror;
using Needle.Settings;
using Needle.Weather;

namespace Needle.Island;

/// <summary>
/// What the island is showing, and how far open it is.
///
/// Kept apart so it tests without a screen or an audio device: feed it what a
/// player and the cursor are saying, read a mode back. The view does nothing but
/// draw that mode, and the app supplies the facts. One switch deciding what shows
/// keeps the two from drifting apart, which is where one-off cases tend to appear.
/// </summary>
public sealed class IslandState
{
    private bool open;

    /// <summary>The pointer is over the island.</summary>
    public bool Hovered { get; set; }

    /// <summary>
    /// The island is opened out, which is what happens when it's clicked.
    /// Closing it puts away an alarm that was open.
    /// </summary>
    public bool Open
    {
        get { return open; }
        set
        {
            // Closing also clears AlarmOpen, so reopening never lands back on an alarm that was
            // left open; opening leaves it as it was.
            open = value;
            if (!value)
            {
                AlarmOpen = false;
            }
        }
    }

    /// <summary>A finishing timer answering while the island is at rest.</summary>
    public TimeSpan? TimerNotice { get; set; }

    /// <summary>The trial notice while one is up.</summary>
    public TrialNoticeKind TrialNotice { get; set; }

    /// <summary>How long the trial notice has before it's no longer in offer.</summary>
    public TimeSpan? TrialNoticeLeft { get; set; }

    /// <summary>How long the sale stands.</summary>
    public TimeSpan? SaleLeft { get; set; }

    /// <summary>
    /// Something to say. Supplied by the app, since what counts as news is the
    /// app's business; this holds it.
    /// </summary>
    public IslandNotification Notification { get; set; }

    /// <summary>Whether a notification has somewhere to go.</summary>
    public bool NotificationHasText =>
        Notification?.Text is { Length: > 0 };

    /// <summary>Whether the output picker is showing.</summary>
    public bool ShowDevices { get; set; }

    /// <summary>the outputs there are to pick from</summary>
    public IReadOnlyList<OutputDevice> Outputs { get; set; } = System.Array.Empty<OutputDevice>();
    /// <summary>the one in charge of the music, among Outputs</summary>
    public string CurrentOutput { get; set; }
    /// <summary>the level over it, where the system gives one; 0 to 1</summary>
    public double OutputVolume { get; set; } = 0.5;
    /// <summary>the apps playing sound, listed in the picker under the outputs</summary>
    public IReadOnlyList<AppAudio> PickerApps { get; set; } = System.Array.Empty<AppAudio>();
    /// <summary>Whether this machine is a laptop, which is what its speakers are drawn as.</summary>
    public bool Portable { get; set; } = true;
    /// <summary>How many rows the list is drawn with: the outputs and apps, or one
    /// empty line saying so when there aren't any.</summary>
    public int PickerRows => ShowDevices ? System.Math.Max(1, Outputs.Count + PickerApps.Count) : 0;
    /// <summary>
    /// Whether there's a level to put under it: an output to have one, and one
    /// of them being the one in use.
    /// </summary>
    public bool HasVolume => Outputs.Count > 0 && CurrentOutput != null;

    /// <summary>
    /// The kind of an output, named for what would be seen cut out against black.
    /// </summary>
    public string OutputSymbol(Needle.Audio.OutputDevice d) => d.Kind switch
    {
        Needle.Audio.OutputKind.Speakers => Portable ? "laptopcomputer" : "hifispeaker",
        Needle.Audio.OutputKind.Headphones => "headphones",
        Needle.Audio.OutputKind.Bluetooth =>
            d.Name.Contains("speaker", System.StringComparison.OrdinalIgnoreCase)
                ? "hifispeaker" : "headphones",
        Needle.Audio.OutputKind.Hdmi or Needle.Audio.OutputKind.DisplayPort => "display",
        _ => "hifispeaker",
    };

    /// <summary>The symbol of the one in use, which is the closed state's.</summary>
    public string CurrentSymbol =>
        Outputs.FirstOrDefault(o => o.Id == CurrentOutput) is { } d
            ? OutputSymbol(d) : "laptopcomputer";

    /// <summary>Whether the one in use is a pair of AirPods, which have a case the
    /// level ring follows rather than leaves empty.</summary>
    public bool CurrentIsAirPods =>
        Outputs.FirstOrDefault(o => o.Id == CurrentOutput) is { Kind: Needle.Audio.OutputKind.Bluetooth } d
        && AppleProximity.ShowsAirPods(d.Name);
    /// <summary>the padlock while it's on</summary>
    public LockIndicator Lock { get; set; }

    /// <summary>Whether the padlock is mid swing; false is locked, the default.</summary>
    public bool LockSwung { get; set; }
    /// <summary>
    /// The sky at the island's last fix, or null when Needle has none yet.
    /// </summary>
    public Forecast Weather { get; set; }
    /// <summary>
    /// What the weather is doing right now, or null where it can't be read.
    /// </summary>
    public WeatherStatus? WeatherState { get; set; }
    /// <summary>Which page is showing, when the island gives it more than one.</summary>
    public IslandPage Page { get; set; }
    /// <summary>
    /// Whether the page is mid slide, between where it was and where it is.
    /// </summary>
    public bool PageSlide { get; set; }
    /// <summary>
    /// The headphones at their last fix, where there are some in reach.
    /// </summary>
    public HeadphonesInfo Headphones { get; set; }
    /// <summary>
    /// The headphones the island shows while at rest, kept apart from Headphones
    /// so the two ask different questions of whoever reads them.
    /// </summary>
    public HeadphonesInfo IdleHeadphones { get; set; }
    /// <summary>Headphones kept in the island rather than revealed at the stand.</summary>
    public bool PinnedHeadphones { get; set; }
    /// <summary>Whether something's playing.</summary>
    public bool HasMusic { get; set; }
    /// <summary>
    /// The level being changed while the island is closed, or null between moves.
    /// Held here rather than steered by the view so the shape can be seen without
    /// a screen: what's changing, and how much it is.
    /// </summary>
    public LevelHud Hud { get; set; }
    /// <summary>
    /// Whether the open island shows the big widget.
    /// </summary>
    public bool BigStyle { get; set; }
    /// <summary>
    /// The display is locked, which hides what shouldn't show toward the dark.
    /// </summary>
    public bool ScreenLocked { get; set; }
    /// <summary>
    /// Which face the big widget is showing.
    /// </summary>
    public BigTab BigTab { get; set; }
    /// <summary>
    /// Anything is being dragged near the island, which opens the big widget so
    /// there's somewhere to put one.
    /// </summary>
    public bool FileDrag { get; set; }
    /// <summary>
    /// Where something dragged over the big widget would land; null while nothing is.
    /// </summary>
    public LeyZone? DropTarget { get; set; }
    public bool HeadphonesPlaying { get; set; }
    /// <summary>Ley is showing.</summary>
    public bool LeyPeek { get; set; }
    /// <summary>Ley has the cover lifted.</summary>
    public bool CoverLifted { get; set; }
    /// <summary>Headphones kept in the island rather than the big widget.</summary>
    public bool ForceHeadphones { get; set; }
    /// <summary>
    /// The island's size, as one factor over the face. Island owns the clamp,
    /// so the range stays one number rather than a copy each room would drift from.
    /// </summary>
    public double Scale
    {
        get => scale;
        // Every write goes through Island.ClampScale, so a value out of range is pulled back in
        // rather than stored as given.
        set => scale = Island.ClampScale(value);
    }

    /// <summary>Ley shows the silhouette over the same room.</summary>
    public bool CompactPreview { get; set; }
    /// <summary>
    /// Whether the big widget is shown, which it isn't while the preview is.
    /// </summary>
    public bool BigShown => BigStyle && !CompactPreview;
    /// <summary>Whether the weather may stand in the island at rest.</summary>
    public bool IdleWeather { get; set; }
    /// <summary>The weather takes the island when there's no music, headphones or big widget.</summary>
    public bool WeatherFirst =>
        IdleWeather && Weather != null
        && !HasMusic && !HeadphonesFirst && !BigStyle;

    /// <summary>
    /// The idle headphones take the island, when they're pinned or forced there.
    /// </summary>
    public bool HeadphonesFirst =>
        IdleHeadphones != null
            && (PinnedHeadphones || ForceHeadphones);

    /// <summary>
    /// What the close animation finishes at. Animating to an empty view would mean
    /// animating a size this code doesn't otherwise have, so the closing target is
    /// this state with the pointer gone, read through the same question the live
    /// one is. One definition of what being shut is, rather than two that drift.
    /// </summary>
    public IslandMode ClosedMode => ModeFor(false, false, false);

    /// <summary>
    /// Mode and ClosedMode both come through here, so the level panel decision is made once over
    /// whatever mode lies underneath, open or shut.
    /// </summary>
    private IslandMode ModeFor(bool open, bool hovered, bool fileDrag)
    {
        var underneath = Underneath(open, hovered, fileDrag);
        // The level panel replaces the underlying mode only while a hud is set and
        // LevelPanel.Covers agrees; otherwise the underlying mode shows unchanged.
        return Hud is { } hud && LevelPanel.Covers(underneath, hud, ShowDevices, fileDrag)
            ? IslandMode.Level
            : underneath;
    }

    /// <summary>Whether a level of this kind is wanted here: not the volume over the
    /// open player's picker, and not while dragging, editing notes, or on the big
    /// widget's first tab.</summary>
    public bool LevelWanted(LevelKind kind, bool dragging = false)
    {
        var under = UnderPanel;
        // The volume panel would sit over the output picker it adjusts, so it isn't wanted while
        // the picker is open on the player.
        if (kind == LevelKind.Volume && ShowDevices && under == IslandMode.Player)
        {
            return false;
        }
        // Dragging, editing notes, and the big widget's shelf (Ley) tab all refuse a level of any
        // kind.
        return !dragging && !NotesEditing
            && (under != IslandMode.Big || BigTab != BigTab.Ley);
    }

    /// <summary>
    /// The mode under any level panel.
    /// </summary>
    public IslandMode UnderPanel => Underneath(Open, Hovered, FileDrag);

    /// <summary>
    /// Order here is priority: the first rule that matches wins, so moving a block changes what
    /// takes the island.
    /// </summary>
    private IslandMode Underneath(bool open, bool hovered, bool fileDrag)
    {
        // A trial notice outranks everything except a timer notice, the padlock or a locked
        // screen, which would otherwise be hidden behind it.
        if (TrialNotice != TrialNoticeKind.None
            && TimerNotice == null && Lock == LockIndicator.None && !ScreenLocked)
        {
            return IslandMode.Notice;
        }
        // Dragging opens the big widget even with the island shut; the lock and a locked screen
        // still win, so nothing is dropped onto a locked display.
        if (Lock == LockIndicator.None && !ScreenLocked
            && (fileDrag || (LeyPeek && open) || (BigStyle && open && !ForceHeadphones && !CompactPreview)))
        {
            return IslandMode.Big;
        }
        // The lock keeps the island from opening onto pages, even when Open is set.
        if (open && Lock == LockIndicator.None)
        {
            switch (Page)
            {
                // The weather page needs a forecast; without one it falls through to the home
                // choices below.
                case IslandPage.Weather when Weather != null:
                    return IslandMode.WeatherOpen;
                case IslandPage.Timer:
                    return IslandMode.TimerOpen;
                // Notes are kept off while the screen is locked, and then fall through like any
                // page that can't show.
                case IslandPage.Notes when !ScreenLocked:
                    return IslandMode.NotesOpen;
            }
            // A page that wasn't drawn reads as Home rather than nothing.
            if (HeadphonesFirst) return IslandMode.HeadphonesOpen;
            // Music wins over idle weather on the open home page, matching WeatherFirst, which is
            // false whenever HasMusic is set.
            if (HasMusic) return IslandMode.Player;
            if (WeatherFirst) return IslandMode.WeatherOpen;
        }
        // A level without a panel of its own shows as the hud.
        if (Hud != null && !LevelPanel.Shows(Hud.Kind))
        {
            return IslandMode.Hud;
        }
        // Headphones coming into reach outrank a notification, the padlock and everything after.
        if (Headphones != null)
        {
            return IslandMode.Device;
        }
        // A notification is held back by the lock or a locked screen, and then waits rather than
        // showing over them.
        if (Notification != null && Lock == LockIndicator.None && !ScreenLocked)
        {
            return IslandMode.Notification;
        }
        if (Lock != LockIndicator.None)
        {
            return IslandMode.Lock;
        }
        if (HeadphonesFirst)
        {
            return hovered ? IslandMode.HeadphonesPeek : IslandMode.Headphones;
        }
        // A timer notice sits below idle headphones but above idle weather while the island is at
        // rest.
        if (TimerNotice != null) return IslandMode.Caption;
        if (WeatherFirst)
        {
            return hovered ? IslandMode.WeatherPeek : IslandMode.Weather;
        }
        // With nothing else to show, hovering only peeks; it never opens the island by itself.
        return hovered ? IslandMode.Peek : IslandMode.Closed;
    }
    /// <summary>
    /// The big widget's face, or null while there is none.
    /// </summary>
    public Needle.Hardware.CircleFace Face { get; set; }
    /// <summary>The hardware readout, or null.</summary>
    public Needle.Hardware.HardwareReadout Readout { get; set; }
    /// <summary>
    /// The system numbers at the last reading.
    /// </summary>
    public Needle.Hardware.HardwareSnapshot Hardware { get; set; }
    /// <summary>The webcam's last frame, rendered for the island; null while there is none.</summary>
    public Needle.Mirror.MirrorLook Mirror { get; set; }
    /// <summary>Why the webcam frame stopped, while it has been: permission, switch, stall.</summary>
    public Needle.Mirror.MirrorTrouble? MirrorTrouble { get; set; }
    /// <summary>Which widget the big widget is showing.</summary>
    public BigWidget Widget { get; set; }
    /// <summary>Whether either page is up, in the modes that have two.</summary>
    public bool Paged => Mode is IslandMode.Player
        or IslandMode.HeadphonesOpen or IslandMode.WeatherOpen or IslandMode.TimerOpen or IslandMode.NotesOpen;

    /// <summary>
    /// Where the showing page is among Pages; 0 when it isn't there.
    /// </summary>
    public int PageIndex =>
        Math.Max(0, Pages.ToList().IndexOf(Page));

    /// <summary>The countdown, while one is set. Null while none has been.</summary>
    public IslandTimer Timer { get; set; }
    public bool AlarmOpen { get; set; }
    public bool NotesEditing { get; set; }
    /// <summary>
    /// Worked out on each read from Tasks, so it follows any change to the list without being
    /// stored.
    /// </summary>
    public IReadOnlySet<string> TickedTasks => TaskTicks.Ticked(Tasks);
    /// <summary>Set by tests; null means Today.</summary>
    public DateTime? FixedToday { get; set; }
    public CalendarAccess CalendarAccess { get; set; }
    /// <summary>
    /// Dropped files waiting, for the shelf the island is holding open, most
    /// recent first.
    /// </summary>
    public LeyShelf Shelf { get; set; }
    /// <summary>
    /// An empty list, never null, when no shelf has been given.
    /// </summary>
    public IReadOnlyList<string> LeyFiles => Shelf?.Files ?? System.Array.Empty<string>();
    public IReadOnlyList<string> AlarmSoundsHere { get; set; } = System.Array.Empty<string>();


    /// <summary>
    /// The next panel in scroll order, from the one showing: where a gesture
    /// step carries it. Null past either end, since there is nothing there.
    /// </summary>
    public IslandPage? PageAfter(int steps)
    {
        // Pages is built anew on each read, so it's taken once here and indexed against that one
        // copy.
        var pages = Pages;
        var at = pages.ToList().IndexOf(Page);
        // A page no longer in the list, such as weather after the forecast went away, counts as
        // Home, so a step moves on from the first.
        if (at < 0)
        {
            at = 0;
        }
        // Only the sign of steps counts: a gesture moves one page at a time whatever its size, and
        // zero moves nowhere.
        var to = at + Math.Sign(steps);
        return to < 0 || to >= pages.Count || steps == 0 ? null : pages[to];
    }
    /// <summary>
    /// The pages that are up, in the order they scroll in.
    /// </summary>
    public IReadOnlyList<IslandPage> Pages
    {
        get
        {
            // Home is always first, so the list is never empty and PageIndex has somewhere to fall
            // back to.
            var pages = new List<IslandPage> { IslandPage.Home };
            // When idle weather already fills the home page, a separate weather page would show
            // the same thing twice.
            if (Weather != null && !WeatherFirst)
            {
                pages.Add(IslandPage.Weather);
            }
            if (TimerPageOn) pages.Add(IslandPage.Timer);
            // Notes drop out of the scroll while the screen is locked, which matches Underneath
            // refusing NotesOpen then.
            if (NotesPageOn && !ScreenLocked) pages.Add(IslandPage.Notes);
            return pages;
        }
    }
    /// <summary>
    /// The island at rest and nothing in it, which is what it's like when Needle
    /// isn't keeping anything.
    /// </summary>
    public bool Bare =>
        !HasMusic && !HeadphonesFirst && Headphones == null
        && Lock == LockIndicator.None
        && TimerNotice == null
        && TrialNotice == TrialNoticeKind.None
        && Notification == null && !WeatherFirst;
    /// <summary>
    /// What occupies the island right now. This is what the scene answers to and
    /// the view draws from, and nothing else gets a vote.
    /// </summary>
    public IslandMode Mode => ModeFor(Open, Hovered, FileDrag);

    /// <summary>
    /// Whether a swipe may carry off the page.
    /// </summary>
    public bool PageOnward { get; set; } = true;
    /// <summary>
    /// The timer's and notes' page switches, which leave them out of the pages
    /// when off.
    /// </summary>
    public bool TimerPageOn { get; set; } = true;
    public bool NotesPageOn { get; set; } = true;
    public string AlarmSound { get; set; } = "Alarm01";
    public double AlarmVolume { get; set; } = 0.8;
    public string Notes { get; set; } = "";
    public IReadOnlyList<IslandTaskItem> Tasks { get; set; } = System.Array.Empty<IslandTaskItem>();
    public DateTime CalendarDay { get; set; } = DateTime.Today;
    public IReadOnlyList<CalendarEvent> CalendarEvents { get; set; } = System.Array.Empty<CalendarEvent>();
    private double scale = 1.0;
}

/// <summary>
/// The headphones as the island shows them. The levels are absent for headphones
/// that don't report them.
/// </summary>
public sealed record HeadphonesInfo(
    string Name, string Symbol,
    int? Battery = null,
    int? Left = null, int? Right = null, int? Case = null);
