namespace Needle.Desktop;

using System.Globalization;

using Needle.Animation;

/// <summary>
/// The numbers behind the lyrics view's motion, kept apart from the view so they can be checked
/// on their own: the rows it shows, how a row looks at a distance from the current line, how a
/// step to another line moves, and the spring curves the animation follows.
/// </summary>
public static class AuraLyricsMotion
{
    /// <summary>
    /// Rows shown above and below the current line.
    /// </summary>
    public const int Above = 5;
    /// <summary>
    /// Rows shown below the current line; the window is Above + Below + 1 rows at most.
    /// </summary>
    public const int Below = 8;
    /// <summary>
    /// Moves of up to this many rows glide; longer ones dip or snap.
    /// </summary>
    public const int GlideRows = 4;

    /// <summary>
    /// The station of a line that has already been sung.
    /// </summary>
    public const int Sung = -1;

    /// <summary>
    /// The farthest station; distances beyond it look the same.
    /// </summary>
    public const int Farthest = 3;

    /// <summary>
    /// The band around a station in which it is shown alone.
    /// </summary>
    public const double RestBand = 0.002;

    /// <summary>
    /// The distance in pixels of the slide motion.
    /// </summary>
    public const double Slide = 60;

    public const double SettleRise = 24;

    /// <summary>
    /// The first and last row shown around the current line, or (0, -1) with no rows.
    /// </summary>
    public static (int Above, int Below) Window(int current, int count) =>
        count <= 0 ? (0, -1) : (Math.Max(Math.Max(current, 0) - Above, 0), Math.Min(count - 1, Math.Max(current, 0) + Below));

    /// <summary>
    /// The station a distance from the current line falls on, between <see cref="Sung"/> and
    /// <see cref="Farthest"/>.
    /// </summary>
    public static int Station(int distance) => Math.Clamp(distance, Sung, Farthest);

    /// <summary>
    /// The scale a station draws at: 1 for the current line, the seated scale for all others.
    /// </summary>
    public static double StationScale(int station) => station switch
    {
        0 => 1,
        _ => AuraLyricsLook.Scale(AuraLyricsLook.State.Seated),
    };

    /// <summary>
    /// The blur a station draws at, with sung lines blurred like the current one.
    /// </summary>
    public static double StationBlur(int station) => AuraLyricsLook.Blur(Math.Max(station, 0));

    /// <summary>
    /// How visible a station's look is at a distance: fully at its own station, gone half a step away.
    /// </summary>
    public static double Visibility(int station, double distance) =>
        Math.Clamp(2 - 2 * Math.Abs(Math.Clamp(distance, Sung, Farthest) - station), 0, 1);

    /// <summary>
    /// A range of distances, from <see cref="From"/> up to but not including <see cref="To"/>,
    /// shown by one station or faded from it to the next.
    /// </summary>
    public readonly record struct LookPart(int Station, int Next, double From, double To)
    {
        /// <summary>Whether the part fades from one station to another.</summary>
        public bool Fade => Next != Station;

        public bool Shows(double distance)
        {
            // Clamping makes every distance below -1 or above 3 fall in the part for the end
            // station.
            var clamped = Math.Clamp(distance, Sung, Farthest);
            return clamped >= From && clamped < To;
        }

        /// <summary>0 at the station, 1 at the next one.</summary>
        public double Weight(double distance) => Fade ? Math.Clamp(Math.Clamp(distance, Sung, Farthest) - Station, 0, 1) : 0;
    }

