/*
 * Looks up UI strings from .resw files embedded in this assembly. Get walks from the requested
 * culture through its parents, falls back to en-US, and finally returns the key itself. Each
 * culture's table is parsed once and cached by name, ignoring case. A culture with no resource is
 * cached as null, so it is not probed again. The tables dictionary also serves as the lock for the
 * en-US key list.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;

namespace Needle.Localization;

public static class Strings
{
    private static string[]? keys;

    /// <summary>
    /// For example, "de-AT" tries "de-AT", then "de", then the invariant culture (whose table is
    /// always null), then en-US, and otherwise returns the key unchanged.
    /// </summary>
    public static string Get(string key, CultureInfo? culture = null)
    {
        var target = culture ?? CultureInfo.CurrentUICulture;
        while (true)
        {
            if (Table(target.Name) is { } t && t.TryGetValue(key, out var hit)) return hit;
            // The invariant culture's parent is itself, so without this break the loop would never
            // end.
            if (target.Equals(CultureInfo.InvariantCulture)) break;
            target = target.Parent;
        }

        return Table("en-US") is { } en && en.TryGetValue(key, out var fallback) ? fallback : key;
    }

    /// <summary>
    /// The string itself comes from CurrentUICulture, while numbers and dates in the arguments are
    /// formatted with CurrentCulture.
    /// </summary>
    public static string Format(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>
    /// Returns the en-US key names in file order, computed on the first call and reused afterwards;
    /// if the resource is absent, the list is empty.
    /// </summary>
    public static IReadOnlyList<string> Keys()
    {
        lock (tables)
        {
            if (keys is { }) return keys;
            var asm = typeof(Strings).Assembly;
            // Tries the backslash form of the resource name first, then the forward-slash form.
            using var stream = asm.GetManifestResourceStream("Needle.Strings.en-US\\Resources.resw")
                               ?? asm.GetManifestResourceStream("Needle.Strings.en-US/Resources.resw");
            return keys = stream is null ? []
                : [.. XDocument.Load(stream).Root!.Elements("data").Select(d => (string)d.Attribute("name")!)];
        }
    }

    // satellite cultures come straight from the embedded .resw
    private static Dictionary<string, string>? Table(string culture)
    {
        // The empty name is the invariant culture, which has no file; it returns null without
        // caching.
        if (culture.Length == 0) return null;
        lock (tables)
        {
            if (tables.TryGetValue(culture, out var cached)) return cached;
            var asm = typeof(Strings).Assembly;
            using var stream = asm.GetManifestResourceStream($"Needle.Strings.{culture}\\Resources.resw")
                               ?? asm.GetManifestResourceStream($"Needle.Strings.{culture}/Resources.resw");
            // ToDictionary throws if a file repeats a name, and a data element without a value
            // maps to "".
            return tables[culture] = stream is null ? null
                : XDocument.Load(stream).Root!.Elements("data").ToDictionary(d => (string)d.Attribute("name")!,
                    d => (string?)d.Element("value") ?? "");
        }
    }

    /// <summary>
    /// Takes the segment between the prefix and the first separator, yielding one entry per
    /// matching resource.
    /// </summary>
    internal static IEnumerable<string> Cultures() =>
        typeof(Strings).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("Needle.Strings.", StringComparison.Ordinal))
            .Select(n => n["Needle.Strings.".Length..].Split('\\', '/')[0]);

    private static readonly Dictionary<string, Dictionary<string, string>?> tables =
        new(StringComparer.OrdinalIgnoreCase);
}
