using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Needle.ScreenSaver;

namespace Needle.Platform.Lock;

/// <summary>
/// Windows' screen saver settings for this account: the values under HKCU\Control Panel\Desktop, the live state
/// through SystemParametersInfo, and the group policy that can fix them.
/// </summary>
public sealed partial class ScreenSaverSystem : IScreenSaverSystem
{
    const string DesktopKey = @"Control Panel\Desktop";
    const string PolicyKey = @"Software\Policies\Microsoft\Windows\Control Panel\Desktop";

    const uint SPI_GETSCREENSAVETIMEOUT = 0x000E;
    const uint SPI_SETSCREENSAVETIMEOUT = 0x000F;
    const uint SPI_GETSCREENSAVEACTIVE = 0x0010;
    const uint SPI_SETSCREENSAVEACTIVE = 0x0011;
    const uint SPI_GETSCREENSAVESECURE = 0x0076;
    const uint SPI_SETSCREENSAVESECURE = 0x0077;
    const uint SPIF_UPDATEINIFILE = 0x01;
    const uint SPIF_SENDCHANGE = 0x02;

    [LibraryImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SystemParametersInfo(uint action, uint param, out int value, uint winIni);

    [LibraryImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SystemParametersInfo(uint action, uint param, nint value, uint winIni);

    [LibraryImport("kernel32.dll", EntryPoint = "GetShortPathNameW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint GetShortPathName(string path, [Out] char[] shortPath, uint length);

    /// <summary>The value as a string; null when it isn't there.</summary>
    public string Get(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(DesktopKey);
        return key?.GetValue(name)?.ToString();
    }

    /// <summary>Writes the value; null removes it.</summary>
    public void Set(string name, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(DesktopKey);
        if (value is null) key.DeleteValue(name, throwOnMissingValue: false);
        else key.SetValue(name, value, RegistryValueKind.String);
    }

    public ScreenSaverLive Live()
    {
        SystemParametersInfo(SPI_GETSCREENSAVEACTIVE, 0, out int active, 0);
        SystemParametersInfo(SPI_GETSCREENSAVETIMEOUT, 0, out int seconds, 0);
        SystemParametersInfo(SPI_GETSCREENSAVESECURE, 0, out int secure, 0);
        return new ScreenSaverLive(active != 0, seconds, secure != 0);
    }

    /// <summary>Sets all three; persist writes them to the profile, broadcast tells the other windows.</summary>
    public bool SetLive(ScreenSaverLive live, bool persist, bool broadcast)
    {
        uint flags = (persist ? SPIF_UPDATEINIFILE : 0) | (broadcast ? SPIF_SENDCHANGE : 0);
        bool active = SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, live.Active ? 1u : 0u, 0, flags);
        bool timeOut = SystemParametersInfo(SPI_SETSCREENSAVETIMEOUT, (uint)Math.Max(0, live.TimeOutSeconds), 0, flags);
        bool secure = SystemParametersInfo(SPI_SETSCREENSAVESECURE, live.Secure ? 1u : 0u, 0, flags);
        return active && timeOut && secure;
    }

    /// <summary>The 8.3 form Windows' screen saver value is kept in; the path as given when there is none.</summary>
    public string ShortPath(string path)
    {
        var buffer = new char[1024];
        uint length = GetShortPathName(path, buffer, (uint)buffer.Length);
        return length == 0 || length > buffer.Length ? path : new string(buffer, 0, (int)length);
    }

    /// <summary>Whether a group policy, the user's or the machine's, holds the value.</summary>
    public bool PolicySets(string name)
    {
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var key = hive.OpenSubKey(PolicyKey);
            if (key?.GetValue(name) is not null) return true;
        }
        return false;
    }
}
