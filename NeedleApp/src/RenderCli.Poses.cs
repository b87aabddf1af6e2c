/*
 * Helpers for the headless render and check commands. One method renders every trial and sale
 * notice pose in both island shapes to PNG files. Several setters put an IslandState into a fixed
 * pose (hardware circle, widget, shelf, alarm), and the Check methods probe an IslandView's hit
 * areas and throw InvalidOperationException when a point lands on the wrong hit. The pose setters
 * turn on BigStyle, Hovered and Open and pin FixedToday to CalendarDay, so the calendar draws the
 * same day on every run.
 */
using System.Diagnostics;
using Needle.Island;
using Needle.Media;
using Needle.Licensing;
using Needle.Rendering;

namespace Needle.App;

/// <summary>
/// Renders the island to PNG, headless, for the grabs and for verification: <c>Needle
/// --render-notch DIR</c>, <c>--render-type DIR</c>, <c>--render-lock DIR</c>.
/// </summary>
public static partial class RenderCli
{
    private sealed partial record Pose(string Name, Action<IslandState> Set, bool Video = false,
        bool Floating = true, float Width = 560, float Height = 220, bool Glass = false, string Hover = null,
        (Needle.Media.Track Track, Artwork Art)? Playing = null);

    /// <summary>
    /// A record compares by value, so two songs with the same four strings are equal.
    /// </summary>
    internal sealed record CheckSong(string Group, string Artist, string Title, string Album);

    /// <summary>
    /// Mutable per-song tally. Confirmed turns true once Reference holds a value. BigEnough needs
    /// the longer side of Big to reach 1000, so 1200 by 800 passes and 900 by 900 does not.
    /// </summary>
    internal sealed class CheckRow
    {
        public required CheckSong Song;
        public (CoverCandidate Candidate, CoverFinder.Picture Picture)? Reference;
        public double Flatness;
        public (CoverSource source, int width, int height)? Big;
        public bool Confirmed => Reference.HasValue;
        public bool BigEnough => Big is { } big && Math.Max(big.width, big.height) >= 1000;
        public readonly Dictionary<CoverSource, int> Nominated = new();
        public readonly HashSet<CoverSource> Silent = new();
        public readonly Dictionary<CoverSource, List<(CoverCandidate Candidate, CoverFinder.Picture Picture)>> Tops = new();
        public readonly List<(CoverSource left, CoverSource right, double difference)> Shared = new();
        public readonly List<(CoverSource left, CoverSource right, double difference)> Firsts = new();
        public double Closest = 1;
        public readonly List<(CoverCandidate cover, double difference)> Others = new();
    }

