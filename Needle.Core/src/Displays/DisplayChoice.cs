/*
 * Maps a stored display setting to the display ids to use; the setting is one of four fixed words
 * or a display's id or key. Find matches by id, then by key, then by the model part of a Windows
 * device key when exactly one display has it. Resolve falls back to the main display, or the first
 * display, when nothing matches. Ordered and Labels sort displays by position and give them
 * distinct names.
 */
using Needle.Storage;

namespace Needle.Displays;

// 表示器の外から見える名前

public static class DisplayChoice
{
    public const string Main = "primary";
    public const string Mouse = "cursor";
    public const string All = "all";
    public const string WithIsland = "island";

    /// <summary>
    /// Any non-empty value other than the four fixed words names one particular display.
    /// </summary>
    public static bool IsMonitor(string choice) => !string.IsNullOrEmpty(choice) && choice is not (Main or Mouse or All or WithIsland);

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static string ValueOf(DisplayInfo d) => d.Key.Length > 0 ? d.Key : d.Id;

    public static DisplayInfo Find(string value, IReadOnlyList<DisplayInfo> displays)
    {
        if (string.IsNullOrEmpty(value)) return null;
        // 古い設定は DOS 名で書かれているので、そのままなら取りこぼさない
        var direct = displays.FirstOrDefault(x => Same(x.Id, value)) ?? displays.FirstOrDefault(x => x.Key.Length > 0 && Same(x.Key, value));
        if (direct != null) return direct;
        // DOS 名は差し直すたびに変わるので、模型と印だけが同じ装置を見分けの証しにする
        var model = ModelOf(value);
        if (model.Length == 0) return null;
        var same = displays.Where(x => Same(ModelOf(x.Key), model)).ToList();
        // Two connected displays of the same model are ambiguous, so neither is returned.
        return same.Count == 1 ? same[0] : null;
    }

    // Windows の表示器の印は DISPLAY#模型#つなぎ元#何回目か で、模型だけが差し替えても変わらない
    public static string ModelOf(string key)
    {
        var p = key.Split('#');
        // E.g. "DISPLAY#ABC123#x#1" gives ABC123; fewer than three parts or a first part not
        // ending in DISPLAY gives empty.
        return p.Length >= 3 && p[0].EndsWith("DISPLAY", StringComparison.OrdinalIgnoreCase) && p[1].Length > 0 ? p[1] : "";
    }

    // 選び方をその場所に直す

    public static IReadOnlyList<string> Resolve(string choice, IReadOnlyList<DisplayInfo> displays, string underPointer = null, IReadOnlyList<string> island = null)
    {
        if (displays.Count == 0) return [];
        var main = (displays.FirstOrDefault(d => d.Main) ?? displays[0]).Id;
        switch (choice)
        {
            case All:
                // 居るすべての板へ向かう
                return [main, .. displays.Where(d => !Same(d.Id, main)).Select(d => d.Id)];
            case Mouse:
                // いま指している板がなければ表示器へ戻るだけで、手を出さない
                return [underPointer is {} id && Find(id, displays) is {} d ? d.Id : main];
            case WithIsland:
                {
                    // 動くものの映る先はつなぎ替えると変わるので、狙いが残らなくなった表示器は外す
                    var kept = (island ?? Array.Empty<string>()).Select(id => Find(id, displays)?.Id).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // Ids are de-duplicated case-insensitively; if no island id resolves, only the
                    // main display is returned.
                    return kept.Count > 0 ? [.. kept!] : [main];
                }
            default:
                // 見つからない値（消した表示器を指したままの設定など）も表示器へ戻う
                return [Find(choice, displays)?.Id ?? main];
        }
    }

    /// <summary>表示器を並ぶ順に直した一覧</summary>
    public static IReadOnlyList<DisplayInfo> Ordered(IEnumerable<DisplayInfo> displays) => displays.OrderBy(d => d.Left).ThenBy(d => d.Top).ThenBy(d => d.Id, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>並ぶ順に直した一覧に添える名前</summary>
    /// <remarks>名前を付けていない窓はいくつ居ても「名前のない窓」という同じ名前になるので、見分けが付くよう通し番号を足す。</remarks>
    public static IReadOnlyList<string> Labels(IReadOnlyList<DisplayInfo> ordered, string builtIn, string numbered)
    {
        var names = ordered.Select((d, i) =>
        {
            var own = d.Name.Trim();
            return own.Length > 0 ? own : d.BuiltIn ? builtIn : string.Format(numbered, i + 1);
        }).ToList();
        // Repeated names get their 1-based position added, e.g. two displays named Screen at
        // positions 1 and 3 become Screen (1) and Screen (3).
        return names.Select((n, i) => names.Count(x => x == n) > 1 ? $"{n} ({i + 1})" : n).ToList();
    }

    /// <summary>印が同じか</summary>
    public static bool SameList(IReadOnlyList<DisplayInfo> a, IReadOnlyList<DisplayInfo> b) => a is not null && b is not null && a.SequenceEqual(b);
}
