using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Needle.Updates;

/// <summary>One published release.</summary>
public sealed record NeedleRelease
{
    /// <summary>The dotted version, for example "1.0.17".</summary>
    [JsonPropertyName("version")] public string Version { get; init; } = "0";

    [JsonPropertyName("build")] public int Build { get; init; }

    /// <summary>YYYY-MM-DD. The day the release was published.</summary>
    [JsonPropertyName("date")] public string Date { get; init; }

    /// <summary>Where the zip is downloaded from.</summary>
    [JsonPropertyName("url")] public string Url { get; init; }

    /// <summary>The zip, in bytes.</summary>
    [JsonPropertyName("size")] public long? Size { get; init; }

    /// <summary>The zip's checksum.</summary>
    [JsonPropertyName("sha256")] public string? Sha256 { get; init; }

    /// <summary>A dotted version; absent means no stated limit.</summary>
    [JsonPropertyName("minimumSystem")] public string? MinimumSystem { get; init; }

    [JsonPropertyName("highlights")] public List<Highlight> Highlights { get; init; } = [];

    /// <summary>What is new, a sentence per entry.</summary>
    [JsonPropertyName("added")] public List<string> Added { get; init; } = [];

    /// <summary>What went wrong and was fixed, a sentence per entry.</summary>
    [JsonPropertyName("fixed")] public List<string>? Fixed { get; init; }

    /// <summary>The full history.</summary>
    public const string Changelog = "https://app-site.example/changelog.html";

    /// <summary>Added and fixed, in the order they are offered in: what is new first.</summary>
    [JsonIgnore]
    public IEnumerable<string> Changes => Added.Concat((Fixed ?? []).Select(f => "Fixed: " + f));

    /// <summary>
    /// The bullets actually shown: the added/fixed lines when there are any,
    /// otherwise the highlights.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> OfferLines
    {
        get
        {
            // Blank entries are dropped. A fixed entry already carries its "Fixed: " prefix at
            // this point, so it is never blank.
            var changes = Changes.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            if (changes.Count > 0) return changes;

            // Used only when there are no changes. A title alone shows in bold, a text alone shows
            // plain, and both give "**Title**: text". Symbol is not shown.
            return Highlights
                .Where(h => !string.IsNullOrWhiteSpace(h.Title) || !string.IsNullOrWhiteSpace(h.Text))
                .Select(h => string.IsNullOrWhiteSpace(h.Title)
                    ? h.Text.Trim()
                    : string.IsNullOrWhiteSpace(h.Text)
                        ? "**" + h.Title.Trim() + "**"
                        : "**" + h.Title.Trim() + "**: " + h.Text.Trim())
                .ToList();
        }
    }

    /// <summary>
    /// A sentence about part of the app, with the name of it in bold.
    /// </summary>
    public sealed record Highlight(
        [property: JsonPropertyName("symbol")] string Symbol,
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("text")] string Text);

    public static NeedleRelease? Parse(string json)
    {
        try
        {
            // Only JsonException is caught. Any other exception from deserializing reaches the
            // caller.
            return JsonSerializer.Deserialize<NeedleRelease>(json, ReleaseJson.Default.NeedleRelease);
        }
        catch (JsonException)
        {
            // A malformed feed reads as no release rather than an error.
            return null;
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, ReleaseJson.Default.NeedleRelease);

    /// <summary>
    /// The release this build ships, read from the copy beside the app.
    /// </summary>
    public static NeedleRelease? Bundled()
    {
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "WhatsNew.json");
        // A missing file gives null, the same as a malformed one.
        return System.IO.File.Exists(path) ? Parse(System.IO.File.ReadAllText(path)) : null;
    }

    /// <summary>
    /// True when the version recorded by the run before this one is older
    /// than the current one; with no recorded version, whether the user was
    /// welcomed.
    /// </summary>
    public static bool JustUpdated(string? lastRun, string current, bool welcomed)
        => lastRun is null ? welcomed : Compare(lastRun, current) < 0;

    /// <summary>
    /// Whether the one-time What's New sheet is shown: only just after an
    /// update, and only for the release that is running. Within the same
    /// minor line it is shown only when the release contains additions.
    /// </summary>
    public static bool ShowsWhatsNew(string? lastRun, string current, bool welcomed, NeedleRelease? release)
    {
        // Keeps the first two parts, so "1.0.17" gives "1.0". Empty parts are dropped first, so
        // "1..2" gives "1.2".
        string Minor(string v) => string.Join('.', v.Split('.', StringSplitOptions.RemoveEmptyEntries).Take(2));

        // The release must name the running version exactly as a string, so "1.1" does not match
        // "1.1.0" here even though Compare calls them equal.
        if (release is null || release.Version != current) return false;
        // Within one minor line, a release with no additions shows nothing: 1.0.16 to 1.0.17 with
        // only fixes stays silent, while 1.0.x to 1.1.0 always reaches JustUpdated. The lastRun !=
        // current test is on raw strings, so "1.0" and "1.0.0" count as different here.
        if (lastRun is not null && Minor(lastRun) == Minor(current) && lastRun != current
            && (release.Added is not { Count: > 0 })) return false;
        // With no recorded version, the welcomed flag decides.
        return JustUpdated(lastRun, current, welcomed);
    }

    /// <summary>
    /// Whether this release may be offered to a machine with that operating system,
    /// which is what 'MinimumSystem' says. Absent means no stated limit.
    /// </summary>
    public bool RunsOn(Version system)
        => string.IsNullOrWhiteSpace(MinimumSystem) || Compare(MinimumSystem, $"{system.Major}.{system.Minor}.{Math.Max(system.Build, 0)}") <= 0;

    /// <summary>
    /// -1, 0 or 1. Dotted numbers compare part by part, and a missing trailing
    /// part is zero, so Compare("1.1", "1.1.0") is 0. '-' separates parts as
    /// well, and a part that is not a number counts as 0.
    /// </summary>
    public static int Compare(string a, string b)
    {
        // '-' splits too and non-numbers become 0, so "1.2-beta" gives [1, 2, 0]. An empty string
        // still yields one empty part, read as [0].
        static int[] Parts(string v) => [.. v.Split('.', '-').Select(p => int.TryParse(p, out var n) ? n : 0)];

        var (pa, pb) = (Parts(a), Parts(b));
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // A missing trailing part counts as zero, so for "1.1" against "1.1.0" the third step
            // compares 0 with 0.
            var cmp = (i < pa.Length ? pa[i] : 0).CompareTo(i < pb.Length ? pb[i] : 0);
            if (cmp != 0) return cmp;
        }
        return 0;
    }
}
