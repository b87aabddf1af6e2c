namespace Needle.Lock;

/// <summary>The idle times Needle Lock offers on the Lock screen page, in minutes; 0 is off.</summary>
public static class NeedleLockOptions
{
    public static readonly int[] IdleMinutes = [0, 5, 10, 30];
}
