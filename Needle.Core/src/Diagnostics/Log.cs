/*
 * Appends timestamped, level-tagged lines to a log file in the logs folder, or writes only to the
 * console when ConsoleOnly is set. It also turns an exception into a short location taken from its
 * stack trace. Writes go through one lock. A file over 1 MiB is rolled to .1.log before the next
 * append. LogScrub replaces the user folder name in Windows user paths.
 */
using Needle.Storage;

namespace Needle.Diagnostics;

public static class Log
{
    static readonly object gate = new();

    public static string FileName { get; set; } = "needle";

    static string? folder;

    public static string Folder => folder ??= NeedleData.LogsFolder;

    const long MaxBytes = 1 << 20;

    /// <summary>
    /// Method prefixes of throw and async plumbing frames; Where skips frames starting with these
    /// to name the first frame of real code.
    /// </summary>
    static readonly string[] helpers = ["WinRT.ExceptionHelpers.", "ABI.", "System.ThrowHelper.", "System.Runtime.ExceptionServices.", "System.Runtime.CompilerServices.", "System.Threading.Tasks."];

    public static void Info(string text) => Write("info", text);

    public static void Warn(string text) => Write("warn", text);

    public static void Warn(string text, Exception e) => Write("warn", $"{text}: {e.Message.ReplaceLineEndings(" ")} ({Where(e)})");

    public static void Error(string text, Exception? e = null) => Write("error", e is null ? text : $"{text}: {e.GetType().Name}: {e.Message}");

    public static string Where(Exception e) => Where(e is System.Runtime.InteropServices.COMException com ? $"{e.GetType().Name} 0x{com.HResult:X8}" : e.GetType().Name, e.StackTrace);

    internal static string Where(string type, string? stack)
    {
        var frames = (stack ?? "").Split('\n').Select(Frame).OfType<(string Method, string Page)>().ToList();
        if (frames.Count == 0) return type;

        var found = frames.FirstOrDefault(f => !helpers.Any(h => f.Method.StartsWith(h, StringComparison.Ordinal)));
        // If every frame is a helper, FirstOrDefault yields the default tuple with both parts
        // null, so the top frame is used.
        var (method, page) = found.Method is null && found.Page is null ? frames[0] : found;
        var text = $"{type} at {page}";

        // When the chosen frame is outside the Needle namespace, the first Needle frame is added,
        // e.g. "IOException at File.Open from Store.Save:42".
        if (!Own(method) && frames.FirstOrDefault(f => Own(f.Method)) is { Method: not null } ours) text += $" from {ours.Page}";

        return text;
    }

    static bool Own(string method) => method.StartsWith("Needle.", StringComparison.Ordinal);

    static (string Method, string Page)? Frame(string line)
    {
        line = line.Trim();
        var sp = line.IndexOf(' ');
        var paren = line.IndexOf('(');
        if (sp < 0 || paren < sp) return null;

        var method = line[(sp + 1)..paren];
        var at = method.IndexOf('[');
        if (at >= 0) method = method[..at];
        if (method.Length == 0) return null;

        var parts = new List<string>();
        var inside = false;
        foreach (var p in method.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            // A compiler-generated part such as <Load>d__5 adds Load once, and after it the state
            // machine's MoveNext part is dropped.
            if (p.StartsWith('<'))
            {
                var name = p.TrimStart('<');
                var close = name.IndexOf('>');
                if (close >= 0) name = name[..close];

                if (name.Length > 0 && (parts.Count == 0 || parts[^1] != name)) parts.Add(name);
                inside = true;
            }
            else if (!inside || p != "MoveNext") parts.Add(p);
        }

        var page = string.Join('.', parts.TakeLast(2));
        var colon = line.LastIndexOf(':');
        if (colon > line.LastIndexOf(')') && line[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries) is [_, {} no] && no.All(char.IsAsciiDigit)) page = $"{page}:{no}";

        return (method, page);
    }

    public static bool ConsoleOnly { get; set; }

    static void Write(string level, string text)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} {text}";

        if (ConsoleOnly)
        {
            Console.WriteLine(line);
            return;
        }

        lock (gate)
        {
            // An IOException while creating, rolling or appending drops the line instead of
            // reaching the caller.
            try
            {
                Directory.CreateDirectory(Folder);

                var file = Path.Combine(Folder, FileName + ".log");
                if (File.Exists(file) && new FileInfo(file).Length > MaxBytes) Roll(file);

                File.AppendAllText(file, line + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }
    }

    static void Roll(string file)
    {
        string Older(int n) => Path.Combine(Folder, $"{FileName}.{n}.log");

        File.Delete(Older(2));
        if (File.Exists(Older(1))) File.Move(Older(1), Older(2));
        File.Move(file, Older(1));
    }
}

public static partial class LogScrub
{
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<root>[A-Za-z]:[\\/]Users[\\/])[^\\/:*?""<>|\r\n]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex UserFolder();

    /// <summary>
    /// Replaces the folder after a drive's Users directory, so C:\Users\name\Documents becomes
    /// C:\Users\%USERNAME%\Documents; null or empty text is returned unchanged.
    /// </summary>
    public static string? Paths(string? text) => string.IsNullOrEmpty(text) ? text : UserFolder().Replace(text, "${root}%USERNAME%");
}
