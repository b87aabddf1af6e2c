using System.Text.Json;
using System.Text.Json.Serialization;
using Needle.Diagnostics;

namespace Needle.ScreenSaver;

/// <summary>
/// The computer's screen saver settings as they were before Needle made its
/// own screen saver the active one. This covers the stored values and the
/// live settings. They are put back once Needle's screen saver is no longer
/// wanted.
/// </summary>
public sealed record ScreenSaverBefore(ScreenSaverValues Values, ScreenSaverLive Live)
{
    [JsonPropertyName("values")] public ScreenSaverValues Values { get; init; } = Values;
    [JsonPropertyName("live")] public ScreenSaverLive Live { get; init; } = Live;

    public JsonElement ToJson() => JsonSerializer.SerializeToElement(this, ScreenSaverJson.Default.ScreenSaverBefore);

    public static ScreenSaverBefore? FromJson(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        try
        {
            var b = JsonSerializer.Deserialize(e, ScreenSaverJson.Default.ScreenSaverBefore);
            // A document missing either part is treated as nothing kept.
            return b?.Values is not null && b.Live is not null ? b : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>The parent's wish for the computer's screen saver. It holds whether
/// it is on, the minutes before it starts, and whether waking asks for the
/// password. It also holds whether it is allowed, and the screen saver file's
/// path and whether that file exists. <see cref="ScreenSaverKeeper"/> decides
/// what to tell Windows.</summary>
public sealed record ScreenSaverWish(bool On, int Minutes, bool Password, bool Allowed, string ScrPath, bool ScrThere);

/// <summary>
/// Makes Needle's own screen saver the computer's screen saver, and puts back
/// the settings Windows had before when it is turned off.
/// </summary>
public sealed class ScreenSaverKeeper
{
    public const int FuseAfter = 2;

    /// <summary>Why Needle's screen saver could not be put in place: "policy"
    /// when a screen saver policy is set, "missing" when the screen saver file
    /// is not there, otherwise null.</summary>
    public string? Blocked { get; private set; }

    /// <summary>The minutes taken from Windows' own settings when the wish
    /// carried none, otherwise null.</summary>
    public int? PickedMinutes { get; private set; }

    /// <summary>What the last failure was about ("register", "start" or
    /// "changed"), or null.</summary>
    public string? Problem { get; private set; }

    /// <summary>True once Windows' screen saver settings point at Needle's.</summary>
    public bool Registered { get; private set; }

    private readonly IScreenSaverSystem system;
    private readonly IScreenSaverMemory memory;

    /// <summary>What <see cref="Apply"/> last put in place, or null.</summary>
    private ScreenSaverWish? applied;

    private int failures;

    public ScreenSaverKeeper(IScreenSaverSystem system, IScreenSaverMemory memory)
    {
        this.system = system;
        this.memory = memory;
    }

    /// <summary>True when any screen saver policy is set.</summary>
    public bool PolicyControls() => ScreenSaverNames.All.Any(system.PolicySets);

    /// <summary>Whether <paramref name="exe"/> names Needle's screen saver,
    /// by any path to it.</summary>
    public static bool IsOurs(string? exe)
    {
        if (string.IsNullOrWhiteSpace(exe)) return false;
        // Quotes and spaces are stripped so a quoted path such as "C:\x\Needle.scr" still matches
        // on its file name.
        var value = exe.Trim().Trim('"').TrimEnd();
        var slash = value.LastIndexOfAny(['\\', '/']);
        var name = slash < 0 ? value : value[(slash + 1)..];
        return string.Equals(name, "Needle.scr", StringComparison.OrdinalIgnoreCase);
    }

    public ScreenSaverValues Read() => new(
        system.Get("SCRNSAVE.EXE"),
        system.Get("ScreenSaveActive"),
        system.Get("ScreenSaveTimeOut"),
        system.Get("ScreenSaverIsSecure"));

    /// <summary>Points Windows at Needle's own screen saver, or gives Windows
    /// back its own settings, as <paramref name="wish"/> says. A registration
    /// that fails is retried until <see cref="FuseAfter"/> failures in a row.</summary>
    public ScreenSaverOutcome Apply(ScreenSaverWish wish)
    {
        PickedMinutes = null;
        // A policy is checked before the file, so "policy" wins when both apply.
        Blocked = PolicyControls() ? "policy" : !wish.ScrThere ? "missing" : null;
        if (!wish.On || !wish.Allowed || Blocked is not null)
        {
            // Nothing was registered, nothing is kept and Windows does not point at Needle's, so
            // there is nothing to put back and Windows' settings are left untouched.
            if (!Registered && memory.Before is null && !IsOurs(system.Get("SCRNSAVE.EXE")))
                return ScreenSaverOutcome.Nothing;
            try
            {
                return Restore(broadcast: true) switch
                {
                    ScreenSaverRestore.NotOurs => ScreenSaverOutcome.Nothing,
                    ScreenSaverRestore.Replaced when wish.On => ChangedOutside(),
                    ScreenSaverRestore.Replaced => ScreenSaverOutcome.Nothing,
                    _ => ScreenSaverOutcome.Restored,
                };
            }
            catch (Exception ex)
            {
                Log.Error("screen saver: Windows' own not put back", ex);
                return ScreenSaverOutcome.Nothing;
            }
        }
        // Windows was pointed elsewhere after registration; the kept settings are dropped so the
        // other choice is never overwritten by a later restore.
        if (Registered && !IsOurs(system.Get("SCRNSAVE.EXE")))
        {
            Registered = false;
            applied = null;
            memory.Before = null;
            return ChangedOutside();
        }
        // A wish with no minutes matches whatever was applied, so a picked delay does not cause a
        // new registration each time the same wish comes in.
        if (Registered && applied is { } a
            && a.Minutes == (wish.Minutes > 0 ? ScreenSaverChoices.Effective(wish.Minutes) : a.Minutes)
            && a.Password == wish.Password && a.ScrPath == wish.ScrPath)
            return ScreenSaverOutcome.Nothing;
        // The loop ends on success or once Fail reports FuseAfter failures; failures are not
        // cleared on success, so only Reset starts the count again.
        while (true)
        {
            try
            {
                Register(wish);
                Registered = true;
                return ScreenSaverOutcome.Registered;
            }
            catch (Exception ex)
            {
                Log.Error("screen saver: Windows didn't take Needle's", ex);
                Registered = false;
                applied = null;
                // After a failed registration Windows' own settings are put back before retrying,
                // so a half-written registration is not left in place.
                try
                {
                    Restore(broadcast: true);
                }
                catch (Exception ex2)
                {
                    Log.Error("screen saver: Windows' own not put back", ex2);
                }
                if (Fail("register"))
                    return ScreenSaverOutcome.Tripped;
            }
        }
    }

    /// <summary>Another screen saver was picked in Windows over Needle's.</summary>
    private ScreenSaverOutcome ChangedOutside()
    {
        Log.Info("screen saver: another one was picked in Windows — Needle's is off");
        Problem = "changed";
        return ScreenSaverOutcome.ChangedOutside;
    }

    /// <summary>Makes Windows' screen saver Needle's. The settings it held are
    /// kept in <see cref="memory"/> first, unless they are kept already.</summary>
    private void Register(ScreenSaverWish wish)
    {
        var before = memory.Before;
        var current = Read();
        // The kept settings are replaced only when Windows no longer points at Needle's; otherwise
        // they would be overwritten by Needle's own values and the parent's earlier choice lost.
        if (before is null || !IsOurs(current.Exe))
        {
            var live = system.Live();
            // When Needle's screen saver is already in place and nothing is kept, the earlier
            // settings are unknown, so "before" is recorded as no screen saver rather than as
            // Needle's own.
            before = IsOurs(current.Exe)
                // Needle's is already in place with nothing kept: count
                // "before" as no screen saver at all.
                ? new ScreenSaverBefore(current with { Exe = null, Active = "0" }, live with { Active = false })
                : new ScreenSaverBefore(current, live);
            memory.Before = before;
        }
        int minutes = wish.Minutes > 0 ? ScreenSaverChoices.Effective(wish.Minutes) : ScreenSaverChoices.FromWindows(before.Values);
        if (wish.Minutes <= 0) PickedMinutes = minutes;
        system.Set("SCRNSAVE.EXE", system.ShortPath(wish.ScrPath));
        // The delay goes to Windows in seconds: 10 minutes gives 600.
        if (!system.SetLive(new(true, minutes * 60, wish.Password), true, true))
            throw new InvalidOperationException("SystemParametersInfo refused the screen saver's values");
        applied = wish with { Minutes = minutes };
        Log.Info($"screen saver: Needle Lock after {minutes} min{(wish.Password ? ", Windows asks for the password" : "")}");
    }

    /// <returns>What actually became of the screen saver settings.</returns>
    public ScreenSaverRestore Restore(bool broadcast)
    {
        // State is cleared before anything is written, so a throw part way through leaves Needle
        // counted as not registered.
        bool was = Registered;
        Registered = false;
        applied = null;
        var before = memory.Before;
        // When Windows points at another screen saver, it is left alone and only what was kept is
        // forgotten.
        if (!IsOurs(system.Get("SCRNSAVE.EXE")))
        {
            if (before is not null) memory.Before = null;
            // Another screen saver is in place: it is left alone.
            if (before is not null && Read() == before.Values) return ScreenSaverRestore.NotOurs;
            return !was && before is null ? ScreenSaverRestore.NotOurs : ScreenSaverRestore.Replaced;
        }
        if (before is null)
        {
            // Nothing was kept from before: no screen saver.
            system.Set("SCRNSAVE.EXE", null);
            // Only the active flag is turned off; the live delay and password setting are kept as
            // Windows has them.
            system.SetLive(system.Live() with { Active = false }, true, broadcast);
            Log.Info("screen saver: Needle's taken out (nothing kept from before: no screen saver)");
            return ScreenSaverRestore.Cleared;
        }
        system.Set("SCRNSAVE.EXE", before.Values.Exe);
        system.Set("ScreenSaveActive", before.Values.Active);
        system.Set("ScreenSaveTimeOut", before.Values.TimeOut);
        system.Set("ScreenSaverIsSecure", before.Values.Secure);
        // Live values go back after the stored ones; broadcast decides whether other programs are
        // told of the change.
        system.SetLive(before.Live, false, broadcast);
        memory.Before = null;
        Log.Info("screen saver: Windows' own is back");
        return ScreenSaverRestore.Restored;
    }

    /// <returns>True when the screen saver failed to start
    /// <see cref="FuseAfter"/> times in a row.</returns>
    public bool StartFailed() => Fail("start");

    /// <returns>True once failures reach <see cref="FuseAfter"/>; the reason is
    /// then kept in <see cref="Problem"/>.</returns>
    private bool Fail(string why)
    {
        // With FuseAfter at 2, the first failure returns false and the second sets Problem and
        // returns true.
        if (++failures < FuseAfter)
            return false;
        Problem = why;
        return true;
    }

    public void Reset()
    {
        // Clears the failure count and reason so the fuse can trip again from zero.
        failures = 0;
        Problem = null;
    }
}
