/*
 * Decides how the taskbar should look and turns that choice into concrete values. `Pick` chooses a
 * per-state setting, or the top-level fallback, for the current scene. `Resolve` turns the
 * music-driven modes into a Blur appearance, and `AccentPolicy.For` maps an appearance onto an
 * accent state with its color reordered to ABGR. Colors travel as packed 0xAARRGGBB integers
 * parsed from hex strings. `TaskbarSupport` picks a styling engine by Windows build, and
 * `TaskbarFuse` counts explorer crashes that happen while a look is applied.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace Needle.Taskbar;

public readonly record struct TaskbarScene(bool VisibleWindow, bool MaximisedWindow, bool Start, bool Search, bool TaskView) {
    public static readonly TaskbarScene Desktop = new(false, false, false, false, false);
    /// <summary>
    /// Any state value other than the five listed counts as held, so such a state always matches a
    /// scene.
    /// </summary>
    public bool Holds(TaskbarState s) => s switch {
        TaskbarState.VisibleWindow => VisibleWindow,
        TaskbarState.MaximisedWindow => MaximisedWindow,
        TaskbarState.Start => Start,
        TaskbarState.Search => Search,
        TaskbarState.TaskView => TaskView,
        _ => true,
    };
}

/// <summary>
/// `Argb` is packed 0xAARRGGBB, the same layout `TaskbarColor` parses and builds.
/// </summary>
public readonly record struct TaskbarAppearance(TaskbarMode Mode, uint Argb) {
    public static readonly TaskbarAppearance Normal = new(TaskbarMode.Normal, 0);
    public bool IsNormal => Mode is TaskbarMode.Normal;
}

public static class TaskbarLooks {
    public const double BeatDepth = 0.3;
    public static readonly TimeSpan AlbumEase = TimeSpan.FromSeconds(0.6);

    /// <summary>
    /// Returns null when no fixed color decides the answer. Alpha of 128 or more uses the color's
    /// own Rec. 601 luminance, so #80FFFFFF gives false. Below that the color is blended over the
    /// `behind` luminance, clamped to 0..1: alpha 64 black over 1.0 gives about 0.75, which is
    /// false.
    /// </summary>
    public static bool? DarkFor(TaskbarAppearance look, double? behind = null) {
        if (look.Mode is TaskbarMode.Normal or TaskbarMode.Album or TaskbarMode.Beat) { return null; }
        // `Opaque` ignores the stored alpha byte because `Resolve` and `For` force it to 255 for
        // that mode.
        var a = look.Mode is TaskbarMode.Opaque ? 255u : look.Argb >> 24;
        var r = (byte)(look.Argb >> 16);
        var g = (byte)(look.Argb >> 8);
        var b = (byte)look.Argb;
        var lum = (0.299 * r + 0.587 * g + 0.114 * b) / 255;
        if (a >= 128) { return lum < 0.5; }
        if (behind is not { } under || !double.IsFinite(under)) { return null; }
        var alpha = a / 255.0;
        return alpha * lum + (1 - alpha) * Math.Clamp(under, 0, 1) < 0.5;
    }

    public static (TaskbarState State, TaskbarMode Mode, uint Color) Pick(TaskbarSettings s, TaskbarScene scene) {
        // Walks from last to first, so later entries in `States` win. If `VisibleWindow` and
        // `MaximisedWindow` are both enabled and held, `MaximisedWindow` is returned.
        for (var i = s.States.Count - 1; i >= 0; i--) {
            var (state, look) = s.States[i];
            if (!look.Enabled || !scene.Holds(state)) { continue; }
            return (state, TaskbarModes.Parse(look.Mode), TaskbarColor.Parse(look.Color));
        }
        // With no enabled matching state, the top-level mode and color apply and the state is
        // reported as `Desktop`.
        return (TaskbarState.Desktop, TaskbarModes.Parse(s.Mode), TaskbarColor.Parse(s.Color));
    }

    public static (TaskbarState State, TaskbarMode Mode, uint Color) Pick(TaskbarSettings s, TaskbarScene scene, bool hidden) {
        var r = Pick(s, scene);
        // While hidden, the window, maximised and Start states are replaced by `Clear` with color
        // 0. Search, TaskView and `Desktop` keep their pick.
        return hidden && ClearWhileHidden(r.State) ? (r.State, TaskbarMode.Clear, 0) : r;
    }

    public static bool ClearWhileHidden(TaskbarState state) => state is TaskbarState.VisibleWindow or TaskbarState.MaximisedWindow or TaskbarState.Start;

    /// <summary>
    /// `Album` takes the cover color when one is given but keeps the configured alpha. `Beat`
    /// raises the alpha by the beat level. Both become `Blur`, and `Opaque` has its alpha forced to
    /// 0xFF.
    /// </summary>
    public static TaskbarAppearance Resolve(TaskbarMode mode, uint argb, uint? cover, double beat) => mode switch {
        TaskbarMode.Album => new(TaskbarMode.Blur, TaskbarColor.WithAlpha(cover ?? argb, TaskbarColor.A(argb))),
        TaskbarMode.Beat => new(TaskbarMode.Blur, Pulse(argb, beat)),
        TaskbarMode.Opaque => new(TaskbarMode.Opaque, TaskbarColor.WithAlpha(argb, 0xFF)),
        _ => new(mode, argb),
    };

    public static uint Pulse(uint argb, double level) {
        level = double.IsFinite(level) ? Math.Clamp(level, 0, 1) : 0;
        var a = TaskbarColor.A(argb);
        // Moves alpha toward 255 by up to `BeatDepth` of the remaining gap. For alpha 64 at level
        // 1: 64 + 191 × 0.3 = 121.3, which rounds to 121. Level 0, or a non-finite level, leaves
        // alpha unchanged.
        return TaskbarColor.WithAlpha(argb, (byte)Math.Round(a + (255 - a) * BeatDepth * level));
    }

    // The CSS ease-in-out curve; x(u) = 3(1-u)^2 u (0.42) + 3(1-u) u^2 (0.58) + u^3 mapped onto (0,1).
    public static double EaseInOut(double t) {
        static double Bez(double u, double p1, double p2) => 3 * (1 - u) * (1 - u) * u * p1 + 3 * (1 - u) * u * u * p2 + u * u * u;
        t = Math.Clamp(t, 0, 1);
        var lo = 0.0;
        var hi = 1.0;
        var u = t;
        // Bisects u until x(u) is within 1e-6 of t or 24 halvings pass, then returns y(u) using
        // the y control points 0 and 1. For t = 0.5, x(0.5) is exactly 0.5 on the first pass, so
        // the result is 0.5.
        for (var i = 0; i < 24; i++) {
            var x = Bez(u, 0.42, 0.58) - t;
            if (Math.Abs(x) < 1e-6) { break; }
            if (x > 0) { hi = u; } else { lo = u; }
            u = (lo + hi) / 2;
        }
        return Bez(u, 0, 1);
    }

    public static uint Mix(uint from, uint to, double t) {
        // Interpolates each byte, alpha included, on its own. `t` is clamped before `Ch` runs
        // because `Ch` reads the captured `t`. From alpha 0 to 255 at t = 0.5 gives 127.5, which
        // `Math.Round` takes to 128.
        byte Ch(int shift) => (byte)Math.Round((from >> shift & 0xFF) + ((double)(to >> shift & 0xFF) - (double)(from >> shift & 0xFF)) * t);
        t = Math.Clamp(t, 0, 1);
        return TaskbarColor.From(Ch(24), Ch(16), Ch(8), Ch(0));
    }
}

/// <summary>The gradient color is packed as 0xAABBGGRR.</summary>
public readonly record struct AccentPolicy(int State, int Flags, uint GradientAbgr) {
    public const int Disabled = 0, Gradient = 1, TransparentGradient = 2, BlurBehind = 3, AcrylicBlurBehind = 4;
    public const int UseGradientColor = 2;

    /// <summary>
    /// `Normal` yields null, as do `Album` and `Beat`; those two reach an accent only after
    /// `Resolve` has mapped them to `Blur`. For `Acrylic`, an alpha of 0 is raised to 1.
    /// </summary>
    public static AccentPolicy? For(TaskbarAppearance look) {
        var argb = look.Argb;
        return look.Mode switch {
            TaskbarMode.Opaque => new(Gradient, UseGradientColor, Abgr(TaskbarColor.WithAlpha(argb, 255))),
            TaskbarMode.Clear => new(TransparentGradient, UseGradientColor, Abgr(argb)),
            TaskbarMode.Blur => new(BlurBehind, UseGradientColor, Abgr(argb)),
            TaskbarMode.Acrylic => new(AcrylicBlurBehind, UseGradientColor, Abgr(TaskbarColor.A(argb) == 0 ? TaskbarColor.WithAlpha(argb, 1) : argb)),
            _ => null,
        };
    }

    /// <summary>
    /// Swaps the red and blue bytes and keeps alpha and green, so 0x80112233 becomes 0x80332211.
    /// </summary>
    public static uint Abgr(uint argb) => (argb & 0xFF00FF00) | ((argb & 0xFF) << 16) | ((argb >> 16) & 0xFF);
}

public sealed class TaskbarLookSetting {
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "clear";
    [JsonPropertyName("color")]
    public string Color { get; set; } = "#00000000";
    public TaskbarLookSetting() { }
    public TaskbarLookSetting(bool enabled, string mode, string color) {
        Enabled = enabled;
        Mode = mode;
        Color = color;
    }
}

public sealed class TaskbarSettings {
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }
    [JsonPropertyName("hideLine")]
    public bool HideLine { get; set; }
    [JsonPropertyName("hide")]
    public bool Hide { get; set; }
    [JsonPropertyName("allowWithMods")]
    public bool AllowWithMods { get; set; }
    /// <summary>
    /// The list is rebuilt on every read and stays out of JSON. Its order sets `Pick`'s priority,
    /// with later entries winning.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<(TaskbarState, TaskbarLookSetting)> States => [
        (TaskbarState.VisibleWindow, VisibleWindow),
        (TaskbarState.MaximisedWindow, MaximisedWindow),
        (TaskbarState.Start, Start),
        (TaskbarState.Search, Search),
        (TaskbarState.TaskView, TaskView),
    ];
    /// <summary>
    /// `Mode` and `Color` are what `Pick` returns when no enabled state matches the scene.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "clear";
    [JsonPropertyName("color")]
    public string Color { get; set; } = "#00000000";
    [JsonPropertyName("visibleWindow")]
    public TaskbarLookSetting VisibleWindow { get; set; } = new(false, "blur", "#33000000");
    [JsonPropertyName("maximisedWindow")]
    public TaskbarLookSetting MaximisedWindow { get; set; } = new(true, "acrylic", "#CC202020");
    [JsonPropertyName("start")]
    public TaskbarLookSetting Start { get; set; } = new(false, "normal", "#00000000");
    [JsonPropertyName("search")]
    public TaskbarLookSetting Search { get; set; } = new(false, "normal", "#00000000");
    [JsonPropertyName("taskView")]
    public TaskbarLookSetting TaskView { get; set; } = new(false, "normal", "#00000000");
}

public static class TaskbarModes {
    public static readonly TaskbarMode[] All = Enum.GetValues<TaskbarMode>();
    /// <summary>
    /// Matching ignores case. Null or unknown text falls back to `Normal`.
    /// </summary>
    public static TaskbarMode Parse(string? s) => s?.ToLowerInvariant() switch {
        "normal" => TaskbarMode.Normal,
        "opaque" => TaskbarMode.Opaque,
        "clear" => TaskbarMode.Clear,
        "blur" => TaskbarMode.Blur,
        "acrylic" => TaskbarMode.Acrylic,
        "album" => TaskbarMode.Album,
        "beat" => TaskbarMode.Beat,
        _ => TaskbarMode.Normal,
    };

    /// <summary>
    /// Produces the lower-case enum name, which `Parse` reads back for the seven names it knows.
    /// </summary>
    public static string Name(TaskbarMode m) => m.ToString().ToLowerInvariant();

    public static bool FromMusic(TaskbarMode m) => m is TaskbarMode.Album or TaskbarMode.Beat;
}

public static class TaskbarColor {
    /// <summary>
    /// "#102030" becomes 0xFF102030 and "#80102030" stays 0x80102030. Three-digit forms, over-long
    /// input and non-hex input all return `fallback`.
    /// </summary>
    public static uint Parse(string? s, uint fallback = 0) {
        if (string.IsNullOrWhiteSpace(s)) { return fallback; }
        var hex = s.Trim().TrimStart('#');
        if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) { return fallback; }
        return hex.Length switch { 6 => 0xFF000000 | v, 8 => v, _ => fallback };
    }

    public static string Format(uint argb) => "#" + argb.ToString("X8", CultureInfo.InvariantCulture);
    public static byte A(uint argb) => (byte)(argb >> 24);
    public static uint Rgb(uint argb) => argb & 0x00FFFFFF;
    public static uint WithAlpha(uint argb, byte a) => ((uint)a << 24) | (argb & 0x00FFFFFF);
    public static uint From(byte a, byte r, byte g, byte b) => ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;
}

/// <summary>
/// Maps a Windows build to the engine that can style the taskbar. Builds above the checked
/// XAML range get no engine rather than a guess.
/// </summary>
public static class TaskbarSupport {
    public const int AccentMinBuild = 17134;  // Windows 10 1803
    public const int XamlMinBuild = 22621;    // Windows 11 22H2
    public const int XamlMaxBuild = 26999;

    /// <summary>
    /// Build 19045 maps to `Accent`, 22631 to `Xaml`, and anything from 27000 up to `None`.
    /// </summary>
    public static TaskbarEngine EngineFor(int build) => build switch {
        < AccentMinBuild => TaskbarEngine.None,
        < XamlMinBuild => TaskbarEngine.Accent,
        <= XamlMaxBuild => TaskbarEngine.Xaml,
        _ => TaskbarEngine.None,
    };

    /// <summary>
    /// Gives a key string only for the two ranges where `EngineFor` returns `None`, and null
    /// otherwise.
    /// </summary>
    public static string? Reason(int build) => build switch {
        < AccentMinBuild => "Taskbar.NeedsNewerWindows",
        > XamlMaxBuild => "Taskbar.UncheckedBuild",
        _ => null,
    };

    /// <summary>The fallback cannot hide the taskbar's own line; only the XAML engine reaches it.</summary>
    public static bool CanHideLine(int build) => EngineFor(build) == TaskbarEngine.Xaml;
}

/// <summary>
/// Counts how often explorer.exe crashes while a look is applied; after Limit crashes the fuse trips.
/// </summary>
public sealed class TaskbarFuse {
    public const int Limit = 2;
    /// <summary>NTSTATUS error codes have both top bits set; ordinary exit codes don't.</summary>
    public static bool IsCrash(int exitCode) => unchecked((uint)exitCode) >= 0xC0000000;

    public int Crashes { get; private set; }
    public bool Tripped => Crashes >= Limit;

    /// <summary>Only crashes while a look was applied count.</summary>
    public bool ExplorerExited(int exitCode, bool applied) {
        // Once tripped, further crashes are neither counted nor reported. With two applied
        // crashes, the first returns false and the second returns true.
        if (!applied || !IsCrash(exitCode) || Tripped) { return false; }
        Crashes++;
        return Tripped;
    }

    /// <summary>
    /// Clears the count, which also un-trips the fuse.
    /// </summary>
    public void Reset() => Crashes = 0;

    /// <summary>
    /// True only when the UI says on, the feature is actually off, the fuse has been noted, and the
    /// UI has not yet seen the fuse.
    /// </summary>
    public static bool KeepOff(bool uiOn, bool uiSawFuse, bool on, bool fuseNoted) => uiOn && !on && fuseNoted && !uiSawFuse;
}
