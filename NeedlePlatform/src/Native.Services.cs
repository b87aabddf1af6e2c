using System.Runtime.InteropServices;

namespace Needle.Platform;

/// <summary>The Win32 declarations of the tray, input, system, desktop and taskbar services.</summary>
public static partial class Native
{
    // --- windows, menus and icons
    [LibraryImport("user32.dll", EntryPoint = "FindWindowExW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint FindWindowEx(nint parent, nint after, string? className, string? title);

    /// <summary>
    /// DllImport rather than LibraryImport, because the delegate parameter needs the runtime
    /// marshaller. The callback is used only during the call.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumProc proc, nint data);

    [LibraryImport("user32.dll", EntryPoint = "GetClassNameW")]
    public static unsafe partial int GetClassName(nint hwnd, char* name, int max);

    public static unsafe string ClassOf(nint hwnd)
    {
        char* name = stackalloc char[256];
        // Math.Max keeps the length at zero or more, so a failed call gives an empty string.
        return new string(name, 0, Math.Max(0, GetClassName(hwnd, name, 256)));
    }

    [LibraryImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
    public static partial nint SendMessageTimeout(nint hwnd, uint msg, nint wParam, nint lParam, uint flags, uint timeout, out nint result);

    [LibraryImport("user32.dll")]
    public static partial nint SetParent(nint child, nint parent);

    [LibraryImport("user32.dll")]
    public static partial nint GetParent(nint hwnd);

    [LibraryImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static partial nint SetWindowLongPtr(nint hwnd, int index, nint value);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ChangeWindowMessageFilterEx(nint hwnd, uint msg, uint action, nint info);

    [LibraryImport("user32.dll")]
    public static partial nint CreatePopupMenu();

    [LibraryImport("user32.dll", EntryPoint = "AppendMenuW", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool AppendMenu(nint menu, uint flags, nuint id, string? text);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CheckMenuRadioItem(nint menu, uint first, uint last, uint check, uint flags);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetMenuDefaultItem(nint menu, uint item, uint byPosition);

    /// <summary>
    /// With TPM_RETURNCMD in flags, the result is the chosen item's id, or zero when nothing was
    /// chosen.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint tpm);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyMenu(nint menu);

    [LibraryImport("user32.dll")]
    public static partial nint CreateIcon(nint instance, int w, int h, byte planes, byte bitsPerPixel, byte[] andBits, byte[] xorBits);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyIcon(nint icon);

    /// <summary>
    /// The small icon returned must be freed with DestroyIcon. Passing zero for large skips the
    /// large icon.
    /// </summary>
    [LibraryImport("shell32.dll", EntryPoint = "ExtractIconExW", StringMarshalling = StringMarshalling.Utf16)]
    public static partial uint ExtractIconEx(string file, int index, nint large, out nint small, uint count);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NOTIFYICONDATAW
    {
        /// <summary>
        /// cbSize must be the marshalled size of this struct. The ByValTStr lengths are part of the
        /// layout Windows reads, so changing one shifts every later field.
        /// </summary>
        public uint cbSize;
        public nint hWnd;
        public uint uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    public struct NOTIFYICONIDENTIFIER
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public Guid guidItem;
    }

    /// <summary>
    /// DllImport, because the struct's inline strings need the runtime marshaller.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    public static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATAW data);

    [LibraryImport("shell32.dll")]
    public static partial int Shell_NotifyIconGetRect(in NOTIFYICONIDENTIFIER icon, out RECT rect);

    // --- keyboard
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnregisterHotKey(nint hwnd, int id);

    /// <summary>
    /// With count 0 and a null list, this returns how many layouts there are, for sizing the array.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial int GetKeyboardLayoutList(int count, [Out] nint[]? list);

    [LibraryImport("user32.dll", EntryPoint = "MapVirtualKeyExW")]
    public static partial uint MapVirtualKeyEx(uint code, uint type, nint layout);

    /// <summary>
    /// state points to a 256-byte key-state array, one byte per virtual key.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static unsafe partial int ToUnicodeEx(uint vk, uint scan, byte* state, char* buffer, int size, uint flags, nint layout);

    // --- power, session and sound
    public struct POWERBROADCAST_SETTING
    {
        public Guid PowerSetting;
        public uint DataLength;
        public uint Data;
    }

    public const uint SND_ASYNC = 0x0001, SND_NODEFAULT = 0x0002, SND_MEMORY = 0x0004;

    [LibraryImport("winmm.dll", EntryPoint = "PlaySoundW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool PlaySound(nint sound, nint module, uint flags);

    // --- licence stores
    [LibraryImport("kernel32.dll")]
    public static partial uint GetSystemFirmwareTable(uint provider, uint id, [Out] byte[]? buffer, uint size);

    public const uint CRED_TYPE_GENERIC = 1, CRED_PERSIST_LOCAL_MACHINE = 2;

    public struct CREDENTIAL
    {
        public uint Flags, Type;
        /// <summary>
        /// The strings and blob are unmanaged pointers the caller fills and keeps valid during
        /// CredWrite.
        /// </summary>
        public nint TargetName, Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist, AttributeCount;
        public nint Attributes, TargetAlias, UserName;
    }

    /// <summary>
    /// The credential returned must be released with CredFree.
    /// </summary>
    [LibraryImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CredRead(string target, uint type, uint flags, out nint credential);

    [LibraryImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CredWrite(in CREDENTIAL credential, uint flags);

    [LibraryImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CredDelete(string target, uint type, uint flags);

    [LibraryImport("advapi32.dll")]
    public static partial void CredFree(nint buffer);

    // --- code signing (WinVerifyTrust on a file's embedded signature)
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public nint pcwszFilePath, hFile, pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public nint pSignatureSettings;
    }

    [LibraryImport("wintrust.dll")]
    private static partial int WinVerifyTrust(nint hwnd, in Guid action, ref WINTRUST_DATA data);

    /// <summary>WinVerifyTrust's answer for the file: 0 when signed and trusted, else the trust HRESULT.</summary>
    public static unsafe int VerifyEmbedded(string path)
    {
        fixed (char* file = path)
        {
            // The path pointer is valid only inside this fixed block, so both WinVerifyTrust calls
            // must stay within it.
            var info = new WINTRUST_FILE_INFO { cbStruct = (uint)sizeof(WINTRUST_FILE_INFO), pcwszFilePath = (nint)file };
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)sizeof(WINTRUST_DATA), dwUIChoice = 2 /* none */, dwUnionChoice = 1 /* file */,
                pFile = (nint)(&info), dwStateAction = 1 /* verify */, dwProvFlags = 0x1000 /* cache only for revocation */,
            };
            int result = WinVerifyTrust(-1, in GenericVerifyV2, ref data);
            // The close call releases the state the verify call left in hWVTStateData. It runs
            // whatever the verify returned, and only the verify's answer is passed back.
            data.dwStateAction = 2;   // close
            WinVerifyTrust(-1, in GenericVerifyV2, ref data);
            return result;
        }
    }
}

public static partial class Native
{
    // --- hooks and raw input
    public delegate nint HookProc(int code, nint wParam, nint lParam);

    /// <summary>
    /// The caller must keep the HookProc delegate referenced while the hook is installed, or the
    /// collector frees it and the hook calls into freed code.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int hook, HookProc proc, nint module, uint thread);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnhookWindowsHookEx(nint hook);

    [LibraryImport("user32.dll")]
    public static partial nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [LibraryImport("kernel32.dll")]
    public static partial uint GetCurrentThreadId();

    [LibraryImport("user32.dll", EntryPoint = "PostThreadMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool PostThreadMessage(uint thread, uint msg, nint wParam, nint lParam);

    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode, scanCode, flags, time;
        public nint dwExtraInfo;
    }

    public struct RAWINPUTDEVICE
    {
        public ushort usUsagePage, usUsage;
        public uint dwFlags;
        public nint hwndTarget;
    }

    /// <summary>
    /// size is the size of one RAWINPUTDEVICE, not of the whole array.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool RegisterRawInputDevices(in RAWINPUTDEVICE devices, uint count, uint size);
}

public static partial class Native
{
    // --- shell pictures
    public struct SIZE { public int cx, cy; }

    struct BITMAP
    {
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public ushort bmPlanes, bmBitsPixel;
        public nint bmBits;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    public static extern int SHCreateItemFromParsingName(string path, nint bindContext, in Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object? item);

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DeleteObject(nint gdiObject);

    [LibraryImport("gdi32.dll", EntryPoint = "GetObjectW")]
    private static unsafe partial int GetObject(nint gdiObject, int size, void* into);

    [LibraryImport("gdi32.dll")]
    private static unsafe partial int GetDIBits(nint dc, nint bitmap, uint start, uint lines, void* bits, ref BITMAPINFOHEADER info, uint usage);

    [LibraryImport("user32.dll")]
    private static partial nint GetDC(nint hwnd);

    [LibraryImport("user32.dll")]
    private static partial int ReleaseDC(nint hwnd, nint dc);

    /// <summary>A bitmap's pixels as 32-bit BGRA rows, top row first.</summary>
    public static unsafe (int Width, int Height, byte[] Pixels)? BitmapPixels(nint bitmap)
    {
        BITMAP b;
        // A failed GetObject or a bitmap with no width or height gives null rather than an empty
        // picture.
        if (GetObject(bitmap, sizeof(BITMAP), &b) == 0 || b.bmWidth <= 0 || b.bmHeight == 0) return null;
        // A negative bmHeight marks a top-down bitmap, so only its magnitude counts.
        int w = b.bmWidth, h = Math.Abs(b.bmHeight);
        // The negative biHeight asks GetDIBits for rows top first. At 32 bits, rows need no
        // padding, so a 10-pixel row is exactly 40 bytes.
        var info = new BITMAPINFOHEADER { biSize = sizeof(BITMAPINFOHEADER), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
        var pixels = new byte[w * h * 4];
        // The screen DC is released in the finally, even when GetDIBits fails.
        var dc = GetDC(0);
        try
        {
            fixed (byte* into = pixels)
                if (GetDIBits(dc, bitmap, 0, (uint)h, into, ref info, 0) == 0) return null;
        }
        finally { ReleaseDC(0, dc); }
        return (w, h, pixels);
    }
}

public static partial class Native
{
    // --- taskbar
    [LibraryImport("dwmapi.dll")]
    public static partial int DwmGetWindowAttribute(nint hwnd, uint attribute, out int value, int size);

    /// <summary>
    /// pvData points to the attribute's data, such as an ACCENT_POLICY, and cbData is that data's
    /// size.
    /// </summary>
    public struct WINDOWCOMPOSITIONATTRIBDATA
    {
        public int Attrib;
        public nint pvData;
        public int cbData;
    }

    public struct ACCENT_POLICY
    {
        public int AccentState, AccentFlags;
        public uint GradientColor;
        public int AnimationId;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetWindowCompositionAttribute(nint hwnd, ref WINDOWCOMPOSITIONATTRIBDATA data);

    /// <summary>
    /// The returned path must be freed with CoTaskMemFree.
    /// </summary>
    [LibraryImport("shell32.dll")]
    public static partial int SHGetKnownFolderPath(in Guid id, uint flags, nint token, out nint path);

    [LibraryImport("ole32.dll")]
    public static partial void CoTaskMemFree(nint memory);
}

public static partial class Native
{
    [LibraryImport("Windows.UI.Xaml.dll", StringMarshalling = StringMarshalling.Utf16)]
    public static partial int InitializeXamlDiagnosticsEx(string endpoint, uint pid, string? wszDllXamlDiagnostics, string tapDll, in Guid tapClsid, string? initializationData);
}

public static partial class Native
{
    // --- key sounds (waveOut)
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct WAVEFORMATEX
    {
        /// <summary>
        /// Pack = 2 keeps the native 18-byte size: 2+2+4+4+2+2+2. Default packing would pad the
        /// struct to 20.
        /// </summary>
        public ushort wFormatTag, nChannels;
        public int nSamplesPerSec, nAvgBytesPerSec;
        public ushort nBlockAlign, wBitsPerSample, cbSize;
    }

    public struct WAVEHDR
    {
        /// <summary>
        /// The header and its data must stay at a fixed address from waveOutPrepareHeader until
        /// waveOutUnprepareHeader.
        /// </summary>
        public nint lpData;
        public uint dwBufferLength, dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags, dwLoops;
        public nint lpNext, reserved;
    }

    [LibraryImport("winmm.dll")]
    public static partial int waveOutOpen(out nint device, int id, in WAVEFORMATEX format, nint callback, nint instance, uint flags);

    [LibraryImport("winmm.dll")]
    public static partial int waveOutPrepareHeader(nint device, nint header, int size);

    [LibraryImport("winmm.dll")]
    public static partial int waveOutUnprepareHeader(nint device, nint header, int size);

    [LibraryImport("winmm.dll")]
    public static partial int waveOutWrite(nint device, nint header, int size);

    /// <summary>
    /// Reset returns every queued buffer marked done, so headers can be unprepared before the
    /// device is closed.
    /// </summary>
    [LibraryImport("winmm.dll")]
    public static partial int waveOutReset(nint device);

    [LibraryImport("winmm.dll")]
    public static partial int waveOutClose(nint device);
}