    /// <summary>
    /// Renders 24 poses (15 trial rows, then 9 sale rows), each once in the classic notch and once
    /// floating, for 48 PNG files. Each render starts from a fresh NewState, so no setting leaks
    /// from one pose into the next.
    /// </summary>
    private static async Task TrialNoticePictures(Graphics g, string folder)
    {
        using var fonts = new Fonts(g.DWrite);
        // Holds 40 hours, the span the "2d" poses show.
        var twoDays = TimeSpan.FromHours(40);
        var oneDay = TimeSpan.FromHours(24);
        var threeHours = TimeSpan.FromHours(3);
        (string Name, TrialNoticeKind Kind, bool Glass, double Scale, string Hover, bool Music, TimeSpan? Left)[] trial =
        [
            ("offer-2d", TrialNoticeKind.Offer, false, 1, null, false, twoDays),
            ("offer-1d", TrialNoticeKind.Offer, false, 1, null, false, oneDay),
            ("offer-3h", TrialNoticeKind.Offer, false, 1, null, false, threeHours),
            ("over", TrialNoticeKind.Over, false, 1, null, false, null),
            ("glass-offer-1d", TrialNoticeKind.Offer, true, 1, null, false, oneDay),
            ("glass-over", TrialNoticeKind.Over, true, 1, null, false, null),
            ("over-scale-085", TrialNoticeKind.Over, false, 0.85, null, false, null),
            ("over-scale-120", TrialNoticeKind.Over, false, 1.2, null, false, null),
            ("offer-scale-085", TrialNoticeKind.Offer, false, 0.85, null, false, threeHours),
            ("glass-offer-scale-120", TrialNoticeKind.Offer, true, 1.2, null, false, oneDay),
            ("over-hover-buy", TrialNoticeKind.Over, false, 1, "trial.buy", false, null),
            ("over-hover-code", TrialNoticeKind.Over, true, 1, "trial.code", false, null),
            ("offer-hover-buy", TrialNoticeKind.Offer, false, 1, "trial.buy", false, oneDay),
            ("offer-hover-later", TrialNoticeKind.Offer, false, 1, "trial.close", false, oneDay),
            ("offer-over-music", TrialNoticeKind.Offer, false, 1, null, true, twoDays),
        ];
        // One fixed countdown of 11:42:07 for the sale rows, so their pictures differ only in
        // glass, scale, hover or music. The last sale row uses 300 ms instead.
        var saleLeft = new TimeSpan(11, 42, 7);
        (string Name, TrialNoticeKind Kind, bool Glass, double Scale, string Hover, bool Music, TimeSpan? Left)[] sale =
        [
            ("sale", TrialNoticeKind.Sale, false, 1, null, false, saleLeft),
            ("glass-sale", TrialNoticeKind.Sale, true, 1, null, false, saleLeft),
            ("sale-scale-085", TrialNoticeKind.Sale, false, 0.85, null, false, saleLeft),
            ("sale-scale-120", TrialNoticeKind.Sale, false, 1.2, null, false, saleLeft),
            ("glass-sale-scale-120", TrialNoticeKind.Sale, true, 1.2, null, false, saleLeft),
            ("sale-hover-buy", TrialNoticeKind.Sale, false, 1, "sale.buy", false, saleLeft),
            ("sale-hover-later", TrialNoticeKind.Sale, false, 1, "sale.later", false, saleLeft),
            ("sale-over-music", TrialNoticeKind.Sale, false, 1, null, true, saleLeft),
            ("sale-last-second", TrialNoticeKind.Sale, false, 1, null, false, TimeSpan.FromMilliseconds(300)),
        ];
        // Concat keeps the trial rows first, then the sale rows, in array order.
        foreach (var (name, kind, glass, scale, hover, music, left) in trial.Concat(sale))
        {
            foreach (var floating in new[] { false, true })
            {
                var s = NewState();
                s.HasMusic = music;
                s.TrialNotice = kind;
                // A sale writes only SaleLeft and the other kinds write only TrialNoticeLeft. The
                // field that isn't written keeps its NewState value.
                if (kind == TrialNoticeKind.Sale) s.SaleLeft = left;
                else s.TrialNoticeLeft = left;
                s.Scale = scale;
                var shape = floating ? IslandShapeChoice.Floating : IslandShapeChoice.Classic;
                // The floating canvas is 20 taller than the classic one. The Scene call below also
                // passes 24 for floating where classic passes 0.
                float w = 560, h = floating ? 240 : 220;
                // Demo supplies the track only when the row's Music flag is set; otherwise no
                // track is given. The hover name is applied through HoverOn, so null means no
                // button is hovered.
                var root = Scene(g, fonts, w, h, NotchGeometry.For(w, shape, 0), s, music ? Needle.Media.Track.Demo : null, null,
                    floating ? 24 : 0, glass, v => HoverOn(v, hover), 0.3, false, null);
                // Trial files get a "trial-" prefix and the shape goes in front. For example,
                // "offer-1d" floating becomes floating-trial-offer-1d.png, and "sale" in the notch
                // becomes notch-sale.png.
                var file = kind == TrialNoticeKind.Sale ? name : "trial-" + name;
                await Save(g, root, (int)w, (int)h, Path.Combine(folder, (floating ? "floating" : "notch") + "-" + file + ".png"));
            }
        }
    }

    /// <summary>
    /// Echoes each line to the console and also keeps it in the caller's list.
    /// </summary>
    private static void Say(string line, List<string> lines)
        { Console.WriteLine(line); lines.Add(line); }

    internal static string MemoryNow()
    {
        using var p = Process.GetCurrentProcess();
        // Shifting right by 20 turns bytes into whole MB, dropping any remainder. For example,
        // 157,286,400 bytes gives 150.
        return $"private {p.PrivateMemorySize64 >> 20} MB, working set {p.WorkingSet64 >> 20} MB, peak {p.PeakWorkingSet64 >> 20} MB";
    }

    /// <summary>
    /// Pins the big calendar widget to a fixed day and shows the hardware face of the circle, with
    /// the caller's readout and snapshot.
    /// </summary>
    internal static void PoseHardware(IslandState s, Needle.Hardware.HardwareReadout readout, Needle.Hardware.HardwareSnapshot snapshot)
    {
        s.BigStyle = true; s.Hovered = true; s.Open = true;
        s.Widget = BigWidget.Calendar;
        s.CalendarDay = new DateTime(2026, 11, 12);               // a Thursday, mid-month
        s.FixedToday = s.CalendarDay;
        s.Face = Needle.Hardware.CircleFace.Hardware;
        s.Readout = readout;
        s.Hardware = snapshot;
    }

    internal static void SampleCircle(IslandView v) => v.CircleSample();

    /// <summary>
    /// The turn is held first and the layer rebuilt before sampling, so the sample reads the circle
    /// at the given angle.
    /// </summary>
    internal static void TurnCircle(IslandView v, double angle)
    {
        v.HoldTurn(Needle.Hardware.CircleFace.Hardware, angle);
        v.RebuildLayer();
        v.CircleSample();
    }

    /// <summary>
    /// The invariant culture always gives a dot separator. For example, 3.14159 gives "3.1" and
    /// null gives "n/a".
    /// </summary>
    internal static string OneDecimal(double? v) => v is double d ? d.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "n/a";

