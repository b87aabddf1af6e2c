using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Needle.Localization;
using Needle.Ui.Mini;
using Windows.Foundation;

namespace Needle.Ui.Sheets;

/// <summary>The card beside the island during the welcome tour: the step asked for (point, click, drag), its tick once done, and the ways on.</summary>
public sealed class TourCardWindow
{
    readonly WelcomeSheet sheet;
    readonly NotchSheetWindow window = new(new Size(320, 150));
    readonly TextBlock step = Kit.Text("", 15, Kit.Semibold, Look.Brush(Colors.White), true);

    public bool Shown => window.Shown;

    public TourCardWindow(WelcomeSheet sheet)
    {
        this.sheet = sheet;
        var page = new StackPanel { Spacing = 12, Padding = new Thickness(20) };
        page.Children.Add(step);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(CodeSheet.SheetButton(Strings.Get("Tour.SkipTour"), false, ShapedWindow.Guarded("tour card: skip all", sheet.CloseAll)));
        buttons.Children.Add(CodeSheet.SheetButton(Strings.Get("Tour.SkipStep"), true, ShapedWindow.Guarded("tour card: skip", sheet.SkipStep)));
        page.Children.Add(buttons);
        window.SetContent(page);
    }

    public void Open(int[] anchor)
    {
        Update();
        window.Open(anchor);
    }

    public void Hide() => window.Close_();

    /// <summary>Shows the sheet's step as it stands now.</summary>
    public void Update()
    {
        var key = "Tour.Card." + sheet.CurrentStep + (sheet.CurrentStep == WelcomeSheet.Step.Drag && !sheet.HasMusic ? ".NoMusic" : "");
        step.Text = Kit.NoLoneWord((sheet.StepDone ? "\u2713 " : "") + Strings.Get(key));
    }
}