    /// <summary>
    /// Splits the distances over the given stations into parts that together cover all of them.
    /// </summary>
    public static List<LookPart> LookParts(IEnumerable<int> stations)
    {
        // Stations are sorted and deduplicated so the parts run in order and never overlap.
        var parts = stations.Order().Distinct().ToList();
        var result = new List<LookPart>();
        var from = double.NegativeInfinity;

        for (var i = 0; i < parts.Count; i++)
        {
            var station = parts[i];

            if (i == parts.Count - 1)
            {
                // The last part reaches to positive infinity and the first starts at negative
                // infinity, so every distance falls in exactly one part.
                result.Add(new(station, station, from, double.PositiveInfinity));
                break;
            }

            var next = parts[i + 1];

            if (next == station + 1)
            {
                // Neighbouring stations: each alone in a narrow band, with a fade between them
                result.Add(new(station, station, from, station + RestBand));
                // For stations 0 and 1 this gives [.., 0.002) showing 0, a fade over [0.002,
                // 0.998), then 1 from 0.998.
                result.Add(new(station, next, station + RestBand, next - RestBand));
                from = next - RestBand;
            }
            else
            {
                // Otherwise the two stations meet halfway
                var middle = (station + next) / 2.0;
                // Stations 0 and 2 split at 1: below 1 shows 0, from 1 shows 2, with no fade.
                result.Add(new(station, station, from, middle));
                from = middle;
            }
        }

        return result;
    }

    /// <summary>One station's share of a distance, from the part that shows it.</summary>
    public static double Share(IEnumerable<int> stations, int station, double distance)
    {
        foreach (var part in LookParts(stations))
        {
            if (!part.Shows(distance)) continue;

            var weight = part.Weight(distance);
            // In a fade the station fades out as 1 - weight and the next fades in as weight; any
            // station outside the part gets 0.
            return part.Station == station ? part.Fade ? 1 - weight : 1 : part.Next == station ? weight : 0;
        }

        return 0;
    }

    /// <summary>The condition of <see cref="LookPart.Shows"/> as an expression over <paramref name="d"/>.</summary>
    public static string ShowsExpression(LookPart part, string d)
    {
        var clamped = $"Clamp({d}, {Sung}, {Farthest})";
        var conditions = new List<string>();
        if (!double.IsNegativeInfinity(part.From))
            conditions.Add($"{clamped} >= {F(part.From)}");
        if (!double.IsPositiveInfinity(part.To))
            conditions.Add($"{clamped} < {F(part.To)}");

        // With neither bound, as when there is a single station, the part always shows.
        return conditions.Count == 0 ? "1" : $"(({string.Join(" && ", conditions)}) ? 1 : 0)";
    }

    /// <summary>The weight of a fading part as an expression over <paramref name="d"/>: 0 at the station, 1 at the next one.</summary>
    public static string WeightExpression(LookPart part, string d) =>
        $"Clamp(Clamp({d}, {Sung}, {Farthest}) - {F(part.Station)}, 0, 1)";

    /// <summary>
    /// The scale a fading station is drawn at: 1 for the current and the sung line, the seated
    /// scale for all others.
    /// </summary>
    public static double FadeScale(int station) => station is 0 or Sung ? 1 : AuraLyricsLook.Scale(AuraLyricsLook.State.Seated);

    /// <summary>A row's scale as an expression over its distance from the current line.</summary>
    public static string ScaleExpression(string d) =>
        $"(1 - {F(1 - AuraLyricsLook.Scale(AuraLyricsLook.State.Seated))} * Clamp(Abs({d}), 0, 1))";

    /// <summary>A row's scale at a distance from the current line.</summary>
    public static double RowScale(double distance) =>
        1 - (1 - AuraLyricsLook.Scale(AuraLyricsLook.State.Seated)) * Math.Clamp(Math.Abs(distance), 0, 1);

    /// <summary>
    /// Above the current line (positive d) opacity falls toward the seated look, below it (negative
    /// d) toward the sung look, each fully at one row.
    /// </summary>
    public static string OpacityExpression(string d) =>
        $"(1 - {F(1 - AuraLyricsLook.Opacity(AuraLyricsLook.State.Seated))} * Clamp({d}, 0, 1) - {F(1 - AuraLyricsLook.Opacity(AuraLyricsLook.State.Sung))} * Clamp(-({d}), 0, 1))";

