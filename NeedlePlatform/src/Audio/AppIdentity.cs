using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Needle.Platform.Audio;

/// <summary>
/// A sound-emitting process, reduced to one stable key — the AppUserModelId, or the lower-cased path when
/// a program has none, so the same program always names itself the same — the name to show, and the
/// icon.
/// </summary>
internal sealed record AppIdentity(string Key, string Name, string? IconPath, bool Own) {
    /// <summary>
    /// Key used for the system sounds session, which has no process path or app id of its own.
    /// </summary>
    public const string SystemKey = "system";

    /// <summary>
    /// Null only when neither the image path nor an app id can be read, typically because the
    /// process is gone or access was refused.
    /// </summary>
    public static AppIdentity? Of(uint processId, string? sessionName) {
        var path = ImagePath(processId);
        var appId = AppUserModelId(processId);

        if (path is null && appId is null) {
            return null;
        }

        // The app id wins over the path so a packaged app keeps one key; the path is lower-cased
        // because Windows paths compare case-insensitively.
        return new(appId ?? path!.ToLowerInvariant(), NameOf(path, sessionName), path, IsOwn(processId, path));
    }

    /// <summary>The key a process would be saved under — without its icon or its name, because a rule has
    /// neither; the two sides of the link must agree on the first or it silently does nothing.</summary>
    public static string? KeyOf(uint processId) {
        // Checks in the same order as Of, app id before path, so a saved rule and a live session
        // produce the same key.
        var appId = AppUserModelId(processId);
        if (appId is not null) {
            return appId;
        }

        var path = ImagePath(processId);
        return path?.ToLowerInvariant();
    }

    private static bool IsOwn(uint processId, string? path) {
        // Our own process is caught by id even when its file name differs from the two names
        // below.
        if ((int)processId == Environment.ProcessId) {
            return true;
        }

        var file = Path.GetFileName(path);
        return file is not null &&
               (file.Equals("Needle.exe", StringComparison.OrdinalIgnoreCase) ||
                file.Equals("NeedleUi.exe", StringComparison.OrdinalIgnoreCase));
    }

    private static string NameOf(string? path, string? sessionName) {
        if (path is not null) {
            try {
                // A file without version info or with an unreadable one falls through to the
                // session name instead of failing.
                var description = FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim();
                if (!string.IsNullOrEmpty(description)) {
                    return description;
                }

            } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) {

            }
        }

        // A session name starting with '@' is an indirect resource reference rather than readable
        // text, so it is not shown.
        if (!string.IsNullOrWhiteSpace(sessionName) && !sessionName.StartsWith('@')) {
            return sessionName.Trim();
        }

        return path is null ? "?" : Path.GetFileNameWithoutExtension(path);
    }

    public static unsafe string? ImagePath(uint processId) {
        var handle = AudioNative.OpenProcess(AudioNative.ProcessQueryLimitedInformation, false, processId);
        if (handle == 0) {
            return null;
        }

        try {
            // 1024 chars covers paths past MAX_PATH; a longer path makes the call fail and yields
            // null.
            var buffer = stackalloc char[1024];
            uint length = 1024;
            // On success length is updated to the chars written, excluding the terminator.
            return AudioNative.QueryFullProcessImageName(handle, 0, buffer, ref length)
                ? new string(buffer, 0, (int)length)
                : null;

        } finally {
            AudioNative.CloseHandle(handle);
        }
    }

    private static unsafe string? AppUserModelId(uint processId) {
        var handle = AudioNative.OpenProcess(AudioNative.ProcessQueryLimitedInformation, false, processId);
        if (handle == 0) {
            return null;
        }

        try {
            var buffer = stackalloc char[256];
            uint length = 256;
            // The returned length counts the terminating null, so one is dropped; a length of 1 is
            // an empty id and counts as none.
            return AudioNative.GetApplicationUserModelId(handle, ref length, buffer) == 0 && length > 1
                ? new string(buffer, 0, (int)length - 1)
                : null;

        } finally {
            AudioNative.CloseHandle(handle);
        }
    }

    /// <summary>
    /// A handle on the process that is signalled the moment it dies, so a caller can wait on it rather
    /// than poll. Null when the process has already gone.
    /// </summary>
    public static SafeWaitHandle? ExitHandle(uint processId) {
        var handle = AudioNative.OpenProcess(AudioNative.Synchronize, false, processId);

        if (handle == 0) {
            return null;
        }

        // The SafeWaitHandle now owns the raw handle and closes it when disposed.
        var wait = new SafeWaitHandle(handle, true);
        // A zero timeout only tests the state: if the process is already signalled, it has exited
        // between open and here.
        if (AudioNative.WaitForSingleObject(handle, 0) == AudioNative.WaitObject0) {
            wait.Dispose();
            return null;
        }

        return wait;
    }
}
