using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Needle.Localization;
using Windows.Foundation;
using Windows.System;
using Needle.Ipc;
using Needle.Ui.Mini;
using static Needle.Ui.Sheets.ShapedWindow;

namespace Needle.Ui.Sheets;

/// <summary>The licence code sheet: where a code is typed in and handed to Needle, which checks it ("activate").</summary>
public sealed class CodeSheet
{
    readonly NotchSheetWindow window = new(new Size(380, 230)) { HidesIsland = true };
    readonly TextBox code = new()
    {
        PlaceholderText = Strings.Get("Code.Enter"),
        MinWidth = 0, MinHeight = 0, Padding = new Thickness(0),
        VerticalAlignment = VerticalAlignment.Center, FontFamily = Kit.Inter, FontSize = 13,
        BorderThickness = new Thickness(0), Background = Look.Brush(Colors.Transparent),
        Foreground = Look.Brush(Colors.White), PlaceholderForeground = Look.Brush(Look.White(0.35)),
        IsSpellCheckEnabled = false, IsTextPredictionEnabled = false,
        IsTextScaleFactorEnabled = false, UseSystemFocusVisuals = false,
    };
    readonly TextBlock status = Kit.Text("", 12, Kit.Regular, Look.Brush(Look.White(0.6)), true);

    public bool Shown => window.Shown;

    public CodeSheet()
    {
        MiniShell.Plain(code, code.PlaceholderForeground);
        var page = new StackPanel { Spacing = 12, Padding = new Thickness(24) };
        page.Children.Add(Kit.Text(Strings.Get("Code.Yours"), 17, Kit.Semibold, Look.Brush(Colors.White)));
        page.Children.Add(new Border { Height = 36, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(9), Background = Look.Brush(Look.White(0.1)), Child = code });
        page.Children.Add(status);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(SheetButton(Strings.Get("Code.Buy"), false, () => Command("buy")));
        buttons.Children.Add(SheetButton(Strings.Get("Code.Activate"), true, Activate));
        page.Children.Add(buttons);
        // Enter works like the Activate button, and Escape closes the sheet. Other keys are left
        // to the text box.
        code.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter) Activate();
            else if (e.Key == VirtualKey.Escape) window.Close_();
        };
        window.SetContent(page);
        window.Closed_ += () => ((App)Application.Current).WindowClosed();
        // Follow runs on every state change, so the status line and the close after activation
        // keep up with Needle while the sheet is open.
        App.StateChanged += Guarded("code: state", Follow);
    }

    public void Open(int[]? anchor)
    {
        // Runs before Open so the status is current when the sheet appears. While the sheet is not
        // yet shown, Follow cannot close it.
        Follow();
        window.Open(anchor);
        // Focus comes after Open, so typing goes straight into the box.
        code.Focus(FocusState.Programmatic);
    }

    void Activate()
    {
        // Only the trimmed code is sent. Empty or all-whitespace text sends nothing.
        if (code.Text.Trim() is { Length: > 0 } typed) Command("activate", typed);
    }

    /// <summary>Shows what Needle says of the licence; a code it took puts the sheet away.</summary>
    void Follow()
    {
        var licence = App.State.Licence;
        // The sheet closes only while it is shown, and the return skips the status update.
        if (window.Shown && App.EntitledStatus() == "activated")
        {
            window.Close_();
            return;
        }
        // Order matters. No licence clears the line, and Working shows the checking text even when
        // a problem is set. A problem is looked up as "Licence.Problem." plus its name.
        status.Text = licence is null ? "" : licence.Working ? Strings.Get("Code.Checking")
            : licence.Problem is { } problem ? Kit.NoLoneWord(Strings.Get("Licence.Problem." + problem)) : "";
    }

    /// <summary>Asks Needle to do something.</summary>
    internal static void Command(string name, string? text = null) =>
        ((App)Application.Current).Send(new UiMessage { Type = "command", Name = name, Text = text });

    /// <summary>A sheet's button: the primary one white with black ink, the others faint with white ink.</summary>
    public static FrameworkElement SheetButton(string text, bool primary, Action click)
    {
        var label = Kit.Text(text, 13, Kit.Semibold, Look.Brush(primary ? Colors.Black : Colors.White));
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        // CornerRadius 17 is half the 34 height, so both ends are fully round.
        return Kit.Tap(new Border
        {
            Height = 34,
            MinWidth = 96,
            Padding = new Thickness(18, 0, 18, 0),
            CornerRadius = new CornerRadius(17),
            Background = Look.Brush(primary ? Colors.White : Look.White(0.14)),
            Child = label,
        }, click);
    }
}
