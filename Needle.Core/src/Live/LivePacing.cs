namespace Needle.Live;

// A frame's worth of work can take longer than the frame: GPU hitch, thermal throttle, OS compositor stall.
// The frame loop counts time in whole intervals, so a frame that came in late is answered by drawing extra
// frames to stay with the ideal schedule — four misses in a row is four 45 fps frames before the next to land
// early, every one of it on top of the shaders already competing for the GPU, every one of it burning it harder.
//
// A late draw is only ever a single frame: the loop pulls back to "the next frame due", that pull stays legal for
// at most one frame, and a miss of a whole period re-bases the schedule to now. Frames come out exactly as long
// as they did before — only the pile-up is gone.
public static class LivePacing
{
    // the frames owed for this one, and where the next one is due from on
    public static (long Frames, long Ideal) Next(long shown, long ideal, long period, long interval)
    {
        // A non-positive period becomes 1 so the division below never fails.
        period = Math.Max(1, period);
        // Zero means no schedule yet; more than a period late re-bases to the shown time.
        if (ideal == 0 || shown - ideal > period) ideal = shown;
        var next = ideal + Math.Max(1, interval);
        // a frame lands late when it overshoots the due moment by no more than half an interval; any later and
        // the next one lands early instead, so there is never a frame to make up
        var frames = Math.Max(1, (long)Math.Ceiling((next - period / 2d - shown) / period));
        return (frames, next);
    }
}
