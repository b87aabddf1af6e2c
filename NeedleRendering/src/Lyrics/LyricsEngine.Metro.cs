using System.Numerics;
using Needle.Lyrics;

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine
{
    /// <summary>
    /// The metro map: each line of the song a route of stations named by its words, the train running to each
    /// station as its word is sung, and the camera cutting from shot to shot along the routes.
    /// </summary>
    List<Draw> LayoutMetro(LyricsScene scene, float w, float h, int samples)
    {
        var output = new List<Draw>();
        var words = scene.Words;
        if (words.Count == 0) return output;
        var plan = MetroPlanFor(words, w, h, scene.Centre);
        double at = scene.Position;
        var clock = new WordClock(words, at);
        float fading = (float)clock.Shown(Math.Max(clock.Index, 0));

        // The camera glides from the shot before to the shot now up.
        int k = Math.Max(plan.Shots.FindLastIndex(s => s.At <= at), 0);
        MetroShot shot = plan.Shots[k];
        if (k > 0)
        {
            MetroShot before = plan.Shots[k - 1];
            float glide = 1f - MathF.Exp(-(float)(MetroCameraRate * (at - shot.At)));
            shot = new MetroShot(shot.At, Vector2.Lerp(before.Centre, shot.Centre, glide), before.Zoom + (shot.Zoom - before.Zoom) * glide);
        }
        var v = new MetroViewScope
        {
            words = words, plan = plan, output = output, cam = shot.Centre, count = words.Count,
            middle = new Vector2(w / 2f, h * (float)scene.Centre), flip = new Vector2(plan.Mirror ? -1f : 1f, 1f),
            w = w, h = h, unit = plan.F * shot.Zoom, shadow = WordShadow(scene.Backdrop),
        };

        bool onWhite = scene.Backdrop == LyricsBackdrop.White;
        var (hue, sat, _) = LyricsScene.Palette(scene.Artwork).Accent.Hsv;
        Vector3 now = Rgb(scene.Inks.Now), hollow = onWhite ? Vector3.One : new Vector3(0.05f), hub = onWhite ? new Vector3(0.12f) : Vector3.One;
        var inks = new MetroInks(now, Rgb(scene.Inks.Next), Rgb(scene.Inks.Past), hollow, now, hub, Mix(hub, hollow, 0.55f),
            onWhite ? 0f : 0.7f, v.shadow, onWhite, (float)hue, (float)sat);

        double along = DistanceAt(at, out int onRoute, ref v);
        double behind = DistanceAt(at - 0.1, out int wasOn, ref v);
        // The routes run so far, and the next one, whose track draws itself in before its train leaves.
        int last = Math.Min(onRoute + 1, plan.Routes.Count - 1);
        var drawn = new float[last + 1];
        for (int r = 0; r <= last; r++)
        {
            MetroRoute route = plan.Routes[r];
            drawn[r] = r <= onRoute ? route.Length
                : route.Length * MetroEase((float)((at - MetroDepart(plan, route.First) + 0.6) / 0.6));
            float passed = r < onRoute ? route.Length : r == onRoute ? (float)along : 0f;
            foreach (var piece in route.Pieces)
                MetroTrackPiece(piece, drawn[r], passed, inks.Route(r), inks.Passed(r), r == 0 ? MetroLead * v.unit : 0f, fading, ref v);
        }
        for (int r = 1; r <= last; r++)
        {
            // The interchange where a route leaves the last station of the one before.
            bool left = r < onRoute || r == onRoute && along > 0;
            v.output.Add(MetroMark(ToView(plan.Routes[r - 1].At[^1], ref v), (MetroHub + MetroHubRing * 4f) * v.unit, 4,
                new Vector4(MetroHub * v.unit, MetroHubRing * v.unit / 2f, MetroHubRing * v.unit * 2f, 0f), left ? inks.HubPast : inks.Hub, default, default, 0f, fading, ref v));
        }
        for (int r = 0; r <= last; r++)
        {
            MetroRoute route = plan.Routes[r];
            for (int i = 0; i < route.At.Length && route.S[i] <= drawn[r]; i++)
            {
                int word = route.First + i;
                float r0 = MetroDot * v.unit, ring = MetroDotRing * v.unit;
                // A station fills as the train pulls in; the one sung now in the live ink, those behind in the past one.
                float lit = word > clock.Index ? 0f : (r0 - ring) * MetroOut((float)((at - words[word].Start) / 0.15));
                v.output.Add(MetroMark(ToView(route.At[i], ref v), r0 * 2f + 4f, 3, new Vector4(r0, ring, lit, 0f),
                    r < onRoute ? inks.Passed(r) : inks.Route(r), inks.Hollow, word == clock.Index ? inks.Lit : inks.Past, 0f, fading, ref v));
            }
        }

        // The train: its head where the clock has it, a trail as long as the way it came the last tenth of a second.
        MetroRoute on = plan.Routes[onRoute];
        MetroPiece at0 = on.Pieces.FindLast(p => p.S0 <= along) ?? on.Pieces[0];
        float into = Math.Clamp((float)along - at0.S0, 0f, at0.Len);
        Vector2 head = ToView(at0.Point(into), ref v), way = Vector2.Normalize(at0.Tangent(into) * v.flip);
        float rad = MetroTrain * v.unit;
        float trail = wasOn == onRoute ? MathF.Min((float)(along - behind) * v.unit / 2f, MetroStep * v.unit) : 0f;
        trail = MathF.Max(trail, 0f);
        if (inks.Glow > 0f)
            v.output.Add(MetroMark(head, rad * 10f, 6, new Vector4(rad, rad * 4f, 0f, 0f), inks.Now, default, default, inks.Glow * 0.6f, fading, ref v));
        var train = MetroMark(head - way * trail, rad * 4f, 5, new Vector4(trail, rad, rad * 2f, 0f), inks.Now, inks.Now, default, inks.Glow, fading, ref v);
        train.Stretch = new Vector2(trail + rad * 4f, rad * 4f);
        train.Angle = MathF.Atan2(way.Y, way.X);
        v.output.Add(train);

        // The names: those ahead quiet in the next ink, the one sung now turning bold and larger, those behind in the past ink.
        for (int r = 0; r <= last; r++)
        {
            MetroRoute route = plan.Routes[r];
            for (int i = 0; i < route.At.Length && route.S[i] <= drawn[r]; i++)
            {
                int word = route.First + i;
                bool current = word == clock.Index, past = word < clock.Index;
                float bold = current ? Math.Clamp((float)((at - words[word].Start) / MetroFaceChange), 0f, 1f) : 0f;
                float size = route.Scale[i] * (1f + (MetroSung - 1f) * bold);
                var stop = new MetroStopScope { i = i, named = word > clock.Index ? 1f : (float)((at - words[word].Start) / 0.3) };
                var name = new MetroNameScope
                {
                    route = route, ink = current ? inks.Now : past ? inks.Past : inks.Next, px = size * v.unit,
                    slide = new Vector2(0f, route.Side < 0 ? -0.35f : 0.35f), alpha = (current ? 1f : past ? 0.75f : 0.45f) * fading,
                };
                AddStationName(Face.W400, route.Regular[i], size, 1f - bold, ref v, ref stop, ref name);
                AddStationName(Face.W700, route.Bold[i], size, bold, ref v, ref stop, ref name);
            }
        }
        return output;
    }

    /// <summary>One of Metro's shapes (LyricsFx.Metro): its mode, its numbers and its inks, on a square of the half size given.</summary>
    Draw MetroMark(Vector2 centre, float half, int mode, Vector4 fx, Vector3 ink, Vector3 barInk, Vector3 barText, float bar, float alpha, ref MetroViewScope a)
        => new()
        {
            Glyph = lineGlyph, Center = centre, Stretch = new Vector2(half), Ink = ink, BarInk = barInk, BarText = barText,
            Bar = bar, Shadow = a.shadow, Alpha = alpha, Glow = mode, Effect = 18f, Fx = fx,
        };

    /// <summary>A piece of track: drawn up to <paramref name="drawn"/> along its route, in the passed ink up to
    /// <paramref name="passed"/>, faded in over <paramref name="lead"/> pixels from the route's start.</summary>
    void MetroTrackPiece(MetroPiece piece, float drawn, float passed, Vector3 ink, Vector3 passedInk, float lead, float alpha, ref MetroViewScope a)
    {
        if (drawn <= piece.S0) return;
        float stroke = MetroHalfLine * a.unit, pad = stroke * 3f + 4f;
        var d = MetroMark(default, 0f, piece.Arc ? 2 : 1, new Vector4(piece.S0, piece.Len, drawn, passed) * a.unit, ink, passedInk, default, 0f, alpha, ref a);
        d.Stroke = stroke;
        d.Size = lead;
        if (!piece.Arc)
        {
            Vector2 from = ToView(piece.A, ref a), to = ToView(piece.B, ref a);
            d.Center = (from + to) / 2f;
            d.Angle = MathF.Atan2(to.Y - from.Y, to.X - from.X);
            d.Stretch = new Vector2(piece.Len * a.unit / 2f + pad, pad);
        }
        else
        {
            // Mirrored, a bend starts at the opposite angle and turns the other way.
            d.Center = ToView(piece.C, ref a);
            d.Angle = a.flip.X < 0 ? MathF.PI - piece.A0 : piece.A0;
            d.Bar = piece.R * a.unit * MathF.Sign(piece.Sweep * a.flip.X);
            d.Stretch = new Vector2(piece.R * a.unit + pad);
        }
        a.output.Add(d);
    }

    /// <summary>
    /// The song's map, made once for its words and the view: each line a route, fitted from the tries that score
    /// best (the stations largest in the frame, the least over what the last shot showed), laid as track, and the
    /// camera's shots along it.
    /// </summary>
    MetroPlan MetroPlanFor(IReadOnlyList<LyricWord> words, float w, float h, double centre)
    {
        foreach (var known in metroPlans)
            if (known.Words == words && known.W == w && known.H == h && known.Centre == centre) return known;
        var plan = new MetroPlan { Words = words, W = w, H = h, F = MetroFont(w, h), Centre = centre };
        plan.FrameW = w * MetroFrameW / plan.F;
        plan.FrameH = h * MetroFrameH / plan.F;
        plan.Mirror = words.Any(x => MetroRightToLeft(x.Text));
        plan.LineOf = new int[words.Count];
        for (int i = 0; i < words.Count; i++)
        {
            if (i == 0 || words[i].Line != words[i - 1].Line) plan.Lines.Add((i, i));
            plan.Lines[^1] = (plan.Lines[^1].Item1, i + 1);
            plan.LineOf[i] = plan.Lines.Count - 1;
        }
        var fit = new FitScope { fw = plan.FrameW, fh = plan.FrameH };
        MetroRoute? last = null;
        foreach (var (first, end) in plan.Lines)
        {
            int n = end - first;
            var route = new MetroRoute { First = first, End = end, Text = new string[n], Regular = new float[n], Bold = new float[n], Scale = new float[n] };
            for (int i = 0; i < n; i++)
            {
                route.Text[i] = words[first + i].Text;
                route.Regular[i] = UnitWidth(route.Text[i], Face.W400);
                route.Bold[i] = UnitWidth(route.Text[i], Face.W700);
                // A name never takes more than half the frame's width, sung.
                route.Scale[i] = MathF.Min(1f, plan.FrameW / 2f / MathF.Max(route.Bold[i] * MetroSung, 0.01f));
            }
            var a = new MetroRouteScope
            {
                route = route, tries = [], line = plan.Routes.Count, n = n, tangent45 = MetroBendRadius * MathF.Tan(MathF.PI / 8f),
                start = last?.At[^1] ?? Vector2.Zero, before = last is null ? 0f : last.Bold[^1] * MetroSung * last.Scale[^1],
                prevSide = last?.Side ?? -1,
            };
            TryBar(0, ref a);
            if (a.prevSide == 0) TryBar(1, ref a);
            TrySide(MetroShape.Slope, ref a);
            TrySide(MetroShape.Drop, ref a);
            MetroTry? best = null;
            foreach (var attempt in a.tries)
            {
                (route.At, route.Side) = (attempt.At, attempt.Side);
                (attempt.Min, attempt.Max) = Reach(0, n - 1, ref a);
                Vector2 size = attempt.Max - attempt.Min;
                attempt.Zoom = MathF.Min(1f, MathF.Min(fit.fw / size.X, fit.fh / size.Y));
                // A seeded share keeps every line of a song from taking the one shape.
                attempt.Score = attempt.Zoom + 0.1f * Seeded(a.line, 40 + (int)attempt.Shape)
                    - (last is null ? 0f : MetroOverlap(attempt.Min, attempt.Max, last.LastMin, last.LastMax));
                if (best is null || attempt.Score > best.Score) best = attempt;
            }
            (route.Shape, route.Side, route.At, route.Min, route.Max) = (best!.Shape, best.Side, best.At, best.Min, best.Max);
            MetroTrack(route, best.Corners);
            MetroShots(plan, route, ref a, ref fit);
            plan.Routes.Add(route);
            last = route;
        }
        if (metroPlans.Count >= 4) metroPlans.RemoveAt(0);
        metroPlans.Add(plan);
        return plan;
    }

    /// <summary>The share of the box (min, max) that lies inside the other.</summary>
    static float MetroOverlap(Vector2 min, Vector2 max, Vector2 otherMin, Vector2 otherMax)
    {
        Vector2 both = Vector2.Max(Vector2.Min(max, otherMax) - Vector2.Max(min, otherMin), Vector2.Zero), own = max - min;
        return both.X * both.Y / MathF.Max(own.X * own.Y, 0.01f);
    }

    /// <summary>
    /// The route's track through its corners: straight runs, and at each corner a bend of MetroBendRadius (less
    /// where the runs beside it are short). The stations stand on the last run, so each one's distance along the
    /// track is the length less its way to the end.
    /// </summary>
    static void MetroTrack(MetroRoute route, List<Vector2> corners)
    {
        Vector2 from = corners[0];
        float s = 0f;
        for (int k = 1; k < corners.Count; k++)
        {
            Vector2 corner = corners[k];
            Vector2 into = corner - corners[k - 1], onto = k + 1 < corners.Count ? corners[k + 1] - corner : Vector2.Zero;
            float turn = onto == Vector2.Zero || into == Vector2.Zero ? 0f
                : MathF.Acos(Math.Clamp(Vector2.Dot(Vector2.Normalize(into), Vector2.Normalize(onto)), -1f, 1f));
            if (turn < 0.01f)
            {
                s = MetroRun(route, from, corner, s);
                from = corner;
                continue;
            }
            Vector2 din = Vector2.Normalize(into), dout = Vector2.Normalize(onto);
            float t = MathF.Min(MetroBendRadius * MathF.Tan(turn / 2f), MathF.Min(into.Length(), onto.Length()) / 2f);
            float radius = t / MathF.Tan(turn / 2f);
            // y runs down, so a positive cross turns clockwise on screen and the centre is on the right of the way in.
            bool clockwise = din.X * dout.Y - din.Y * dout.X > 0f;
            Vector2 start = corner - din * t, centreAt = start + (clockwise ? new Vector2(-din.Y, din.X) : new Vector2(din.Y, -din.X)) * radius;
            s = MetroRun(route, from, start, s);
            var bend = new MetroPiece
            {
                Arc = true, C = centreAt, R = radius, A0 = MathF.Atan2(start.Y - centreAt.Y, start.X - centreAt.X),
                Sweep = clockwise ? turn : -turn, S0 = s, Len = radius * turn,
            };
            route.Pieces.Add(bend);
            s += bend.Len;
            from = corner + dout * t;
        }
        route.Length = s;
        route.S = route.At.Select(p => s - Vector2.Distance(p, route.At[^1])).ToArray();
    }

    /// <summary>A straight run from a to b, starting s along the route; gives the distance at its end.</summary>
    static float MetroRun(MetroRoute route, Vector2 a, Vector2 b, float s)
    {
        float length = Vector2.Distance(a, b);
        if (length > 0.001f) route.Pieces.Add(new MetroPiece { A = a, B = b, S0 = s, Len = length });
        return s + length;
    }

    /// <summary>
    /// The camera's shots along a route: a shot opens as the train leaves for the first station and for each
    /// one that would not fit the frame with those since, and frames all the stations it holds, at the zoom their
    /// reach allows (not under MetroZoomLeast). The route keeps its last shot and that shot's box.
    /// </summary>
    static void MetroShots(MetroPlan plan, MetroRoute route, ref MetroRouteScope a, ref FitScope fit)
    {
        int from = 0;
        for (int i = 0; i < route.At.Length; i++)
        {
            if (i > from && !FitsInLand(from, i, ref a, ref fit)) from = i;
            (Vector2 min, Vector2 max) = Reach(from, i, ref a);
            Vector2 size = max - min;
            var shot = new MetroShot(MetroDepart(plan, route.First + from), (min + max) / 2f,
                Math.Clamp(MathF.Min(fit.fw / size.X, fit.fh / size.Y), MetroZoomLeast, 1f));
            if (i > from) plan.Shots[^1] = shot;
            else plan.Shots.Add(shot);
            (route.LastMin, route.LastMax) = (min, max);
        }
        route.LastShot = plan.Shots.Count - 1;
    }
}
