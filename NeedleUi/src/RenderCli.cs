/*
 * Runs the UI from the command line to render it or to test how it behaves. Job finds a flag and
 * the folder after it among the arguments, and Run sends that pair to one of the renders. Caption
 * poses the mini window off the screen, moves it through sizes, a tour, a theme and a page with a
 * back button, and checks what each point answers to a hit test. HitTest drives those checks by
 * asking the real windows, and each result is written both to the console and to caption.txt.
 * State, Settings and PosedMixer build the fixed posed state that the renders show.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Needle.Audio;
using Needle.Ipc;
using static Needle.Platform.Native;
using Needle.Rendering;
using Needle.Settings;
using Needle.Taskbar;
using Needle.Ui.Mini;
using Needle.Updates;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop;
using static Needle.Ui.Sheets.ShapedWindow;

namespace Needle.Ui;

internal static partial class RenderCli {

    /// <summary>
    /// Hit-test codes as WM_NCHITTEST returns them. HitName turns these, and a few other codes,
    /// into readable names.
    /// </summary>
    const int HTCLIENT = 1;
    const int HTCAPTION = 2;
    const int HTMINBUTTON = 8;
    const int HTMAXBUTTON = 9;
    const int HTCLOSE = 20;

    const string ACode = "NDL-XXXX-XXXX-XXXX-XXXX";

    [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
    static extern bool EnumChildWindows(nint parent, EnumProc proc, nint data);

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint h, char[] name, int max);

    [DllImport("user32.dll", EntryPoint = "ChildWindowFromPointEx")]
    static extern nint ChildWindowFromPointEx(nint parent, POINT at, uint flags);

    [DllImport("user32.dll", EntryPoint = "ScreenToClient")]
    static extern bool ScreenToClient(nint h, ref POINT at);

    [DllImport("user32.dll", EntryPoint = "GetParent")]
    static extern nint GetParent(nint h);

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    static extern nint SendMessage(nint h, uint msg, nint w, nint l);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
    static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", EntryPoint = "TerminateProcess")]
    static extern bool TerminateProcess(nint process, uint code);

    [LibraryImport("user32.dll")]
    private static partial nint GetDC(nint hwnd);

    [LibraryImport("user32.dll")]
    private static partial int ReleaseDC(nint hwnd, nint dc);

    [LibraryImport("gdi32.dll")]
    private static partial nint CreateCompatibleDC(nint dc);

    [LibraryImport("gdi32.dll")]
    private static partial nint SelectObject(nint dc, nint obj);

    [LibraryImport("gdi32.dll")]
    private static partial nint CreateRectRgn(int left, int top, int right, int bottom);

    [LibraryImport("user32.dll")]
    private static partial int GetWindowRgn(nint hwnd, nint region);

    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool PrintWindow(nint hwnd, nint dc, uint flags);

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool PtInRegion(nint region, int x, int y);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hwnd, ref POINT point);

    /// <summary>
    /// Poses the mini window off the screen and checks what its title row answers to hit tests: at
    /// its least size and 1000 wide, under the tour, in the White look and on a page with a way back.
    /// </summary>
    static async Task<bool> Caption(string folder) {
        // The folder is created before the delete, so File.Delete finds its directory and does
        // nothing when there is no old file. Write appends, so the delete leaves the file with
        // only this run's lines.
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "caption.txt");
        File.Delete(file);
        var app = (App)Application.Current;
        MiniWindow mini = app.PoseMini();
        // wizards down, so the shell is what the mini shows
        var open = State();
        // This replaces the whole Other dictionary, so the posed state carries only this one entry
        // in it.
        open.Settings.Other = new Dictionary<string, JsonElement> { ["miniTourSeen"] = JsonSerializer.SerializeToElement(true) };
        App.Pose(open);

        mini.OpenOffScreen();
        await mini.Shell.Taking;
        // A fixed wait after the shell reports it is ready, so layout has time to finish before
        // the first measurements.
        await Task.Delay(800);
        nint hwnd = WindowNative.GetWindowHandle(mini);
        // Converts layout units to physical pixels: at a scale of 1.5, the point 264 lands at 396
        // px. If there is no XamlRoot yet, the scale is taken as 1.
        double scale = mini.Shell.XamlRoot?.RasterizationScale ?? 1;
        var bar = mini.AppWindow.TitleBar;
        var nonClient = InputNonClientPointerSource.GetForWindowId(mini.AppWindow.Id);
        Mark("opened");

        // the window's children and each one's class
        EnumChildWindows(hwnd, (child, _) => { Write($"child: {ClassOf(child)}"); return true; }, 0);
        bool ok = true;
        // RightInset is the physical width of the system caption buttons. Dividing it by the scale
        // and by 3 gives one button in layout units, so an inset of 207 at a scale of 1.5 gives
        // 46. With no inset, 46 is used as the width.
        double button = bar.RightInset > 0 ? bar.RightInset / scale / 3 : 46;
        double row = mini.Shell.PoseRowHeight;
        double mid = row / 2;
        // ok only collects results with &=, so a failed check never stops the checks after it and
        // every line still gets logged.
        ok &= CheckRow("620 wide");

        if (mini.Shell.PoseFocusSearch()) {
            mini.PoseOpeningFocus();
            // This passes when the search field no longer has the keyboard after the opening
            // focus.
            bool focused = !mini.Shell.PoseSearchFocused;
            ok &= focused;
            Write("the search field focused, then an opening: "
                + (focused ? "the field let go of the keyboard" : "the field still has it — should have let go"));
        } else {
            Write("the search field took no focus in the window off the screen: the opening's focus not checked");
        }
        // The point is 264 layout units across but only one physical pixel down, right at the top
        // edge. It is only logged and does not count toward ok.
        var act = new POINT { X = (int)Math.Round(264 * scale), Y = 1 };
        ClientToScreen(hwnd, ref act);
        Write($"the top edge: {HitName(HitTest(hwnd, act).Item1)}");

        // a window this monitor fits: 1000 wide, 620 the bar's least
        mini.AppWindow.Resize(new SizeInt32((int)Math.Round(1000 * scale), (int)Math.Round(700 * scale)));
        await Task.Delay(600);
        Mark("made 1000 wide");
        ok &= CheckRow("1000 wide");
        // Asks for 300x200 physical pixels, well below the least size, so the window should clamp
        // to 620x540 layout units. At a scale of 1.25 that is 775x675. If ContentRect returns
        // nothing, GetValueOrDefault gives 0x0 and the check fails.
        mini.AppWindow.Resize(new SizeInt32(300, 200));
        await Task.Delay(400);
        var asked = MiniWindow.ContentRect(hwnd).GetValueOrDefault();
        bool least = asked.Width == (int)Math.Round(620 * scale)
            && asked.Height == (int)Math.Round(540 * scale);
        ok &= least;
        Write($"asked 300x200: content {asked.Width}x{asked.Height}{(least ? "" : " — should be its least size")}");
        await Task.Delay(400);

        // under the tour the title row is the tour's, not the caption's, till the tour goes
        mini.Shell.PoseTour(0, true);
        await Task.Delay(400);
        Mark("under the tour");
        ok &= CheckHit("under the tour, the title row", 264, mid, HTCLIENT);
        ok &= CheckHit("under the tour, the list's record", 26, mid, HTCLIENT);
        // Offsets from the right edge aim at button centres: 0.5 button is Close, 1.5 is Maximize
        // and 2.5 is Minimize, which assumes three equal buttons.
        ok &= CheckHit("under the tour, Close", mini.Shell.ActualWidth - 0.5 * button, mid, HTCLOSE);
        ok &= CheckDrag("under the tour");
        mini.AppWindow.Resize(new SizeInt32((int)Math.Round(1000 * scale), (int)Math.Round(700 * scale)));
        await Task.Delay(600);
        Mark("under the tour, made 1000 wide");
        ok &= CheckDrag("under the tour, 1000 wide");
        ok &= CheckHit("under the tour, 1000 wide, the title row", 264, mid, HTCLIENT);
        ok &= CheckHit("under the tour, 1000 wide, Maximize", mini.Shell.ActualWidth - 1.5 * button, mid, HTMAXBUTTON);
        mini.AppWindow.Resize(new SizeInt32(300, 200));
        await Task.Delay(600);
        Mark("under the tour, back at its least");
        ok &= CheckDrag("under the tour, back at its least");
        mini.Shell.PoseTourEnd();
        await Task.Delay(400);
        Mark("the tour gone");
        // Once the tour has ended, the same point must be a caption again, so dragging from it
        // works.
        ok &= CheckHit("the tour gone, the title row", 264, mid, HTCAPTION);

        // the White look — the title row is the caption there too
        mini.Shell.PoseChange(s => s.MiniTheme = "white");
        await Task.Delay(600);
        Mark("in the White look");
        ok &= CheckHit("in the White look, the title row", 264, mid, HTCAPTION);
        ok &= CheckHit("in the White look, the list's record", 26, mid, HTCAPTION);
        // a page with a way back — the title row gives the way back to the page it came from
        mini.Shell.Pose(MiniShell.Page.WallpaperEffects);
        await Task.Delay(600);
        // TitleKept gives rectangles in layout units as (x, y, width, height). Exactly one is
        // expected; none, or more than one, fails the run.
        var kept = mini.Shell.TitleKept();
        if (kept != null && kept.Count == 1) {
            var (bx, by, bw, bh) = kept[0];
            double cx = bx + bw / 2, cy = by + bh / 2;
            ok &= CheckHit("Wallpaper Effects, its way back", cx, cy, HTCLIENT);
            // Two units inside the left end checks that the whole width of the back button is
            // kept, not just its centre.
            ok &= CheckHit("Wallpaper Effects, the way back's left end", bx + 2, cy, HTCLIENT);
            ok &= CheckHit("Wallpaper Effects, the row right of the way back", bx + bw + 40, mid, HTCAPTION);
            ok &= CheckHit("Wallpaper Effects, the list's record", 26, mid, HTCAPTION);
            bool went = mini.Shell.GoBack();
            await Task.Delay(600);
            Write($"the way back taken: {(went ? "the Desktop page" : "stayed — should have gone back")}");
            ok &= went;
            // After going back, the point where the back button stood must be a caption again,
            // which shows the kept region was taken away.
            ok &= CheckHit("back on Desktop, where the way back stood", cx, cy, HTCAPTION);
        } else {
            Write("Wallpaper Effects: no way back in the title row — should be one");
            ok = false;
        }
        Write(ok ? "ok" : "FAILED");
        return ok;

        // Each line opens the file, appends to it and closes it again, so whatever was written
        // before a crash stays in the file.
        void Write(string line) {
            Console.WriteLine(line);
            File.AppendAllText(file, line + Environment.NewLine);
        }

        void Mark(string what) => Write($"— {what}: {mini.AppWindow.ClientSize.Width}x{mini.AppWindow.ClientSize.Height} px");

        // What the window answers at a point of the client area, in layout units, against what it should.
        bool CheckHit(string what, double x, double y, int want) {
            // Layout units are scaled to physical client pixels, then moved to screen coordinates,
            // because HitTest works in screen space.
            var at = new POINT { X = (int)Math.Round(x * scale), Y = (int)Math.Round(y * scale) };
            ClientToScreen(hwnd, ref at);
            var (hit, path) = HitTest(hwnd, at);
            // The chain of windows that were asked is shown only when the answer is wrong.
            Write($"{what}: {HitName(hit)}{(hit == want ? "" : $" — should be {HitName(want)} ({path})")}");
            return hit == want;
        }

        // The title row is the caption, and its buttons are the window's own.
        bool CheckRow(string what) =>
            CheckHit(what + ", the title row", 264, mid, HTCAPTION)
            & CheckHit(what + ", Close", mini.Shell.ActualWidth - 0.5 * button, mid, HTCLOSE)
            & CheckHit(what + ", Minimize", mini.Shell.ActualWidth - 2.5 * button, mid, HTMINBUTTON);

        // The click-through regions leave the caption buttons alone, so the window can still be closed and moved.
        bool CheckDrag(string what) {
            // Every click-through rectangle must end left of where the caption buttons start, at
            // the client width minus RightInset. With a width of 1500 and an inset of 138, each
            // right edge must be at most 1362. When there is no inset, the check passes.
            var free = bar.RightInset <= 0 || nonClient.GetRegionRects(NonClientRegionKind.Passthrough)
                .All(r => r.X + r.Width <= mini.AppWindow.ClientSize.Width - bar.RightInset);
            Write($"{what}: {(free ? "the caption buttons stay the window's" : "a click-through region covers the caption buttons")}");
            return free;
        }
    }

    /// <summary>
    /// What the window under a screen point answers to WM_NCHITTEST: drilled down to the deepest
    /// child there, then asked from that child up to the top window till one answers other than
    /// HTTRANSPARENT. Every window asked is kept with its answer.
    /// </summary>
    static (int, string) HitTest(nint top, POINT at) {
        // 3 = CWP_SKIPINVISIBLE | CWP_SKIPDISABLED
        nint grill = top;
        POINT gp;
        while (true) {
            gp = at;
            ScreenToClient(grill, ref gp);
            nint next = ChildWindowFromPointEx(grill, gp, 3);
            if (next == 0 || next == grill) break;
            grill = next;
        }

        var seen = new List<string>();
        // Screen coordinates are packed the way WM_NCHITTEST expects: x in the low word and y in
        // the high word. For x 300 and y 40 this gives 0x0028012C, and the masks keep negative
        // values to 16 bits.
        nint lParam = ((at.Y & 0xFFFF) << 16) | (at.X & 0xFFFF);
        // The loop climbs through the parents, and after asking top it sets h to 0. Windows above
        // top are never asked.
        for (nint h = grill; h != 0; h = h != top ? GetParent(h) : 0) {
            // 0x84 = WM_NCHITTEST
            int answer = (int)SendMessage(h, 0x84, 0, lParam);
            seen.Add($"{ClassOf(h)}={HitName(answer)}");
            // -1 is HTTRANSPARENT, which passes the question to the parent. The first window that
            // answers anything else decides the result.
            if (answer != -1) return (answer, string.Join(" → ", seen));
        }
        // Every window answered HTTRANSPARENT, so the result is -1 along with the full chain.
        return (-1, string.Join(" → ", seen));
    }

    /// <summary>
    /// Codes that are not listed come out as "hit n" so that the log still shows them.
    /// </summary>
    static string HitName(int hit) => hit switch {
        -1 => "HTTRANSPARENT", 0 => "HTNOWHERE", HTCLIENT => "HTCLIENT",
        HTCAPTION => "HTCAPTION", 3 => "HTSYSMENU", HTMINBUTTON => "HTMINBUTTON",
        HTMAXBUTTON => "HTMAXBUTTON", 12 => "HTTOP", HTCLOSE => "HTCLOSE",
        _ => $"hit {hit}",
    };

    static string ClassOf(nint h) {
        var name = new char[256];
        // GetClassName returns the number of characters it copied, or 0 on failure. Math.Max keeps
        // the length at 0 or more, and names are cut at 256 characters.
        int n = GetClassName(h, name, name.Length);
        return new string(name, 0, Math.Max(0, n));
    }

    /// <summary>The flag an invocation asked for, and the folder after it — null if it asked neither.</summary>
    public static (string Flag, string Folder)? Job(string[] argv) {
        // The loop stops one short of the end, so a flag counts only when something follows it. A
        // flag given as the last argument is ignored, and the first flag found wins.
        for (int i = 0; i < argv.Length - 1; i++)
            if (Flags.Contains(argv[i])) return (argv[i], argv[i + 1]);
        return null;
    }

    public static async Task Run(string flag, string folder) {
        // Any flag not listed here, including ones Job accepts, falls through to RenderSnapshots.
        switch (flag) {
            case "--render-caption": await Caption(folder); break;
            case "--render-now": await NowPlaying(folder, false); break;
            case "--render-sale": await NowPlaying(folder, true); break;
            default: await RenderSnapshots(folder); break;
        }
    }

    /// <summary>
    /// The same base settings serve every render, with only the mini theme varying; the default is
    /// "album".
    /// </summary>
    static Needle.Settings.NeedleSettings Settings(string theme = "album") =>
        new() {
            IslandLook = "glass", GlassTint = 0, Weather = true, IdleWeather = true,
            BeatGlow = true, MiniTheme = theme,
        };

    /// <param name="licence">the licence the shot shows. Null is Free.</param>
    /// <param name="update">the update the shot shows. Null is up to date.</param>
    static UiMessage State(LicenceState? licence = null, UpdateState? update = null) => new() {
        Type = "state", Settings = Settings(),
        Login = true,
        Licence = licence ?? new LicenceState("free", 0, null, null, false, null, null),
        Update = update ?? new UpdateState("upToDate", "1.0.8", null, 0, 0, null,
            new DateTimeOffset(DateTime.Today.AddHours(14).AddMinutes(59)).ToUnixTimeMilliseconds(), true),
        Mixer = PosedMixer(),
        Notifications = "allowed",
    };

    /// <summary>Three output devices and four sessions for the mixer.</summary>
    static MixerState PosedMixer() => new(
        [
            new OutputDevice("spk", "Speakers (Realtek(R) Audio)", OutputKind.Speakers),
            new OutputDevice("bt", "WH-1000XM4", OutputKind.Headphones),
            new OutputDevice("hdmi", "LG ULTRAGEAR", OutputKind.Hdmi),
        ],
        DefaultId: "spk", Volume: 0.62, Muted: false,
        Apps: [
            new AppAudio("spotify", "Spotify", null, 0.80, false, null, Active: false),
            new AppAudio("edge", "Microsoft Edge", System.IO.File.Exists(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Microsoft\Edge\Application\msedge.exe")
                ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Microsoft\Edge\Application\msedge.exe" : null,
                0.45, false, null, Active: false),
            new AppAudio("discord", "Discord", null, 1.0, false, "bt"),
            new AppAudio("system", "System Sounds", System.IO.File.Exists(
                Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\SndVol.exe")
                ? Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\SndVol.exe" : null,
                0.5, true),
        ], PerAppOutput: true, Brightness: 0.7);
}
