namespace Needle.Launch;

/// <summary>What a start opens by itself, and when.</summary>
public static class StartKinds
{
    /// <summary>How long after the start the opening window comes, so the island is up first.</summary>
    public static readonly TimeSpan OpenAfter = TimeSpan.FromSeconds(1.5);

    /// <summary>Whether this start opens a window: a start by hand or a restart does; a start at login, the
    /// screen-saver host and a tool hand-off stay quiet.</summary>
    public static bool Opens(StartKind start) => start is StartKind.Manual or StartKind.UpdateRestart or StartKind.Restart;

    /// <summary>The show an opening asks for: the code sheet when the licence does not allow use, the welcome
    /// before it has been seen, else the mini window.</summary>
    public static string Opening(bool allowed, bool welcomed) => !allowed ? "code" : !welcomed ? "welcome" : "mini.show";
}
