namespace Needle.App.Desktop;

partial class DesktopFeature
{
    /// <summary>How often a deferred job looks again, and how many looks it waits at most.</summary>
    private static readonly TimeSpan QuietLook = TimeSpan.FromMilliseconds(250);
    private const int QuietLooks = 20;

    /// <summary>Runs heavy work once the desktop is quiet: while a scene is still coming in or changing style, the work
    /// waits (five seconds at most), so it takes no frames from the scene's own motion.</summary>
    public Task Quiet(Func<Task> work)
    {
        if (scenes.All(s => s.Settled)) return work();
        var done = new TaskCompletionSource();
        var timer = queue.CreateTimer();
        timer.Interval = QuietLook;
        int looks = 0;
        timer.Tick += async (_, _) =>
        {
            if (scenes.Any(s => !s.Settled) && ++looks < QuietLooks) return;
            timer.Stop();
            try { await work(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        };
        timer.Start();
        return done.Task;
    }
}
