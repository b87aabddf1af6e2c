using Needle.Live;

namespace Needle.Lock;

// The lock screen's backdrop: a backing of glass in one of three grades — Liquid (clear),
// Frosted, or Dark. A licence that does not open everything stays clear whatever was chosen.
public static class LockGlasses
{
  /// <summary>
  /// Liquid comes first as the default and the fallback for anything unrecognised.
  /// </summary>
  public static readonly string[] All = ["liquid", "frosted", "dark"];

  // The stored value as read from the file; anything unrecognised is clear.
  public static string Parse(string? raw) => raw is "frosted" or "dark" ? raw : "liquid";

  // Locked unless the licence opens everything — no matter what is stored.
  public static bool Locked(string glass, string licenceStatus) =>
    Parse(glass) != "liquid" && !LiveCatalog.AllOpen(licenceStatus);

  // The glass drawn: clear while the feature is locked, whatever value the file holds.
  public static string Drawn(string glass, string licenceStatus) =>
    Locked(glass, licenceStatus) ? "liquid" : Parse(glass);
}
