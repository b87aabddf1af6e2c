using System.Globalization;

namespace Needle.ScreenSaver;

/// <summary>What Needle.scr asks and is answered with — the same (by two readers).</summary>
public static class ScreenSaverProtocol
{
    public const string TrayWindowClass = "Needle.Tray"; // the running Needle's tray window class
    public const string Message = "Needle.ScreenSaver";
    /// <summary>
    /// wParam values of the one registered message. They must stay distinct, since the receiver
    /// tells requests apart by this value alone.
    /// </summary>
    public const int Configure = 2; // wParam
    public const int HostShown = 3;
    public const int HostGone = 4;
    public const int HostFailed = 5;

    public const string HostArg = "--screen-saver-host";
    public const string SettingsArg = "--screen-saver-settings"; // Needle.exe's sign for "you were asked"

    /// <summary>How long the host has to get the window up before calling it a failure.</summary>
    public static readonly TimeSpan HostWait = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan HostEndWait = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan MusicWait = TimeSpan.FromSeconds(2);

    public const string HostLog = "needle-screensaver";

    /// <summary>
    /// How long Needle.scr stays up from its start so Windows' own lock can come: the system's
    /// grace period (ScreenSaverGracePeriod, in seconds, held to 0–600) and one second more.
    /// Five seconds when the value is absent or not a number.
    /// </summary>
    public static TimeSpan LockHold(object? registryValue)
    {
        // A DWORD value arrives as int and a string value as string; any other type, or none,
        // gives 5. For example, 5 gives 6 s, "-3" is held to 0 and gives 1 s, 900 is held to 600
        // and gives 601 s, and null gives 6 s.
        var seconds = registryValue switch
        {
            int i => i,
            string s when long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) => n,
            _ => 5L
        };

        return TimeSpan.FromSeconds(Math.Clamp(seconds, 0, 600) + 1);
    }

    public const string GraceKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    public const string GraceValue = "ScreenSaverGracePeriod";

    /// <summary>The event the host sets once Needle Lock is up, named per user.</summary>
    public static string ShownEvent(string userSid) => @"Local\Needle.ScreenSaver.Shown." + userSid;

    /// <summary>The event the host sets once Needle Lock has gone, named per user.</summary>
    public static string GoneEvent(string userSid) => @"Local\Needle.ScreenSaver.Gone." + userSid;

    /// <summary>Needle.scr's pid, when the launch names it; 0 when it can't be read; null otherwise.</summary>
    public static int? HostPid(IReadOnlyList<string> args)
    {
        // The first match wins, case-insensitively. NumberStyles.None rejects a sign, so "-1" or a
        // missing number gives 0. That keeps a host launch with an unreadable pid apart from no
        // host launch at all.
        for (var i = 0; i < args.Count; i++)
            if (string.Equals(args[i], HostArg, StringComparison.OrdinalIgnoreCase))
                return i + 1 < args.Count && int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid) ? pid : 0;
        return null;
    }

    /// <summary>Where Needle.exe is put so the window comes up on the screen-saver desktop, not the default one.</summary>
    public static string? DesktopPath(string? station, string? desktop)
        => !string.IsNullOrEmpty(station) && !string.IsNullOrEmpty(desktop) && !station.Contains('\\') && !desktop.Contains('\\')
            ? station + @"\" + desktop
            : null;

    /// <summary>Windows' screen-saver desktop, by either name it has had.</summary>
    public static bool IsScreenSaverDesktop(string? desktopName)
        => string.Equals(desktopName, "Screen-saver", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(desktopName, "ScreenSaver", StringComparison.OrdinalIgnoreCase);
}

/// <summary>How Windows asks a .scr to behave.</summary>
public enum ScreenSaverKind { Show, Preview, Configure, Password, Unknown }

/// <summary>
/// Window is 0 whenever no handle came with the call, and always 0 for Show and Unknown.
/// </summary>
public readonly record struct ScreenSaverAsk(ScreenSaverKind Kind, long Window);

public static class ScreenSaverArgs
{
    /// <summary>
    /// Windows' call (/s /c /p /l /a) or the same with a dash (-s -c -p -l -a). A window
    /// handle after /p, /l, /c or /a rides along, in the same argument or the next.
    /// </summary>
    public static ScreenSaverAsk Parse(IReadOnlyList<string> args)
    {
        // A run with no argument at all is taken as a request for settings.
        if (args.Count == 0)
            return new(ScreenSaverKind.Configure, 0);

        var first = args[0].Trim();
        // Anything shorter than two characters, or not starting with a slash or dash, is Unknown;
        // "/" alone is Unknown too.
        if (first.Length < 2 || (first[0] != '/' && first[0] != '-'))
            return new(ScreenSaverKind.Unknown, 0);

        // Only the second character picks the kind. The handle may follow it after ':', '=' or
        // spaces, so "/c:1234" gives 1234; a bare "/p" takes the next argument, as in "/p" "5678".
        var rest = first[2..].TrimStart(':', '=', ' ');
        if (rest.Length == 0 && args.Count > 1)
            rest = args[1].Trim();
        // No sign or spaces are allowed, and a handle that fails to parse becomes 0 rather than an
        // error.
        var parsed = long.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out var handle);

        return first[1] switch
        {
            's' or 'S' => new(ScreenSaverKind.Show, 0),
            'l' or 'L' or 'p' or 'P' => new(ScreenSaverKind.Preview, parsed ? handle : 0),
            'c' or 'C' => new(ScreenSaverKind.Configure, parsed ? handle : 0),
            'a' or 'A' => new(ScreenSaverKind.Password, parsed ? handle : 0),
            _ => new(ScreenSaverKind.Unknown, 0)
        };
    }
}
