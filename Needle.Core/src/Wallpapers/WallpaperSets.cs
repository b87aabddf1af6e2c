namespace Needle.Wallpapers;

using Needle.Storage;

/// <summary>What a set of monitor pictures amounts to.</summary>
public static class WallpaperSets
{
   /// <returns>The one picture every set and every other monitor shows; null when they differ, when that picture is blank, or when either list is empty.</returns>
   public static string? OneForAll(IReadOnlyDictionary<string, string> pictures, IReadOnlyList<(string Monitor, string Picture)> sets)
   {
      // With no sets or no monitors there is no common picture to report.
      if (sets.Count == 0 || pictures.Count == 0)
      {
         return null;
      }
      var picture = sets[0].Picture;
      // Every set must name the same picture as the first one, compared through NeedleData.Same.
      if (string.IsNullOrWhiteSpace(picture) || sets.Any(s => !NeedleData.Same(s.Picture, picture)))
      {
         return null;
      }
      foreach (var (monitor, value) in pictures)
      {
         // A monitor without a set must already show that picture. Sets {A: x} over monitors {A:
         // y, B: x} give x, but B showing z gives null.
         if (!sets.Any(s => string.Equals(s.Monitor, monitor, StringComparison.OrdinalIgnoreCase)) && !NeedleData.Same(value, picture))
         {
            return null;
         }
      }
      return picture;
   }
}
