namespace Needle.Wallpapers;

using Needle.Storage;

/// <summary>The wallpaper Needle has just put up, so reads shortly after the set show it rather than the picture it replaced while the engine catches up.</summary>
/// <remarks>
/// Within SettlingMs of the set, for a monitor it covers, an empty read or a read of one of the pictures
/// it replaced shows the set's path; any other read is taken as it is. After SettlingMs the read is always taken.
/// </remarks>
public sealed record OwnWallpaperSet(string Path, string? Monitor, string[] Before, long AtMs)
{
   public const long SettlingMs = 15000;

   /// <summary>Whether the set covers this monitor - a set without a monitor covers all of them.</summary>
   public bool Covers(string? monitor) => this.Monitor is null || (monitor is not null && string.Equals(this.Monitor, monitor, StringComparison.OrdinalIgnoreCase));

   /// <summary>What to show for the monitor given what was read from it.</summary>
   /// <returns>The set's path while the read is empty or still one of the replaced pictures, otherwise the read.</returns>
   public string Seen(string read, string? monitor, long nowMs)
   {
      // The absolute difference also accepts a clock reading slightly before AtMs. Outside the
      // 15000 ms window, or on a monitor the set does not cover, the read stands.
      if (!this.Covers(monitor) || Math.Abs(nowMs - this.AtMs) > SettlingMs)
      {
         return read;
      }
      // An empty read during the window is taken to mean the engine has not reported yet.
      if (read.Length == 0)
      {
         return this.Path;
      }
      if (NeedleData.Same(read, this.Path))
      {
         return read;
      }
      // A read that is neither the set's picture nor one it replaced means the picture changed
      // elsewhere, so it is shown at once.
      if (!this.Before.Any(b => NeedleData.Same(read, b)))
      {
         return read;
      }
      return this.Path;
   }
}