    /// <summary>
    /// Must match OpacityExpression term for term, so the computed and the animated opacity agree.
    /// </summary>
    public static double RowOpacity(double distance) =>
        1 - (1 - AuraLyricsLook.Opacity(AuraLyricsLook.State.Seated)) * Math.Clamp(distance, 0, 1)
          - (1 - AuraLyricsLook.Opacity(AuraLyricsLook.State.Sung)) * Math.Clamp(-distance, 0, 1);

    /// <summary>
    /// Must match Visibility, using the same clamp to Sung and Farthest.
    /// </summary>
    public static string VisibilityExpression(int station, string d) =>
        $"Clamp(2 - 2 * Abs(Clamp({d}, {Sung}, {Farthest}) - {F(station)}), 0, 1)";

    /// <summary>
    /// The whole rows a move from <paramref name="at"/> to <paramref name="to"/> passes over,
    /// reaching back to the sung row where the move ends before the first line or crosses it.
    /// </summary>
    public static (int Lo, int Hi) Span(double at, int from, int to)
    {
        // The 0.001 nudge keeps a position a hair past a whole row from counting one row more;
        // 2.0005 floors to 2.
        var lo = (int)Math.Floor(Math.Min(at, to) + 0.001);
        var hi = (int)Math.Ceiling(Math.Max(at, to) - 0.001);
        // Reaching back to -1 keeps the sung row in the span when the move ends before the first
        // line or moves from before it to a line.
        if (to < 0 || Pre(from) != Pre(to)) lo = Math.Min(lo, -1);
        return (lo, hi);
    }

    /// <summary>
    /// The stations a row passes while the current line moves between <paramref name="lo"/> and
    /// <paramref name="hi"/>.
    /// </summary>
    public static (int Lower, int Upper) Stations(int row, int lo, int hi) => (Station(row - hi), Station(row - lo));

    /// <summary>
    /// A row's distance from the current line as an expression over the column's offset, the
    /// same as <see cref="AuraLyricsGrid.Distance"/>.
    /// </summary>
    public static string DistanceExpression(string i, string offset, string pre, AuraLyricsGrid grid) =>
        $"({i} + ({offset} - {F(grid.Anchor)}) / {F(grid.Row)} + {pre})";

    /// <summary>
    /// 1 before the first line, when no line is current yet, else 0.
    /// </summary>
    public static double Pre(int current) => current < 0 ? 1 : 0;

    /// <summary>
    /// The expression for a glide's key: the starting value scaled by <paramref name="a"/>, plus
    /// the rest of the target and <paramref name="b"/> times the starting velocity.
    /// </summary>
    public static string GlideKey(double a, double b) => $"this.StartingValue * {F(a)} + Vector3(0, H.Target * {F(1 - a)} + H.V0 * {F(b)}, 0)";

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark in generated expressions whatever the user's
    /// locale; at most ten decimals are kept and trailing zeros dropped.
    /// </summary>
    public static string F(double x) => x.ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>
    /// How a step to another line moves the column.
    /// </summary>
    public enum Kind
    {
        /// <summary>Already where it needs to be.</summary>
        None,
        /// <summary>No animation.</summary>
        Snap,
        /// <summary>A glide over a few rows.</summary>
        Glide,
        /// <summary>An animated jump over more rows.</summary>
        Dip,
    }

    /// <summary>How a step moves the column: a glide for up to <see cref="GlideRows"/> rows, a dip for a longer animated jump, a snap otherwise.</summary>
    public static Kind Move(int from, int to, bool fresh, bool animated) =>
        fresh ? Kind.Snap
        : from == to ? Kind.None
        : Math.Abs(to - from) <= GlideRows ? Kind.Glide
        : animated ? Kind.Dip
        : Kind.Snap;

    /// <summary>
    /// What a step asks for while a move is playing: a dip in its first half stays a dip when a
    /// snap or a glide is asked for.
    /// </summary>
    public static Kind Then(Kind playing, double t, Kind next) =>
        playing == Kind.Dip && next is Kind.Snap or Kind.Glide && t < JumpDip.TotalSeconds / 2 ? Kind.Dip : next;

