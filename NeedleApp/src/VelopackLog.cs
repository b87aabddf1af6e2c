using Needle.Diagnostics;
using Velopack.Locators;
using Velopack.Logging;

namespace Needle.App
{
  /// <summary>Passes Velopack's own messages on to the application log.</summary>
  internal sealed class VelopackLog : IVelopackLogger
  {
    static bool added;

    /// <summary>Adds the logger once, if Velopack's locator has been set.</summary>
    public static void Add()
    {
      // Not locked. Add is meant to be called from one thread at a time.
      if (added)
        return;

      // Set before trying, so a locator that throws is tried once only and the warning isn't
      // logged again.
      added = true;
      try
      {
        // Without this check, Current can throw when no locator has been set up.
        if (VelopackLocator.IsCurrentSet)
          VelopackLocator.Current.AddLogger(new VelopackLog());
      }
      catch (Exception e) when (e is InvalidOperationException or NotSupportedException)
      {
        Diagnostics.Log.Warn("update: Velopack's log isn't heard (" + e.Message + ")");
      }
    }

    public void Log(VelopackLogLevel logLevel, string message, Exception? exception)
    {
      // Trace and Debug are left out.
      if (logLevel < VelopackLogLevel.Information)
        return;

      try
      {
        // Kept to one line of the log, and a null message is written as nothing.
        var text = "velopack: " + (message ?? "").ReplaceLineEndings(" ");
        if (exception is not null)
          text += " (" + UpdateDownloader.Say(exception) + ")";

        // Paths in Velopack's messages are scrubbed like the rest of the log.
        text = LogScrub.Paths(text);

        // Critical counts as Error, since it is any level from Error up.
        if (logLevel >= VelopackLogLevel.Error)
          Diagnostics.Log.Error(text);
        else if (logLevel == VelopackLogLevel.Warning)
          Diagnostics.Log.Warn(text);
        else
          Diagnostics.Log.Info(text);
      }
      catch (Exception)
      {
        // A line that can't be written isn't a reason for the update to stop.
      }
    }
  }
}
