using System.Numerics;
using Needle.Live;
using Vortice.Direct3D11;

namespace Needle.Rendering.Live.Scenes;

/// <summary>
/// A painting that stays as it was painted: its stars twinkle, and it brightens a little with the bass and
/// glows on a kick. The scenes below are each one picture on it.
/// </summary>
public abstract class StillPainting : LivePainting
{
    private readonly ID3D11Buffer uniforms;
    private readonly Vector4 subject;
    private double clock;
    private float bass, bassAverage, middle, top, flare;
    private int beats;

    // the cbuffer's order: view, music, then the picture's subject (its corners: left, top, right, bottom)
    private struct Uniforms { public Vector4 View, Music, Subject; }

    protected StillPainting(LiveGpu gpu, string unit, string file, Vector4 subject)
        : base(gpu, unit, file, Source, "still_fragment")
    {
        this.subject = subject;
        uniforms = gpu.Constants<Uniforms>();
    }

    /// <summary>
    /// Each level is held at 1.3 before it is followed, so one loud peak cannot carry the smoothed
    /// value far past its usual range.
    /// </summary>
    public override void Step(LiveLevels levels, float dt)
    {
        var frames = Frames(dt);
        LiveMath.Follow(ref bass, MathF.Min(levels.Bass, 1.3f), .94f, frames);
        LiveMath.Follow(ref middle, MathF.Min(levels.Mid, 1.3f), .96f, frames);
        LiveMath.Follow(ref top, MathF.Min(levels.Treble, 1.3f), .9f, frames);
        var beat = 0f;
        // Any change in the beat counter counts as one beat, and half its strength joins this
        // frame's kick. The first frame fires if the counter is already nonzero.
        if (levels.Beats != beats) { beat = levels.BeatStrength * .5f; beats = levels.Beats; }
        bassAverage += (bass - bassAverage) * MathF.Min(1f, .02f * frames);
        // Only bass more than 5% over its slow average kicks. For example, bass 0.5 over an
        // average of 0.4 gives (0.5 − 0.42) × 2.4 = 0.192, which raised to 1.2 is about 0.14.
        var kick = MathF.Min(1.3f, MathF.Pow(MathF.Max(0, bass - bassAverage * 1.05f) * 2.4f, 1.2f) + beat);
        // The flare loses a tenth per frame, counted in frames so the fade keeps its pace at any
        // frame rate, and it jumps at once to any bigger kick.
        flare = MathF.Max(flare * MathF.Pow(.9f, frames), kick);
        // The clock wraps at 4096 so the float handed on as Time stays small and keeps its
        // fraction.
        clock = (clock + dt * Speed) % 4096.0;
        Time = (float)clock;
    }

    public override void Draw(in LiveDraw draw)
    {
        var uniform = new Uniforms
        {
            View = new Vector4(draw.Aspect, PictureAspect, Time, Reaction),
            Music = new Vector4(flare, bass, middle, top),
            Subject = subject
        };
        Gpu.Set(uniforms, in uniform);
        DrawPicture(in draw, uniforms);
    }

    public override void Dispose()
    {
        uniforms.Dispose();
        base.Dispose();
    }

    private const string Source = LiveShaders.Fullscreen + LiveShaders.VoxelNoise + LivePainting.Shared + """
        cbuffer StillU : register(b0) {
            float4 view, music, subject;
        };

        float4 still_fragment(FilmOut i) : SV_Target {
            float2 uv = painting_cover(i.uv, view.x, view.y, subject);
            float3 c = pic.SampleLevel(ps, uv, 0.0).rgb;
            c = painting_stars(c, uv, view.z, 1.0, 0.6 + 0.4 * music.w * view.w);
            float3 colour = painting_unfilm(c);
            colour *= 1.0 + (0.06 * music.y + 0.25 * music.x) * view.w * saturate(painting_luma(c) * 2.0);
            return float4(colour, 1.0);
        }
        """;
}

public sealed class NightManhattan(LiveGpu gpu) : StillPainting(gpu, "manhattan", "LiveManhattan.jpg", new(0.1f, 0.1f, 0.9f, 0.9f));

public sealed class Meadow(LiveGpu gpu) : StillPainting(gpu, "meadow", "LiveMeadow.jpg", new(0.1f, 0.1f, 0.9f, 0.9f));

public sealed class NeonAlley(LiveGpu gpu) : StillPainting(gpu, "neonalley", "LiveNeonAlley.jpg", new(0.1f, 0.1f, 0.9f, 0.9f))
{
    public static LiveScene Make(LiveGpu gpu) => new NeonAlley(gpu);
}

public sealed class SakuraNight(LiveGpu gpu) : StillPainting(gpu, "sakura", "LiveSakura.jpg", new(0.1f, 0.1f, 0.9f, 0.9f))
{
    public static LiveScene Make(LiveGpu gpu) => new SakuraNight(gpu);
}

public sealed class KoiPond(LiveGpu gpu) : StillPainting(gpu, "koi", "LiveKoi.jpg", new(0.1f, 0.1f, 0.9f, 0.9f))
{
    public static LiveScene Make(LiveGpu gpu) => new KoiPond(gpu);
}
