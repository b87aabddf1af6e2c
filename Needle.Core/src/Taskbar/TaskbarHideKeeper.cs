namespace Needle.Taskbar;

/// <summary>
/// Switches Windows' taskbar auto-hide on while asked, keeping the preference from before in the
/// memory so it is put back after, and noticing when the person turned auto-hide off in Windows.
/// </summary>
public sealed class TaskbarHideKeeper(IAutoHide bar, IAutoHideMemory memory)
{
    /// <summary>The auto-hide bit of the taskbar's state.</summary>
    private const int AutoHide = 1;

    /// <summary>Windows would not take auto-hide at the last apply.</summary>
    public bool Refused { get; private set; }

    public HideOutcome Apply(bool want)
    {
        var state = bar.State;
        if (state is not { } now) return HideOutcome.NotYet;
        var on = (now & AutoHide) != 0;
        if (!want)
        {
            Refused = false;
            if (memory.Before is not { } before) return on ? HideOutcome.LeftAsIs : HideOutcome.Nothing;
            if (!on)
            {
                memory.Before = null;
                return HideOutcome.Nothing;
            }
            if (!bar.Set(before)) return HideOutcome.Refused;
            memory.Before = null;
            return HideOutcome.Restored;
        }
        if (on)
        {
            Refused = false;
            return HideOutcome.Nothing;
        }
        if (memory.Before is not null)
        {
            // We had switched it on, and it is off now: turned off in Windows.
            memory.Before = null;
            return HideOutcome.TurnedOff;
        }
        memory.Before = now;
        if (!bar.Set(now | AutoHide))
        {
            memory.Before = null;
            Refused = true;
            return HideOutcome.Refused;
        }
        Refused = false;
        return HideOutcome.Hidden;
    }

    /// <summary>Whether auto-hide is on now, or null when there is no taskbar to ask.</summary>
    public bool? Noticed() => bar.State is { } now ? (now & AutoHide) != 0 : null;
}
