using Needle.Rendering.Glow;

namespace Needle.Glow;

/// <summary>
/// Whether a glow frame goes to the screen: a frame the same as the one showing is left out when the budget skips same
/// frames, and once both it and the one showing are settled the glow may sleep.
/// </summary>
public static class GlowSameFrame
{
    public static GlowFrameStep Next(bool skipSame, GlowFrame? shown, bool shownSettled, ref GlowFrame frame, bool settled)
    {
        // Without a frame showing, or with the budget drawing every frame, it always goes out.
        if (!skipSame || shown is not { } before || before != frame) return GlowFrameStep.Present;
        return settled && shownSettled ? GlowFrameStep.Sleep : GlowFrameStep.LeaveOut;
    }
}
