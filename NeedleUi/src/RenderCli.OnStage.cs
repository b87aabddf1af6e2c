namespace Needle.Ui;

internal static partial class RenderCli
{
    /// <summary>What a sweep of poses said, line by line.</summary>
    private struct SweepLog { public List<string> lines; }

    /// <summary>What a probe of one surface said, line by line.</summary>
    private struct ProbeLog { public List<string> lines; }

    /// <summary>The general snapshot run: every pose of the mini app, on one off-screen stage.</summary>
    static Task RenderSnapshots(string folder) => OnStage(folder, stage => MiniApp(stage, folder));

    /// <summary>The now-playing card's poses, or only its sale poses.</summary>
    static Task NowPlaying(string folder, bool saleOnly) => OnStage(folder, stage => RunAsync(stage, folder, saleOnly));

    static async Task OnStage(string folder, Func<Stage, Task> shots)
    {
        Directory.CreateDirectory(folder);
        var stage = new Stage();
        try
        {
            await stage.Ready();
            await shots(stage);
        }
        finally { stage.Close(); }
    }
}