    internal static void ReadyAlarmSounds(IslandState s)
    {
        // Only the sounds whose file exists on this machine are offered. Sound and volume are then
        // fixed so every render matches.
        s.AlarmSoundsHere = AlarmSounds.Available(n => File.Exists(Needle.Platform.TimerAlarm.FileOf(n)));
        s.AlarmSound = "Alarm03";
        s.AlarmVolume = 0.6;
    }

    internal static void OpenAlarm(IslandState s)
    {
        s.AlarmOpen = true;
        ReadyAlarmSounds(s);
    }

    internal static void CheckGearHits(IslandView v, IslandState s)
    {
        // First throws if no "timer.gear" hit exists, which also fails the check.
        var gear = v.Hits.First(h => h.Name == "timer.gear").Area;
        var hit = v.HitTest(gear.X + gear.Width / 2, gear.Y + gear.Height / 2);
        if (hit?.Name != "timer.gear")
            throw new InvalidOperationException("the gear's middle takes " + (hit?.Name ?? "no button"));
        // Replaces any existing OnM9 handler on this view. Here the handler opens the alarm and
        // rebuilds the layer, so that v.Hits can then hold "alarm.done".
        v.OnM9 = what => { if (what == "timer.gear") { s.AlarmOpen = true; v.RebuildLayer(); } };
        hit.Tap?.Invoke();
        if (!s.AlarmOpen || !v.Hits.Any(h => h.Name == "alarm.done"))
            throw new InvalidOperationException("the gear's click didn't open the alarm's settings");
        // The centre of each alarm.* area must land on that same hit, so a box covered by a
        // neighbour's hit fails here.
        foreach (var h in v.Hits.Where(h => h.Name.StartsWith("alarm.", StringComparison.Ordinal)))
        {
            var a = h.Area;
            var on = v.HitTest(a.X + a.Width / 2, a.Y + a.Height / 2);
            if (on?.Name != h.Name)
                throw new InvalidOperationException($"{h.Name}'s middle takes {on?.Name ?? "no button"}");
        }
    }

    /// <summary>
    /// Runs the same cover check three times: as first drawn, with the output picker open, and
    /// after it closes. Each change goes through the animated DevicesChanged.
    /// </summary>
    internal static void CheckCoverHits(IslandView v, IslandState s)
    {
        CheckAt("drawn");
        s.ShowDevices = true;
        v.DevicesChanged(animated: true);
        CheckAt("the output picker open");
        s.ShowDevices = false;
        v.DevicesChanged(animated: true);
        CheckAt("the output picker closed");

        void CheckAt(string when)
        {
            var art = v.Hits.First(h => h.Name == "cover").Area;
            // Four corners plus the centre. Right and Bottom are tested too, so the hit must take
            // the area's far edges.
            foreach (var (x, y) in new[] { (art.X, art.Y), (art.Right, art.Y), (art.X, art.Bottom), (art.Right, art.Bottom),
                (art.X + art.Width / 2, art.Y + art.Height / 2) })
            {
                var hit = v.HitTest(x, y)?.Name;
                if (hit != "cover")
                    throw new InvalidOperationException($"{when}: the cover at {x:0}, {y:0} takes {hit ?? "no button"}");
            }
            var pg = v.Hits.FirstOrDefault(h => h.Name == "dots")?.Area
                ?? throw new InvalidOperationException($"{when}: the page dots have no hit");
            // The dots' hit must end strictly above the cover's top edge. For example, a Bottom of
            // 40 with the cover starting at 40 already fails.
            if (pg.Bottom >= art.Y)
                throw new InvalidOperationException($"{when}: the page dots' hit reaches the cover");
            var dot = v.HitTest(pg.X + pg.Width / 2, pg.Y + pg.Height / 2);
            if (dot?.Name != "dots")
                throw new InvalidOperationException($"{when}: the page dots' middle takes {dot?.Name ?? "no button"}");
        }
    }

    /// <summary>
    /// Opens the big view on the given widget, with today pinned to the calendar day.
    /// </summary>
    internal static void ShowWidget(IslandState s, BigWidget widget)
    {
        s.BigStyle = true; s.Hovered = true; s.Open = true;
        s.Widget = widget;
        s.CalendarDay = new DateTime(2026, 11, 12);
        s.FixedToday = s.CalendarDay;
    }

    /// <summary>
    /// Shows the Ley tab over the calendar widget and fills a new shelf with the given files. The
    /// shelf's predicate accepts everything.
    /// </summary>
    internal static void ShowShelf(IslandState s, params string[] files)
    {
        ShowWidget(s, BigWidget.Calendar);
        s.BigTab = BigTab.Ley;
        s.Shelf = new LeyShelf(null, _ => true);
        s.Shelf.Add(files);
    }

    /// <summary>
    /// Joins the app's base directory with the parts in order. For example, FromBase("a", "b")
    /// gives the base directory, then a, then b.
    /// </summary>
    internal static string FromBase(params string[] parts) =>
        Path.Combine([AppContext.BaseDirectory, .. parts]);
}
