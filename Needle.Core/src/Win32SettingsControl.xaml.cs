/*
 * Backs a settings panel bound to itself, covering popup placement, the start menu and the desktop
 * clock. Parse and PlacementToString convert a PopupPlacementPoint to and from text, which is
 * either one of four edge names or "x,y". Most clock setters act only on a real change; they then
 * push every clock field to View.DesktopClock and save it. StartMenu reapplies the start menu, and
 * DesktopClockTransparent reads and writes straight through NeedleSettingsView.View.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Core;
using Needle.Network.Hotspot;
using Needle.Settings;
using Needle.Taskbar;

namespace Needle;

public partial class Win32SettingsControl
{
    public static PopupPlacementPoint? Parse(string point)
    {
        // Text with two or more commas, such as "1,2,3", is rejected with null.
        if (1 < point.Count(it => it == ','))
            return null;
        // Without a comma, only the four exact, case-sensitive names are accepted; for example,
        // "left" gives null.
        if (!point.Contains(','))
        {
            return point switch
            {
                "Left" => PopupPlacementPoint.Left,
                "Right" => PopupPlacementPoint.Right,
                "Top" => PopupPlacementPoint.Top,
                "Bottom" => PopupPlacementPoint.Bottom,
                _ => null,
            };
        }

        // With exactly one comma the split gives two parts. For ",1" the empty x part then fails
        // TryParse, and the result is null.
        if (point.Split(',') is not [var xStr, var yStr])
            return null;
        // The invariant culture is used, so "0.50,1" parses the same in every locale.
        if (!double.TryParse(xStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) return null;
        if (!double.TryParse(yStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return null;
        return new PopupPlacementPoint(x, y);
    }

    /// <summary>
    /// A custom point is written with two decimals in the invariant culture, so X 0.5 and Y 1 give
    /// "0.50,1.00". A non-custom point that equals none of the four named points throws
    /// NotSupportedException.
    /// </summary>
    public static string PlacementToString(PopupPlacementPoint placement) =>
        placement.IsCustom
            ? $"{placement.X.ToString("F2", CultureInfo.InvariantCulture)},{placement.Y.ToString("F2", CultureInfo.InvariantCulture)}"
            : placement switch
            {
                _ when placement.Equals(PopupPlacementPoint.Left) => "Left",
                _ when placement.Equals(PopupPlacementPoint.Right) => "Right",
                _ when placement.Equals(PopupPlacementPoint.Top) => "Top",
                _ when placement.Equals(PopupPlacementPoint.Bottom) => "Bottom",
                _ => throw new NotSupportedException(),
            };

    public Win32SettingsControl()
    {
        // The control is its own DataContext, so the XAML binds directly to the properties below.
        DataContext = this;
        InitializeComponent();
    }

    /// <summary>
    /// PopupPlacementToString is derived from this value, so its change is raised as well.
    /// </summary>
    public PopupPlacementPoint PopupPlacement
    {
        get;
        set
        {
            SetAndRaisePropertyChanged(ref field, value);
            RaisePropertyChanged(nameof(PopupPlacementToString));
        }
    }


    public bool DesktopShowBorderOnlyWhenMouseHover
    {
        get;
        set
        {
            SetAndRaisePropertyChanged(ref field, value);
            RaisePropertyChanged();
        }
    }

    public string PopupPlacementToString =>
        PlacementToString(PopupPlacement);

    /// <summary>
    /// SaveStartMenu runs only when the value actually changes, so assigning the same value does
    /// not reapply the start menu.
    /// </summary>
    public bool StartMenu
    {
        get;
        set
        {
            if (SetAndRaisePropertyChanged(ref field, value))
                SaveStartMenu();
        }
    }

    public bool DesktopClock
    {
        get;
        set
        {
            if (SetAndRaisePropertyChanged(ref field, value))
                SaveDc();
        }
    }

    /// <summary>
    /// The value lives in the stored settings, not in the backing field. Without a settings view or
    /// TaskbarSettings, the getter reads false.
    /// </summary>
    public bool DesktopClockTransparent
    {
        get
        {
            var sv = NeedleSettingsView.View;
            if (sv?.TaskbarSettings is not { } tb_s)
                return false;
            return tb_s.DesktopClockTransparent;
        }
        set
        {
            // The backing field is first set to the stored value, so the change check compares
            // against the saved setting. If there is no settings view, the change is still raised
            // but nothing is saved.
            field = DesktopClockTransparent;
            if (!SetAndRaisePropertyChanged(ref field, value))
                return;
            var sv = NeedleSettingsView.View;
            if (sv?.TaskbarSettings is not { } tb_s)
                return;
            tb_s.DesktopClockTransparent = value;
            sv.Save();
        }
    }

    public string DesktopClockPosition
    {
        get;
        set
        {
            if (SetAndRaisePropertyChanged(ref field, value))
                SaveDc();
        }
    } = "TopLeft";

    public string DesktopClockMonitor
    {
        get;
        set
        {
            if (SetAndRaisePropertyChanged(ref field, value))
                SaveDc();
        }
    } = DesktopClockView.AllMonitorsValue;

    public bool DesktopClockDate
    {
        get;
        set
        {
            if (SetAndRaisePropertyChanged(ref field, value))
                SaveDc();
        }
    } = true;

    public bool DesktopClockTime
    {
        get;
        set
        {
            if (SetAndRaisePropertyChanged(ref field, value))
                SaveDc();
        }
    } = true;

    /// <summary>
    /// IsDesktopClockCustomizedColor depends on this value, so it is raised too before saving.
    /// </summary>
    public string DesktopClockColor
    {
        get;
        set
        {
            if (!SetAndRaisePropertyChanged(ref field, value))
                return;
            RaisePropertyChanged(nameof(IsDesktopClockCustomizedColor));
            SaveDc();
        }
    } = DesktopClockView.ThemeColorValue;

    public bool IsDesktopClockCustomizedColor => DesktopClockColor == DesktopClockView.CustomColorValue;

    public string DesktopClockCustomColor
    {
        get;
        set
        {
            if (SetAndRaisePropertyChanged(ref field, value))
                SaveDc();
        }
    } = DesktopClockView.DefaultCustomColor;

    /// <summary>
    /// The property keeps the raw size; it is normalized only when SaveDc passes it to the clock.
    /// </summary>
    public double DesktopClockSize
    {
        get;
        set
        {
            if (SetAndRaisePropertyChanged(ref field, value))
                SaveDc();
        }
    } = DesktopClockView.DefaultSize;

    public bool DesktopClockGlow
    {
        get;
        set
        {
            if (SetAndRaisePropertyChanged(ref field, value))
                SaveDc();
        }
    } = DesktopClockView.DefaultGlow;

    private void SaveStartMenu()
    {
        View.StartMenu?.ApplyStartMenu();
    }

    /// <summary>
    /// Every clock field is copied on each save, not just the changed one. Color, hex and size pass
    /// through DesktopClockTheme normalizers first. Without a clock view, nothing happens.
    /// </summary>
    private void SaveDc()
    {
        var clock = View.DesktopClock;
        if (clock is null)
            return;
        clock.Position = DesktopClockPosition;
        // A null monitor name falls back to the all-monitors value.
        clock.MonitorName = DesktopClockMonitor ?? DesktopClockView.AllMonitorsValue;
        clock.ShowDate = DesktopClockDate;
        clock.ShowTime = DesktopClockTime;
        clock.ColorMode = DesktopClockTheme.NormalizeColor(DesktopClockColor);
        clock.CustomColorText = DesktopClockTheme.NormalizeHex(DesktopClockCustomColor);
        clock.SizeScale = DesktopClockTheme.NormalizeSize(DesktopClockSize);
        clock.GlowText = DesktopClockGlow;
        clock.Save();
    }
}
