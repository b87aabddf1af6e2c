using System;
using System.Collections.Generic;
using System.Globalization;

namespace Needle.ScreenSaver;

// The names, messages and arguments the tray program and the screen saver host share.
public static class ScreenSaverProtocol
{
  // How long a lock holds after the screen saver starts: the "ScreenSaverGracePeriod" seconds,
  // five when the value cannot be read, kept between zero and ten minutes, plus one second.
  public static TimeSpan LockHold(object? grace)
  {
    var seconds = grace switch
    {
      int value => value,
      string text when long.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) => value,
      _ => 5,
    };

    // Negative values count as zero and large ones as 600 seconds, so a value of 5 holds for 6
    // seconds.
    return TimeSpan.FromSeconds(Math.Clamp(seconds, 0, 600) + 1);
  }

  public const string TrayWindowClass = "Needle.Tray";
  public const string Message = "Needle.ScreenSaver";
  /// <summary>
  /// Codes sent with the registered Message to tell the tray window what the host did.
  /// </summary>
  public const int Configure = 2;
  public const int HostShown = 3;
  public const int HostGone = 4;
  public const int HostFailed = 5;

  public const string HostArg = "--screen-saver-host";
  public const string SettingsArg = "--screen-saver-settings";

  public const string HostLog = "needle-screensaver";

  // Where Windows keeps the grace period between the screen saver starting and the session locking.
  public const string GraceKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
  public const string GraceValue = "ScreenSaverGracePeriod";

  // The events that tell whether the host is shown or gone, named per user by SID.
  public static string ShownEvent(string userSid) => "Local\\Needle.ScreenSaver.Shown." + userSid;
  public static string GoneEvent(string userSid) => "Local\\Needle.ScreenSaver.Gone." + userSid;

  public static readonly TimeSpan HostWait = TimeSpan.FromSeconds(15);
  public static readonly TimeSpan HostEndWait = TimeSpan.FromSeconds(3);
  public static readonly TimeSpan MusicWait = TimeSpan.FromSeconds(2);

  // The process id that follows the host argument: null without the argument,
  // 0 when the id is missing or not a number.
  public static int? HostPid(IReadOnlyList<string> args)
  {
    for (var i = 0; i < args.Count; i++)
    {
      if (!string.Equals(args[i], HostArg, StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }

      // NumberStyles.None rejects signs and spaces, so "-1" or " 12" gives 0 rather than a pid.
      return i + 1 < args.Count && int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid) ? pid : 0;
    }

    return null;
  }

  // A desktop's full name within its window station, or null when either part is empty or already holds a backslash.
  public static string? DesktopPath(string station, string desktop) => !string.IsNullOrEmpty(station) && !string.IsNullOrEmpty(desktop) && !station.Contains('\\') && !desktop.Contains('\\') ? $"{station}\\{desktop}" : null;

  // Windows calls its saver desktop "Screen-saver"; "ScreenSaver" covers the rest.
  public static bool IsScreenSaverDesktop(string desktopName) => string.Equals(desktopName, "Screen-saver", StringComparison.OrdinalIgnoreCase) || string.Equals(desktopName, "ScreenSaver", StringComparison.OrdinalIgnoreCase);
}
