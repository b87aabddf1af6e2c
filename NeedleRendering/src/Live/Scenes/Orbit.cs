using System;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Needle.Live;
using Vortice.Direct3D11;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// The orbit painting (LiveOrbit.jpg): the sunrise seen from 400 km up. Any change in it comes from the music. The
/// clouds and the city lights scintillate. The clouds change shape slowly, as in a slowed timelapse, and the ground
/// turns under the camera. The green airglow line just over the limb ripples along its arc and brightens a little with
/// the middle. The sunrise glow at the sun and along the thin rim of the atmosphere brightens with the kick and the
/// bass. The painting's storm cells flash with lightning: on a kick or a beat, and on their own at a trickle. A flash
/// can be a run of up to four strokes.
/// </summary>
public sealed class Orbit : LivePainting
{
    private const int Slots = 8, MaxStrokes = 4;
    // the painting's camera
    private const float Focal = 1.1574f, Pitch = 21.425f * MathF.PI / 180f, Roll = -3.379f * MathF.PI / 180f,
        Depth = 6771f / 6371f, Shape = 2688f / 1520f,
        Zoom = 1.025f;               // the picture drawn larger, so the sides of it never come on
    private const double Swing = 0.0016,   // how far the orbit carries the camera towards the sun (km ÷ radius: 10/6371)
        SwingPeriod = 3.5 * 60;            // and its period in seconds
    private static readonly Vector4 Subject = new(0.67f, 0.40f, 0.985f, 0.75f);   // the Earth's own corners on the picture (left, top, right, bottom)
    // where each storm is, in the picture (the painting's own cells)
    private static readonly Vector2[][] Storms =
    [
        [new(0.477f, 0.762f), new(0.493f, 0.751f), new(0.489f, 0.738f), new(0.464f, 0.746f), new(0.505f, 0.762f)],
        [new(0.475f, 0.864f), new(0.501f, 0.870f)],
        [new(0.615f, 0.833f), new(0.581f, 0.836f), new(0.599f, 0.825f), new(0.627f, 0.841f), new(0.587f, 0.851f)],
        [new(0.682f, 0.888f), new(0.670f, 0.886f), new(0.670f, 0.899f), new(0.669f, 0.922f), new(0.645f, 0.914f)],
        [new(0.874f, 0.917f), new(0.889f, 0.886f), new(0.852f, 0.872f), new(0.846f, 0.891f), new(0.903f, 0.875f)],
        [new(0.852f, 0.751f), new(0.812f, 0.736f), new(0.908f, 0.733f), new(0.856f, 0.714f), new(0.837f, 0.722f)],
        [new(0.717f, 0.670f), new(0.690f, 0.693f), new(0.697f, 0.680f), new(0.693f, 0.667f), new(0.708f, 0.691f)],
        [new(0.615f, 0.541f), new(0.612f, 0.522f), new(0.584f, 0.543f), new(0.633f, 0.549f), new(0.614f, 0.564f)],
        [new(0.944f, 0.804f), new(0.952f, 0.793f), new(0.920f, 0.786f), new(0.944f, 0.817f), new(0.943f, 0.783f)],
        [new(0.429f, 0.801f), new(0.411f, 0.820f), new(0.420f, 0.814f)]
    ];

    public static LiveScene Make(LiveGpu gpu) => new Orbit(gpu);

    public override FilmLook Look => base.Look with { Glow = 0.5f, GlowFrom = 0.7f };

    private readonly Random random = new(26112026);
    private readonly ID3D11Buffer uniforms;
    private readonly Flash[] flashes = Enumerable.Range(0, Slots).Select(_ => new Flash()).ToArray();
    private readonly int[] active = { 4, 5, 1 };                     // the storms most often picked right now
    private float nextStorm = 20, nextAmbient = 2.5f, pending = -1, aspect = 16f / 9f, sinceFlash = 10;
    private int pendingStorm;
    private double clock, swing, clouds, airglow;
    private float bass, bassAverage, middle, top, flare;
    private float swell, breath;                                         // the sunrise (the glow by the limb) and its slow build with the middle
    private int beats;

