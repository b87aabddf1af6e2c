using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Needle.Localization;
using Windows.Foundation;
using Windows.System;
using Needle.Ipc;
using static Needle.Ui.Sheets.ShapedWindow;

namespace Needle.Ui.Sheets;

/// <summary>The licence code sheet: where a code is typed in and handed to Needle, which checks it ("activate").</summary>
public sealed class CodeSheet
{
    readonly NotchSheetWindow window = new(new Size(380, 230)) { HidesIsland = true };
    readonly TextBox code = new() { PlaceholderText = Strings.Get("Code.Enter") };
    readonly TextBlock status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Colors.White) { Opacity = 0.6 } };

    public bool Shown => window.Shown;

    public CodeSheet()
    {
        var page = new StackPanel { Spacing = 12, Padding = new Thickness(24) };
        page.Children.Add(new TextBlock { Text = Strings.Get("Code.Yours"), FontSize = 17, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = new SolidColorBrush(Colors.White) });
        page.Children.Add(code);
        page.Children.Add(status);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(SheetButton(Strings.Get("Code.Buy"), false, () => Command("buy")));
        buttons.Children.Add(SheetButton(Strings.Get("Code.Activate"), true, Activate));
        page.Children.Add(buttons);
        code.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter) Activate();
            else if (e.Key == VirtualKey.Escape) window.Close_();
        };
        window.SetContent(page);
        window.Closed_ += () => ((App)Application.Current).WindowClosed();
        App.StateChanged += Guarded("code: state", Follow);
    }

    public void Open(int[]? anchor)
    {
        Follow();
        window.Open(anchor);
        code.Focus(FocusState.Programmatic);
    }

    void Activate()
    {
        if (code.Text.Trim() is { Length: > 0 } typed) Command("activate", typed);
    }

    /// <summary>Shows what Needle says of the licence; a code it took puts the sheet away.</summary>
    void Follow()
    {
        var licence = App.State.Licence;
        if (window.Shown && App.EntitledStatus() == "activated")
        {
            window.Close_();
            return;
        }
        status.Text = licence is null ? "" : licence.Working ? Strings.Get("Code.Checking") : licence.Problem ?? "";
    }

    /// <summary>Asks Needle to do something.</summary>
    internal static void Command(string name, string? text = null) =>
        ((App)Application.Current).Send(new UiMessage { Type = "command", Name = name, Text = text });

    /// <summary>A sheet's button: the primary one filled with the accent, the others plain.</summary>
    public static FrameworkElement SheetButton(string text, bool primary, Action click)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 96,
            Padding = new Thickness(16, 7, 16, 7),
            CornerRadius = new CornerRadius(8),
            Foreground = new SolidColorBrush(Colors.White),
            Background = new SolidColorBrush(primary ? Mini.Look.Blue : Mini.Look.White(0.12)),
        };
        button.Click += (_, _) => click();
        return button;
    }
}
