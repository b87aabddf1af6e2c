using Needle.Diagnostics;
using Needle.Updates;
using Velopack;
using Velopack.Sources;

namespace Needle.App
{
  /// <summary>Clears away the old copies but not the one that's only part way through.</summary>
  /// <remarks>
  /// Velopack's clean goes through every file in the packages folder apart from the copy
  /// about to be used, and the part file is in that folder too. UpdatePackages decides
  /// which files go, so the part for the next try is kept.
  /// </remarks>
  internal sealed class NeedleUpdateManager : UpdateManager
  {
    public NeedleUpdateManager(IUpdateSource source, UpdateOptions options)
      : base(source, options)
    {
    }

    protected override void CleanPackagesExcept(string assetToKeep)
    {
      var dir = Locator.PackagesDir;
      // With no packages folder to look at, Velopack's own clean is used.
      if (dir is null || !Directory.Exists(dir))
      {
        base.CleanPackagesExcept(assetToKeep);
        return;
      }

      // Only file names are compared, because the list below holds file names.
      var keep = assetToKeep is { } keeping ? Path.GetFileName(keeping) : "";

      // What "extra" means is decided by UpdatePackages.ToDelete.
      var present = Directory.EnumerateFiles(dir).Select(Path.GetFileName).OfType<string>().ToList();

      // Tells ToDelete whether the package to keep is really there. If it isn't, a download is
      // still under way, and its part file and base package are kept.
      var had = assetToKeep is not null && File.Exists(assetToKeep);

      foreach (var name in UpdatePackages.ToDelete(present, keep, had))
      {
        try
        {
          // Each delete stands alone, so a file that is locked doesn't stop the rest from being
          // cleaned.
          File.Delete(Path.Combine(dir, name));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
          // Whatever couldn't be deleted now is tried again on a later clean.
          Needle.Diagnostics.Log.Warn($"update: couldn't delete {name} ({UpdateDownloader.Say(e)})");
        }
      }

      if (!had)
      {
        Needle.Diagnostics.Log.Info("update: kept " + (UpdatePackages.Base(present, keep) ??
                                    "no base package") + " and the part downloaded for the next try");
      }
    }
  }
}