    private Orbit(LiveGpu gpu) : base(gpu, "orbit", "LiveOrbit.jpg", Source, "orbit_fragment")
        => uniforms = gpu.Constants<Uniforms>();

    /// <summary>Whether a place on the picture is on the screen, away from its edges</summary>
    private bool Seen(Vector2 at)
    {
        var a = PictureAspect;                                   // the picture's shape, as the shader takes it
        // The picture's drawn size on the screen, in picture units: the axis where the screen is
        // relatively wider keeps 1 and the other shrinks, e.g. a 21:9 screen against a 2688/1520
        // picture gives (1, 0.758).
        var drawn = aspect > a ? new Vector2(1, a / aspect) : new Vector2(aspect / a, 1);
        var c = new Vector2(Subject.X, Subject.Y); var s = new Vector2(Subject.Z, Subject.W);
        // The subject's centre is pulled towards the screen middle but kept so the subject's
        // corners stay within the drawn window; this must match painting_window, or storms would
        // be picked that the shader crops off.
        var middle = Vector2.Min(Vector2.Max(new Vector2(0.5f), s - drawn * 0.5f), c + drawn * 0.5f);   // the same rule as the shader's painting_window: where the picture sits on the screen
        if (s.X - c.X > drawn.X) middle.X = (c.X + s.X) * 0.5f;                                  // a subject wider (or taller) than the screen: its middle
        if (s.Y - c.Y > drawn.Y) middle.Y = (c.Y + s.Y) * 0.5f;
        // Kept so the drawn window never leaves the picture, whatever the subject's clamp gave.
        middle = Vector2.Clamp(middle, drawn * 0.5f, Vector2.One - drawn * 0.5f);
        // Zoom shrinks the window the shader samples, so the half-extent is divided by it too; the
        // 0.02 keeps a flash from landing right at a screen edge.
        var view = drawn * (0.5f / Zoom) - new Vector2(0.02f);                  // half the shader's orbit_cover framing, less a margin by the screen's edges
        return Math.Abs(at.X - middle.X) < view.X && Math.Abs(at.Y - middle.Y) < view.Y;
    }

