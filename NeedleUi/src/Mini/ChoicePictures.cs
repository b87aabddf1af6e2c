using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Needle.Ui.Mini;

/// <summary>
/// The pictures a choice view shows for its options, each drawn in the ink it is handed: a symbol,
/// a phone screen with an island, a capsule and a card.
/// </summary>
public static class ChoicePictures
{
    /// <summary>A symbol at the chip's own scale — for where the words are the thing being chosen.</summary>
    public static Func<Brush, FrameworkElement> Symbol(string sf) => ink => Kit.Icon(sf, 15, ink);

    /// <summary>A stylized phone screen — the rounded outline, and a capsule inside it near the top,
    /// larger when big.</summary>
    public static Func<Brush, FrameworkElement> Island(bool big) => ink => new Grid
    {
        Width = 30, Height = 20, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new Border { BorderBrush = ink, BorderThickness = new(1.2), CornerRadius = new(4) },
            new Border { Background = ink, Width = big ? 18 : 10, Height = big ? 7.0 : 3.5,
                CornerRadius = new(big ? 3 : 1.75), Margin = new(0, 2.6, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top },
        },
    };

    /// <summary>A wide capsule: glass is a light wash of the ink with a shine, otherwise filled black.</summary>
    public static Func<Brush, FrameworkElement> Capsule(bool glass) => ink => Swatch(26, 11, 5.5, ink, glass ? 0.22 : -1, glass);

    /// <summary>A card: frosted, dark, or a light glass wash with a shine.</summary>
    public static Func<Brush, FrameworkElement> Card(string glass) => ink => glass switch
    {
        "frosted" => Swatch(26, 17, 4, ink, 0.50, false),
        "dark" => Swatch(26, 17, 4, ink, -1, false),
        _ => Swatch(26, 17, 4, ink, 0.12, true),
    };

    private static Grid Swatch(double w, double h, double corner, Brush ink, double wash, bool shine)
    {
        var g = new Grid { Width = w, Height = h, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // A negative wash means a solid black fill instead of a faded copy of the ink; Capsule and
        // Card pass -1 for that.
        if (wash < 0) g.Children.Add(new Border { Background = new SolidColorBrush(Colors.Black), CornerRadius = new(corner) });
        else g.Children.Add(new Border { Background = ink, Opacity = wash, CornerRadius = new(corner) });
        // The shine is inset by the corner radius on both sides so it stays inside the rounded
        // outline.
        if (shine) g.Children.Add(new Border { Background = ink, Height = 1.2, Opacity = 0.9,
            Margin = new(corner, 2, corner, 0), CornerRadius = new(0.6), VerticalAlignment = VerticalAlignment.Top });
        // The outline is added last so it draws on top of the fill and the shine.
        g.Children.Add(new Border { BorderBrush = ink, BorderThickness = new(1.1), CornerRadius = new(corner) });
        return g;
    }
}
