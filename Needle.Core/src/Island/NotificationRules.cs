using Needle.Settings;

namespace Needle.Island;

/// <summary>Which notifications the Island may present, and how their text is shaped — shared by both ends.</summary>
public static class NotificationRules
{
    public const int MaxText = 200;

    /// <summary>The gate, in one place: the switches, the owner noise gate, quiet moments, the lock.</summary>
    public static bool Shows(NeedleSettings s, IslandNotification n, bool locked, bool quiet, bool demo = false) =>
        s.Island && (s.IslandNotifications || demo) && !locked && !quiet && !Own(n.AppId);

    /// <summary>Needle's own notifications never show — the inverse of OwnerFilter for everyone else.</summary>
    public static bool Own(string appId) => appId.Contains("Needle", StringComparison.OrdinalIgnoreCase);

    /// <summary>First non-empty line becomes Sender, the rest (joined with spaces) the Text — capped, cut clean.</summary>
    public static (string sender, string text)? Lines(IReadOnlyList<string> lines, bool withText)
    {
        // Lines that collapse to nothing are dropped before choosing the sender, so a blank first
        // line never becomes the title.
        var ls = lines.Select(OneLine).Where(l => l.Length > 0).ToList();
        // Null means no visible content at all; callers get no notification rather than an empty
        // title.
        if (ls.Count == 0) return null;
        var text = withText ? string.Join(" ", ls.Skip(1)) : "";
        if (text.Length > MaxText)
            text = text[..(char.IsHighSurrogate(text[MaxText - 1]) ? MaxText - 1 : MaxText)].TrimEnd() + "…";
        return (ls[0], text);
    }

    static string OneLine(string s)
    {
        var b = new System.Text.StringBuilder(s.Length);
        var gap = false;
        foreach (var c in s)
            if (char.IsWhiteSpace(c) || char.IsControl(c))
                gap = b.Length > 0;
            else
            {
                if (gap) { b.Append(' '); gap = false; }
                b.Append(c);
            }
        return b.ToString();
    }

    /// <summary>Sample notifications for Settings' demo button — flow through the native host's own queue.</summary>
    public static IslandNotification[] Demo =>
    [
        new("Demo.Messages", "Messages", "Maya Rivera", "Are we still on for 8? I found the record you were looking for"),
        new("Demo.Mail", "Mail", "Daniel Ortiz", "Contract draft attached — have a look when you can"),
        // Same app and sender as the first: demonstrates the one-toast-per-thread rule (updates in place).
        new("Demo.Messages", "Messages", "Maya Rivera", "Bringing it anyway"),
    ];
}