    public override void Step(LiveLevels levels, float dt)
    {
        var frames = Frames(dt);
        // Levels are capped at 1.3 so one loud spike cannot drive the followers, and everything
        // built on them, past that range.
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), 0.94f, frames);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), 0.96f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), 0.90f, frames);

        var beat = 0f;
        // A beat counts once per new beat number, so a beat that is held over several frames
        // strikes only on its first.
        if (levels.Beats != beats) { beat = levels.BeatStrength * 0.5f; beats = levels.Beats; }
        // The slow bass average is the baseline a kick is measured against; its rate scales with
        // frames, so it moves the same over time whatever the frame rate.
        bassAverage += (bass - bassAverage) * MathF.Min(1, 0.02f * frames);
        // A kick is bass more than 5% over its average, scaled and sharpened by the power 1.2,
        // plus any fresh beat, capped at 1.3; e.g. bass 0.6 over an average 0.4 gives
        // (0.18·2.4)^1.2 ≈ 0.37.
        var kick = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + beat);
        // The flare before this frame's kick, to catch the frame where it first crosses 0.3.
        var recent = flare;
        flare = MathF.Max(flare * MathF.Pow(0.90f, frames), kick);       // a kick's glow (~10 frames at full)
        var swellTarget = 0.3f * bass + 0.85f * flare;                   // the sunrise with the kick and the bass: swelling at once, fading slowly
        // The swell rises at rate 6 per second and falls at 0.9, so the glow jumps with a kick and
        // lingers after it; the rate is capped at 1 so a long frame cannot overshoot.
        swell += (swellTarget - swell) * MathF.Min(1, dt * (swellTarget > swell ? 6 : 0.9f));
        breath += (middle - breath) * MathF.Min(1, dt * 0.8f);           // the middle's slow build
        sinceFlash += dt;
        // A held kick crosses 0.3 only once, so it strikes once, not every frame it stays over.
        if (beat > 0 || flare * Reaction > 0.3f && recent * Reaction <= 0.3f)   // a beat, or the start of a kick
            if (sinceFlash > 0.2f)                                       // not again right after the last one
            {
                sinceFlash = 0;
                // Kept in 0.2–1.4 so even a faint trigger gives a visible flash and a huge one
                // stays bounded.
                var kicked = Math.Clamp(MathF.Max(flare, beat) * Reaction, 0.2f, 1.4f);
                // Only some triggers strike, more as Reaction grows; at Reaction 3.5 or more every
                // trigger strikes.
                if (random.NextSingle() < MathF.Min(1, 0.3f + 0.2f * Reaction))
                {
                    var storm = PickStorm();
                    Strike(storm, 0.7f + 0.45f * kicked);
                    // Only one follow-up waits at a time; it lands 60–240 ms later on the same
                    // storm.
                    if (kicked > 1.1f && pending < 0) { pending = 0.06f + 0.18f * random.NextSingle(); pendingStorm = storm; }
                }
            }

        // a great kick gets a second flash of the same storm a moment later
        if (pending >= 0 && (pending -= dt) < 0) Strike(pendingStorm, 0.8f);

        // and on its own at a trickle, a little faster with the middle of the sound
        if ((nextAmbient -= dt * Speed) < 0)
        {
            // An exponential wait (mean about 4.5 s, the 0.95 keeping the log finite and the
            // longest wait near 14.7 s) on top of a 1.2 s minimum, shortened by up to a factor 1 +
            // 0.5·middle·Reaction.
            nextAmbient = (1.2f - 4.5f * MathF.Log(1 - 0.95f * random.NextSingle())) / (1 + 0.5f * middle * Reaction);
            Strike(PickStorm(), 0.55f + 0.3f * random.NextSingle());
        }

        if ((nextStorm -= dt * Speed) < 0)                               // the storms come round again, one after the other
        {
            nextStorm = 15 + 20 * random.NextSingle();
            // One active slot is swapped for any storm, which may repeat one already active.
            active[random.Next(active.Length)] = random.Next(Storms.Length);
        }

        // Age is capped at 100 so an idle flash's float never grows without bound; 100 is far past
        // any End.
        foreach (var f in flashes) f.Age = MathF.Min(100, f.Age + dt);
        // All phases wrap, keeping float precision in the shader; 4096 matches the shader's
        // twinkle rates, which are whole turns in 4096 s.
        swing = (swing + dt * Speed) % SwingPeriod;                     // the orbit's swing: the camera is carried a little towards the sun and back once every SwingPeriod
        clouds = (clouds + dt * Speed) % 4096;                          // the timelapse: the picture's clouds change shape slowly as they go
        airglow = (airglow + dt * Speed * (1 + 0.6 * middle * Reaction)) % 4096;   // the airglow's ripples the same, a little quicker with the middle of the sound
        clock = (clock + dt * Speed) % 4096;
        Time = (float)clock;
    }

    /// <summary>Which storm to strike: one of the active ones three times out of four, else any, as long as it is on the screen</summary>
    private int PickStorm()
    {
        // Up to eight tries at a storm on the screen; each tests only the storm's first cell.
        for (var tries = 0; tries < 8; tries++)
        {
            var i = random.NextSingle() < 0.75f ? active[random.Next(active.Length)] : random.Next(Storms.Length);
            if (Seen(Storms[i][0])) return i;
        }
        // After eight misses, storm 4 is used whether seen or not.
        return 4;   // nothing seen: this one
    }

    /// <summary>Strike from the slot that went out longest ago: a point on one of the storm's cells, and a run of one to four strokes there</summary>
    private void Strike(int storm, float power)
    {
        var f = flashes[0];
        // The slot with the largest time since its End; on a tie the earliest slot wins.
        foreach (var g in flashes) if (g.Age - g.End > f.Age - f.End) f = g;         // the one gone out longest ago
        // If even that one is still lit, the strike is dropped rather than cutting a live flash
        // short.
        if (f.Age < f.End) return;                                                   // and none of them has gone out yet
        var cells = Storms[storm];
        // The square root spreads points evenly over the disc's area; the 0.6 flattens it
        // vertically.
        var angle = random.NextSingle() * MathF.PI * 2; var d = 0.004f * MathF.Sqrt(random.NextSingle());    // anywhere over the cell, more towards its middle than its edge
        var uv = cells[random.Next(cells.Length)] + new Vector2(MathF.Cos(angle) * d, MathF.Sin(angle) * d * 0.6f);
        // A point past the limb gives no ground, and the slot is left untouched.
        if (Ground(uv) is not Vector3 place) return;                                 // past the limb: no flash
        var in_cloud = Vector3.Normalize(place);
        // Crossing with a random vector gives a direction tangent to the sphere at the strike
        // point.
        var along = Vector3.Cross(in_cloud, new Vector3(random.NextSingle() - 0.5f, random.NextSingle() - 0.5f, random.NextSingle() - 0.5f));
        f.Where = in_cloud;
        f.Crawl = Vector3.Normalize(along) * (0.0006f + 0.001f * random.NextSingle());  // a stroke wanders along the cloud a little
        f.Radius = (0.0011f + 0.0012f * random.NextSingle()) * (0.85f + 0.2f * power);   // bigger for a bigger kick
        f.Power = power; f.Age = 0;
        var r = random.NextSingle();                                                 // how many strokes: one, two, three or four
        // Strokes: one 25%, two 35%, three 25%, four 15%.
        f.Count = r < 0.25f ? 1 : r < 0.6f ? 2 : r < 0.85f ? 3 : MaxStrokes;
        var at = 0f;
        for (var i = 0; i < f.Count; i++)
        {
            f.Strokes[i] = at;
            f.Strength[i] = i == 0 ? 1 : 0.45f + 0.5f * random.NextSingle();         // the later strokes at ~45–95% of the first
            // Strokes start 50–250 ms apart, so a four-stroke run lasts up to 0.75 s before its
            // 0.6 s decay.
            at += 0.05f + 0.2f * random.NextSingle();
        }
    }

    /// <summary>The flash's brightness now (each stroke its own decay curve) and the latest stroke that has started</summary>
    private static (float power, int stroke) Brightness(Flash f)
    {
        var value = 0f; var stroke = 0;
        for (var i = 0; i < f.Count; i++)
        {
            var a = f.Age - f.Strokes[i];
            // Strokes start in time order, so the first not yet started ends the loop.
            if (a < 0) break;
            stroke = i;                                                     // the latest one struck has started
            // Each stroke rises linearly over 8 ms, then decays with a 55 ms time constant;
            // overlapping strokes add.
            value += f.Strength[i] * (a < 0.008f ? a / 0.008f : MathF.Exp(-(a - 0.008f) / 0.055f));   // snapping on, then thinning away
        }
        // While a run still has strokes to come, a faint 0.12 glow keeps it from going dark
        // between them.
        if (f.Count > 0 && f.Age < f.Strokes[f.Count - 1]) value += 0.12f;  // a glow between the strokes of a run
        return (f.Power * value, stroke);
    }

    /// <summary>Where the camera's ray at a screen point meets the ground (a sphere of one Earth radius below the camera), from the Earth's centre (x right, y up, z ahead), or null where it passes over the rim</summary>
    private static Vector3? Ground(Vector2 uv)
    {
        // The same camera as the shader's orbit_ray; changes here must be matched there or flashes
        // land off their cells.
        var q = new Vector2((uv.X - 0.5f) * Shape, 0.5f - uv.Y);
        var x = MathF.Cos(Roll) * q.X - MathF.Sin(Roll) * q.Y; var y = MathF.Sin(Roll) * q.X + MathF.Cos(Roll) * q.Y;
        var d = Vector3.Normalize(new Vector3(x, MathF.Cos(Pitch) * y - MathF.Sin(Pitch) * Focal, MathF.Sin(Pitch) * y + MathF.Cos(Pitch) * Focal));
        // Ray against the unit sphere centred Depth below the camera: b is the distance to the
        // closest approach and disc the squared half-chord.
        var b = -Depth * d.Y; var disc = b * b - (Depth * Depth - 1);
        // The nearer hit, moved from the camera to the Earth's centre; b > 0 rejects rays pointing
        // away.
        return disc > 0 && b > 0 ? d * (b - MathF.Sqrt(disc)) + new Vector3(0, Depth, 0) : null;
    }

    public override unsafe void Draw(in LiveDraw draw)
    {
        var uniform = new Uniforms
        {
            View = new Vector4(draw.Aspect, PictureAspect, Time, Reaction),
            Music = new Vector4(flare, bass, middle, top),
            Turn = new Vector4((float)(Swing * Math.Sin(swing / SwingPeriod * 2 * Math.PI)), (float)clouds, (float)airglow, 0),
            Sun = new Vector4(swell, breath, bass, 0)
        };
        for (var k = 0; k < Slots; k++)
        {
            var f = flashes[k];
            var (power, stroke) = Brightness(f);
            var at = f.Where + f.Crawl * stroke;
            uniform.Flashes[k * 8] = at.X; uniform.Flashes[k * 8 + 1] = at.Y; uniform.Flashes[k * 8 + 2] = at.Z;
            uniform.Flashes[k * 8 + 3] = f.Radius;
            uniform.Flashes[k * 8 + 4] = power;
        }
        Gpu.Set(uniforms, in uniform);
        DrawPicture(in draw, uniforms);
    }

    public override void Dispose()
    {
        uniforms.Dispose();
        base.Dispose();
    }

    // ---- flashes ----

    private sealed class Flash
    {
        public int Count;                                                // strokes this run, one to four
        public readonly float[] Strokes = new float[MaxStrokes];         // when each stroke starts, seconds since the flash did
        public readonly float[] Strength = new float[MaxStrokes];
        public Vector3 Where = Vector3.UnitY;                            // the point on the sphere it strikes at
        public Vector3 Crawl;                                            // how far the strokes wander along the cloud
        public float Radius, Power, Age = 100;                           // its size, power and age (well past at first: not lit)
        /// <summary>
        /// With no strokes yet, End is 0, so the initial Age 100 reads as long gone out.
        /// </summary>
        public float End => Count > 0 ? Strokes[Count - 1] + 0.6f : 0;   // seconds — the decay after the last stroke
    }

    // ---- uniforms ----

    private unsafe struct Uniforms
    {
        public Vector4 View;            // aspect, the picture's aspect, clock, reaction
        public Vector4 Music;           // the sound's levels
        public Vector4 Turn;            // the orbit's angle now, the cloud timelapse's, the airglow's
        public Vector4 Sun;             // the sunrise
        /// <summary>
        /// Two float4 per slot, matching the shader's flashes[16]: point and radius, then power in
        /// the x of the second.
        /// </summary>
        public fixed float Flashes[Slots * 8];   // the lightning: for each flash, its point and size, then its brightness
    }

    // ---- shader ----

    private const string Source = LiveShaders.Fullscreen + LiveShaders.VoxelNoise + LivePainting.Shared + """
        cbuffer OrbitU : register(b0) {
            float4 view, music, turn, sun;
            float4 flashes[16];
        };

        // The painting's camera (Orbit's constants): 400 km above a sphere of one Earth radius, its focal length in
        // the picture's heights, pitched 21.425° down and rolled -3.379°; the picture's width for its height.
        static const float Focal = 1.1574;
        static const float2 Pitch = float2(0.930897, 0.365283);
        static const float2 Roll = float2(0.998261, -0.058940);
        static const float Depth = 1.0627845;
        static const float Shape = 1.7684211;
        // how far below level the horizon lies from there (acos(1 / Depth))
        static const float Dip = 0.345446;
        static const float3 Centre = float3(0.0, -1.0627845, 0.0);
        // the orbit's axis: the camera flies level, square to the right of where it looks (towards the sunrise), so
        // the ground turns under it about this line through the Earth's centre
        static const float3 Axis = float3(0.0, 0.0, 1.0);
        // where the sun is, just under the horizon at the right (the painting's brightest point, 0.944, 0.521)
        static const float3 SunWay = float3(0.559047, -0.347092, 0.752990);
        static const float Zoom = 1.025;
        static const float4 Subject = float4(0.67, 0.40, 0.985, 0.75);

        // the screen's uv to the picture's: as painting_cover, the picture drawn Zoom times larger round the same middle
        float2 orbit_cover(float2 screen) {
            float2 middle, size;
            painting_window(view.x, view.y, Subject, middle, size);
            size /= Zoom;
            return middle + (screen - 0.5) * size;
        }

        // the camera's ray through a place on the picture (x right, y up, z ahead and level)
        float3 orbit_ray(float2 uv) {
            float2 q = float2((uv.x - 0.5) * Shape, 0.5 - uv.y);
            float3 a = float3(Roll.x * q.x - Roll.y * q.y, Roll.y * q.x + Roll.x * q.y, Focal);
            return normalize(float3(a.x, Pitch.x * a.y - Pitch.y * a.z, Pitch.y * a.y + Pitch.x * a.z));
        }
        // and back: where a point the camera sees is on the picture
        float2 orbit_picture(float3 p) {
            float y1 = Pitch.x * p.y + Pitch.y * p.z, z1 = Pitch.x * p.z - Pitch.y * p.y;
            float u = Roll.x * p.x + Roll.y * y1, v = Roll.x * y1 - Roll.y * p.x;
            return float2(u / z1 * Focal / Shape + 0.5, 0.5 - v / z1 * Focal);
        }
        // a point from the Earth's centre turned by `angle` about the orbit's axis
        float3 orbit_turn(float3 p, float angle) {
            float s, c;
            sincos(angle, s, c);
            return p * c + cross(Axis, p) * s + Axis * dot(Axis, p) * (1.0 - c);
        }

        float4 orbit_fragment(FilmOut i) : SV_Target {
            float2 uv = orbit_cover(i.uv);
            float2 gx = ddx(uv), gy = ddy(uv);
            float clock = view.z, reaction = view.w;
            float top = music.w;
            float3 d = orbit_ray(uv);
            // how far below the limb the ray passes (radians; above it, less than nought)
            float below = -asin(d.y) - Dip;
            float b = -Depth * d.y, disc = b * b - (Depth * Depth - 1.0);
            float ground = disc > 0.0 && b > 0.0 ? 1.0 : 0.0;
            // The ground: the point the ray meets, turned back by the orbit's drift to where it was when the painting
            // was taken — that's what the painting shows of it. The drift fades out over the last pixels by the limb,
            // where the ground is too squeezed to see it and the painting's haze takes over.
            float3 p = d * (b - sqrt(max(disc, 0.0))) - Centre;
            float keep = smoothstep(0.004, 0.03, below) * ground;
            float3 p0 = orbit_turn(p, -turn.x * keep);
            float2 at = keep > 0.0 ? orbit_picture(p0 + Centre) : uv;
            // the clouds: what is lighter and cooler than the ground round it, away from the haze by the limb
            float3 m = pic.SampleLevel(ps, at, 3.5).rgb;
            float cloud = smoothstep(0.13, 0.26, painting_luma(m)) * smoothstep(-0.08, 0.0, m.b - m.r) * smoothstep(0.02, 0.05, below) * ground;
            // they change shape slowly as they go (over minutes, as a slowed timelapse shows them)
            float2 e = at * float2(9.0, 16.0) + liveDrift(turn.y, 0.05, 0.6);
            float2 warp = float2(noise(e), noise(e + 7.3)) - 0.5;
            float3 c = pic.SampleGrad(ps, at + warp * cloud * 0.002, gx, gy).rgb;

            // The city lights scintillate through the air: each small patch of light (three of the painting's pixels)
            // flickers at its own two rates, a little more near the limb, a little more with the top end. The rates are
            // whole turns in the clock's 4096 s, so the clock coming round never shows.
            float3 blur = pic.SampleLevel(ps, at, 3.0).rgb;
            float lit = saturate((painting_luma(c) - painting_luma(blur) - 0.03) * 5.0) * saturate((c.r - c.b) * 4.0) * ground;
            float h = liveHash(int2(floor(at * float2(2688.0, 1520.0) / 3.0)));
            float r1 = (6.2831853 / 4096.0) * (2800.0 + floor(h * 5200.0));
            float r2 = (6.2831853 / 4096.0) * (4100.0 + floor(frac(h * 7.31) * 6100.0));
            float twinkle = 0.5 * sin(clock * r1 + h * 61.0) + 0.5 * sin(clock * r2 + h * 17.0);
            c *= 1.0 + lit * twinkle * (0.12 + 0.2 * exp(-max(below, 0.0) / 0.05)) * (1.0 + 0.6 * top * reaction);

            // The airglow (the green line over the limb, oxygen glowing 95 km up): its light ripples slowly along the
            // line, as the waves in the high air run through it, a little brighter with the middle of the sound.
            float green = saturate((c.g - max(c.r, c.b)) * 10.0) * (1.0 - ground);
            // (two sets of ripples running slowly along the line in opposite ways: where they meet it brightens and
            // fades in place, a shimmer, rather than the whole pattern sliding by)
            float along = atan2(d.x, d.z);
            float2 arc = float2(along * 38.0, below * 260.0);
            float ripple = fbm(arc + liveDrift(turn.z, 0.12, -1.5707963)) * 0.5 + fbm(arc * 1.7 + 11.3 + liveDrift(turn.z, 0.09, 1.5707963)) * 0.5;
            c *= 1.0 + green * ((ripple - 0.5) * 0.7 + 0.12 * sun.y * reaction);

            float3 colour = painting_unfilm(c);

            // The lightning: each flash lights a patch of cloud round its stroke's point on the sphere (so it is round
            // near the camera and flattened far off, as the ground is), brightest where the cloud tops are — the
            // painting's own light there, so the cloud's billows show in it — with a faint wider glow where the light
            // spreads through the deck, and a hot white middle where the stroke is, as a camera sees it, burnt out.
            // Bluish white; dimmer and softer through the thick air by the limb.
            float flash = 0.0, core = 0.0, spread = 0.0;
            [unroll] for (int k = 0; k < 8; k++) {
                float4 f = flashes[k * 2];
                float power = flashes[k * 2 + 1].x;
                float3 q = p0 - f.xyz;
                float dd = dot(q, q) / (f.w * f.w);
                flash += power * exp(-dd);
                core += power * exp(-dd * 5.0);
                spread += power * exp(-sqrt(dd) * 0.9);
            }
            // (only cloud catches it — what is light and cool round here, and not a city's warm light in it — so a flash
            // at a cloud's edge lights the cloud and not the clear ground beside it)
            float3 m2 = pic.SampleLevel(ps, at, 2.0).rgb;
            float deck = smoothstep(0.07, 0.18, painting_luma(m2)) * smoothstep(-0.06, 0.02, m2.b - m2.r);
            float tops = painting_luma(c) * saturate(1.0 - (c.r - c.b) * 5.0) * deck;
            float haze = 0.45 + 0.55 * smoothstep(0.02, 0.12, below);
            colour += (float3(0.76, 0.85, 1.0) * (flash * (tops * 3.2 + 0.03 * deck) + spread * 0.05 * (0.2 + cloud) * deck)
                     + float3(0.9, 0.95, 1.0) * core * (tops * 4.0 + 0.08 * deck)) * haze * ground;

            // The sunrise: the painting's own scattered light brightened — round the sun, and along the thin lit rim
            // of the atmosphere just over the limb, further along it the stronger the swell — with the kick and the bass,
            // and a little warm light past it so a strong beat spreads the glow.
            // (the lit rim is the low air right over the ground's edge: in the painting that is 5–12 mrad under the
            // camera's horizon, the airglow and the blue above it.) With or without music it also follows the orbit's
            // swing: carried 10 km towards the sun, the camera sees it a tenth of a degree higher — a fifth of the way
            // it still has to rise — so the glow grows a little, and wanes as the swing carries it back.
            float gamma = acos(clamp(dot(d, SunWay), -1.0, 1.0));
            float swell = sun.x * reaction;
            float rimBand = (below - 0.008) / 0.0045;
            float rim = exp(-rimBand * rimBand) * exp(-gamma / (0.22 + 0.2 * saturate(swell)));
            float halo = exp(-gamma / 0.04) * 0.75 + exp(-gamma / 0.12) * 0.25;
            colour *= 1.0 + (halo + rim * 0.8) * (0.08 * sun.z + 0.06 * sun.y * reaction + 0.6 * swell);
            colour += float3(1.0, 0.55, 0.22) * rim * swell * 0.3 + float3(1.0, 0.74, 0.45) * exp(-gamma / 0.05) * swell * 0.2;
            return float4(colour, 1.0);
        }
        """;
}