    /// <summary>
    /// Fade timings for lines that come in and go out.
    /// </summary>
    public static readonly TimeSpan InDelay = TimeSpan.FromSeconds(0.12);
    public static readonly TimeSpan InFade = TimeSpan.FromSeconds(0.5);
    public static readonly TimeSpan OutFade = TimeSpan.FromSeconds(0.24);

    public static readonly TimeSpan CoverAfterOut = TimeSpan.FromSeconds(0.1);

    public static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(0.15);
    /// <summary>
    /// A dip keeps running when asked for a snap or glide before half of this, 0.18 s.
    /// </summary>
    public static readonly TimeSpan JumpDip = TimeSpan.FromSeconds(0.36);

    /// <summary>
    /// How long replacing a line with another takes.
    /// </summary>
    public static readonly TimeSpan Replace = TimeSpan.FromSeconds(0.3);

    /// <summary>The number of key frames for an animation of the given length: 240 a second, at least 60.</summary>
    public static int KeyFrames(double seconds) => Math.Max(60, (int)Math.Ceiling(seconds * 240));

    /// <summary>
    /// Gives 1 plus the position of a spring let go at -1 at rest, so 0 at the start and exactly 1
    /// once the duration has passed.
    /// </summary>
    public static double Progress(Spring spring, double t) => t <= 0 ? 0 : t >= Duration(spring) ? 1 : 1 + spring.At(t, -1, 0).Position;

    /// <summary>
    /// Settle time is capped at three seconds so a slow spring cannot give an endless animation.
    /// </summary>
    public static double Duration(Spring spring) => Math.Min(spring.SettleTime(1, 0), 3);

    public static double[] Curve(Spring spring, int n)
    {
        var duration = Duration(spring);
        var raw = new double[n + 1];

        for (var i = 0; i <= n; i++)
        {
            // The end points are set to exactly 0 and 1 so the curve starts and ends without a
            // residual offset.
            raw[i] = i == n ? 1 : i == 0 ? 0 : Progress(spring, duration * i / n);
        }

        return raw;
    }

    public static (double Seconds, double[] Progress, double[] Person, double[] Velocity) Handoff(Spring spring, double y0, double v0, double lead = 0)
    {
        // A start at 0 uses 1 for the settle estimate, since a zero offset alone would give no
        // time for v0 to settle.
        var seconds = Math.Min(3, Math.Max(Duration(spring), spring.SettleTime(Math.Abs(y0) > 1e-9 ? y0 : 1, v0)));
        var (progress, person, velocity) = HandoffCurve(spring, seconds, lead);
        return (seconds, progress, person, velocity);
    }

    public static (double[] Progress, double[] Person, double[] Velocity) HandoffCurve(Spring spring, double seconds, double lead = 0)
    {
        var ts = new List<double> { 0 };
        // Half the decay rate; the step grows as exp(min * t) / 240 since the motion slows as it
        // settles, but never beyond 0.05 s.
        var min = spring.DampingFraction * spring.Omega / 2;

        // The small tolerance keeps rounding from adding a near-zero last step.
        while (ts[^1] < seconds - 1e-9)
        {
            var x = ts[^1];
            var next = Math.Min(seconds, x + Math.Min(0.05, Math.Exp(min * x) / 240));
            ts.Add(next);
        }

        var n = ts.Count - 1;
        var a = new double[n + 1];
        var v = new double[n + 1];

        for (var i = 0; i <= n; i++)
        {
            var t = ts[i];
            // The last sample is forced to 0 so the handoff ends at rest; a is the response to the
            // offset and v the response to the starting velocity.
            a[i] = i == n ? 0 : spring.At(t + lead, 1, 0).Position;
            v[i] = i == n ? 0 : spring.At(t + lead, 0, 1).Position;
        }

        return (ts.ToArray(), a, v);
    }

    /// <summary>
    /// 1.6 times the spring's duration, at most three seconds.
    /// </summary>
    public static double HandoffSeconds(Spring spring) => Math.Min(3, 1.6 * Duration(spring));
}
