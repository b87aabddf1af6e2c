/*
 * Builds the beat glow part of the mini shell's settings: small preview pictures of each glow
 * style, the Light group with its sliders, pick rows and ink swatches, and a warning card for when
 * there is no capture device. Each control reads its value through a getter and writes through
 * Change with a lambda on the settings, and the closures it adds to binds re-read the settings to
 * bring the control back in line. Slider releases and swatch taps also send "glow.preview". The
 * glow pictures size their parts in SizeChanged handlers, so they fit whatever space the layout
 * gives them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Windowing;
using Needle.Glow;
using Needle.Ui.Glow;
using Needle.Ui.Mini;
using AppWindow = Microsoft.UI.Windowing.AppWindow;
using UiColor = Windows.UI.Color;

namespace Needle.Ui;

public sealed partial class MiniShell : UserControl
{
    // One of the glow pictures, drawn in the picked ink: the rim frames with
    // the notch, the four edge fades, the corner glows, or the music fades.
    private static Grid GlowPicture(string style, UiColor tint)
    {
        // The card gray backing matches the ends of the wallpaper fade added at the bottom, so
        // that fade blends into the picture.
        var pic = new Grid { Background = Look.Brush(Look.Gray(0.1)) };
        switch (style)
        {
            // The rim, edges and corners cases return early, so none of them gets the wallpaper
            // fade below.
            case "rim":
                // Three nested frames at radius 5, fainter the wider they are.
                foreach (var (w, d) in new[] { (8d, 0.08), (5d, 0.1), (2.5, 0.14) })
                    pic.Children.Add(new Border
                    {
                        CornerRadius = new CornerRadius(5),
                        BorderThickness = new Thickness(w),
                        BorderBrush = Look.Brush(GlowBrushes.At(tint, d))
                    });
                // The crisp frame on top, in the chosen ink.
                pic.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(5),
                    BorderThickness = new Thickness(1.4),
                    BorderBrush = Look.Brush(tint)
                });
                // The notch hangs from the top centre with only its lower corners rounded and no
                // top border, so it reads as a cut into the rim.
                var notch = new Border
                {
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    CornerRadius = new CornerRadius(0, 0, 5, 5),
                    Background = Look.Brush(Look.Gray(0.04)),
                    BorderBrush = Look.Brush(tint),
                    BorderThickness = new Thickness(1.4, 0, 1.4, 1.4)
                };
                pic.SizeChanged += (_, e) =>
                {
                    // The notch is 0.34 of the shorter side, e.g. a 120 by 80 picture gives a 27.2
                    // wide notch.
                    notch.Width = Math.Min(e.NewSize.Width, e.NewSize.Height) * 0.34;
                };
                pic.Children.Add(notch);
                return pic;
            case "edges":
                // Four edge fades, all in this ink.
                var f = new
                {
                    top = new Rectangle { VerticalAlignment = VerticalAlignment.Top, Fill = GlowBrushes.Fade(tint, .5, 0, .5, 1) },
                    bottom = new Rectangle { VerticalAlignment = VerticalAlignment.Bottom, Fill = GlowBrushes.Fade(tint, .5, 1, .5, 0) },
                    left = new Rectangle { HorizontalAlignment = HorizontalAlignment.Left, Fill = GlowBrushes.Fade(tint, 0, .5, 1, .5) },
                    right = new Rectangle { HorizontalAlignment = HorizontalAlignment.Right, Fill = GlowBrushes.Fade(tint, 1, .5, 0, .5) }
                };
                pic.SizeChanged += (_, e) =>
                {
                    // Each fade reaches 0.46 of the shorter side, e.g. 100 by 60 gives 27.6, so
                    // opposite fades almost meet in the middle.
                    var short_ = Math.Min(e.NewSize.Width, e.NewSize.Height) * 0.46;
                    f.top.Height = f.bottom.Height = short_;
                    f.left.Width = f.right.Width = short_;
                };
                pic.Children.Add(f.top);
                pic.Children.Add(f.bottom);
                pic.Children.Add(f.left);
                pic.Children.Add(f.right);
                return pic;
            case "corners":
                // One glow per corner, fitted to the picture on each resize.
                var glows = new List<(Rectangle path, double xs, double ys)>();
                // Corners as unit coordinates; each fade runs from its corner toward the opposite
                // one.
                foreach (var (xs, ys) in new[] { (0.0, 0.0), (1.0, 0.0), (0.0, 1.0), (1.0, 1.0) })
                {
                    var glow = new Rectangle { Fill = GlowBrushes.Fade(tint, xs, ys, 1 - xs, 1 - ys) };
                    glows.Add((glow, xs, ys));
                    pic.Children.Add(glow);
                }
                pic.SizeChanged += (_, e) =>
                {
                    var w = e.NewSize.Width; var h = e.NewSize.Height;
                    foreach (var (path, xs, ys) in glows)
                    {
                        // Every glow covers the whole picture and its clip keeps only its corner;
                        // the clip is rebuilt here because the path depends on the new size.
                        path.Width = w; path.Height = h;
                        path.Clip = GlowBrushes.CornerPath(e.NewSize.Width, e.NewSize.Height, xs, ys);
                    }
                };
                return pic;
            default:
                // Music: a fade in from each side, edged with a crisp line in
                // the ink.
                var mu = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
                // The left glow fades across at mid height, with a 2.5 wide ink line on its outer
                // edge; the right side mirrors it.
                mu.Children.Add(new Rectangle { Fill = GlowBrushes.Fade(tint, 0, .5, 1, .5) });
                mu.Children.Add(new Rectangle { Width = 2.5, HorizontalAlignment = HorizontalAlignment.Left, Fill = Look.Brush(tint) });
                var mr = new Grid { HorizontalAlignment = HorizontalAlignment.Right };
                mr.Children.Add(new Rectangle { Fill = GlowBrushes.Fade(tint, 1, .5, 0, .5) });
                mr.Children.Add(new Rectangle { Width = 2.5, HorizontalAlignment = HorizontalAlignment.Right, Fill = Look.Brush(tint) });
                pic.SizeChanged += (_, e) =>
                {
                    // Both side glows take 0.34 of the shorter side, so on a wide picture most of
                    // the middle stays unlit.
                    mr.Width = mu.Width = Math.Min(e.NewSize.Width, e.NewSize.Height) * 0.34;
                };
                pic.Children.Add(mu);
                pic.Children.Add(mr);
                // Only the music style leaves the switch, so only it gets the wallpaper fade.
                break;
        }
        // The wallpaper fade the music glow sits on: the card gray at the
        // top and bottom, clear through the middle.
        var top = Look.Gray(0.1);
        var clear = Look.Gray(0.1, 0);
        // Added last so it lies over the side glows, fading them into card gray at the top and
        // bottom 30 percent.
        pic.Children.Add(new Rectangle
        {
            Fill = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0.5, 0),
                EndPoint = new Windows.Foundation.Point(0.5, 1),
                GradientStops =
                {
                    new GradientStop { Color = top, Offset = 0 },
                    new GradientStop { Color = clear, Offset = 0.3 },
                    new GradientStop { Color = clear, Offset = 0.7 },
                    new GradientStop { Color = top, Offset = 1 }
                }
            }
        });
        return pic;
    }

    private StackPanel GlowLight()
    {
        // Row index 1 means "steady" and any other stored motion shows as index 0; picking 0
        // stores "music".
        var motion = PickRow(L("BeatGlow.Motion"), null, "waveform.path", 160,
            () => s.GlowMotion == "steady" ? 1 : 0,
            i => Change(x => x.GlowMotion = i == 0 ? "music" : "steady"),
            [L("GlowMotion.music"), L("GlowMotion.steady")]);
        // "My own" stands for GlowOwnColors; off shows album colours, and the swatch block and its
        // divider stay hidden.
        var colors = PickRow(L("BeatGlow.Colors"), null, "paintpalette.fill", 206,
            () => s.GlowOwnColors ? 1 : 0,
            i => Change(x => x.GlowOwnColors = i == 1),
            [L("BeatGlow.FromAlbum"), L("BeatGlow.MyOwn")]);
        // Holds the first and second ink swatch rows; each tap stores the ink index into its own
        // setting.
        var swatchBlock = new StackPanel { Spacing = 8, Padding = new Thickness(12, 10, 12, 10) };
        swatchBlock.Children.Add(Swatches(L("BeatGlow.First"),
            () => s.GlowFirst, v => Change(x => x.GlowFirst = v)));
        swatchBlock.Children.Add(Swatches(L("BeatGlow.Second"),
            () => s.GlowSecond, v => Change(x => x.GlowSecond = v)));

        // The divider and swatch block are wrapped in ShownWhen with the same test, so they appear
        // and hide together with "My own".
        var g = Kit.Group(look, L("BeatGlow.Light"), MotionAbout(),
            GlowSlider(L("BeatGlow.Thickness"), () => s.GlowThickness,
                v => Change(x => x.GlowThickness = v)),
            Kit.Divider(look),
            GlowSlider(L("BeatGlow.Brightness"), () => s.GlowBrightness,
                v => Change(x => x.GlowBrightness = v)),
            Kit.Divider(look),
            motion,
            Kit.Divider(look),
            colors,
            ShownWhen(Kit.Divider(look), () => s.GlowOwnColors),
            ShownWhen(swatchBlock, () => s.GlowOwnColors),
            Kit.Divider(look),
            SwitchRow(L("BeatGlow.OnLock"), L("BeatGlow.OnLockDetail"), "lock.fill",
                () => s.GlowOnLock, v => Change(x => x.GlowOnLock = v)));
        var gd = g.Children;
        // The caption is rebound only when the group's last child is a TextBlock; otherwise it
        // keeps the text from the first MotionAbout call.
        if (gd[^1] is TextBlock about)
            // Rewrite the group's caption for the picked motion.
            binds.Add(() => about.Text = MotionAbout());
        return g;
    }

    // The caption for the picked motion.
    private string MotionAbout() =>
        L(s.GlowMotion == "steady" ? "GlowMotion.steadyAbout" : "GlowMotion.musicAbout");

    // Thickness and Brightness rows: dragging changes the setting, release
    // asks for a glow preview.
    private Grid GlowSlider(string title, Func<double> get, Action<double> set)
    {
        // A fixed 74 wide label column; the slider takes the remaining width.
        var row = new Grid { MinHeight = SaleGlowRadius, Padding = new Thickness(12, 0, 12, 0), ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var label = Kit.Text(title, 12.5, Kit.Regular, look.Label);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        var slider = new MacSlider(look, double.NaN, get()) { VerticalAlignment = VerticalAlignment.Center };
        slider.Changed += v =>
        {
            // Values are kept to three decimals, e.g. 0.123456 is stored as 0.123.
            Change(x => set(Math.Round(v, 3)));
        };
        // Release: preview the glow.
        slider.AddHandler(UIElement.PointerReleasedEvent,
            new PointerEventHandler((_, _) => Command("glow.preview", null)),
            handledEventsToo: true);
        Grid.SetColumn(slider, 1);
        row.Children.Add(slider);
        // The slider is reset from the setting only while not being dragged and only when off by
        // more than 0.002; the 0.0005 at most lost to rounding never trips it.
        binds.Add(() => { if (!slider.Dragging && Math.Abs(slider.Value - get()) > 0.002) slider.Set(get()); });
        return row;
    }

    // A row of ink swatches; the picked ink wears a ring.
    private StackPanel Swatches(string title, Func<int> get, Action<int> set)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var label = Kit.Text(title, 11.5, Kit.Regular, look.Label);
        label.Width = 48;
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        // One swatch per ink in table order; the loop index is the value stored in the setting.
        for (var i = 0; i < GlowColors.Inks.Length; i++)
        {
            // A per-iteration copy, since the for variable is shared and would read as Inks.Length
            // in every closure.
            var idx = i;
            var ink = GlowColors.Inks[i];
            var picked = new Grid { Width = 23, Height = 23 };
            picked.Children.Add(new Ellipse
            {
                Width = 18, Height = 18,
                Fill = Look.Brush(Look.Rgba(ink.R, ink.G, ink.B)),
                Stroke = look.PrimaryBrush(0.2), StrokeThickness = 0.5
            });
            var ring = new Ellipse { StrokeThickness = 1.5 };
            picked.Children.Add(ring);
            // The ring is drawn at 0.85 only for the swatch whose index matches the setting and is
            // clear on the rest.
            binds.Add(() => ring.Stroke = look.PrimaryBrush(get() == idx ? 0.85 : 0));
            // The setting is changed before the preview command, so the preview runs after the new
            // ink is stored.
            row.Children.Add(Kit.Tap(picked, () => { Change(_ => set(idx)); Command("glow.preview", null); }));
        }
        return row;
    }

    // The deafness state: with no capture device the glow has nothing to
    // listen to.
    private Border DeafHint()
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = Kit.SettingIcon(look, "waveform.slash", 26);
        icon.VerticalAlignment = VerticalAlignment.Top;
        // The icon's own glyph is replaced by the drawn symbol, light on dark looks and dark on
        // light ones.
        icon.Child = SlashedWave(12.48, look.Dark ? Look.White(0.92) : Look.Black(0.72));
        row.Children.Add(icon);
        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(Kit.Text(L("BeatGlow.Deaf"), 12, Kit.Semibold, look.Label));
        text.Children.Add(Kit.Text(
            L("BeatGlow.DeafDetail"),
            10.5, Kit.Regular, look.Secondary, true));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        // Wrapped as a card with the orange alert treatment and 10 of inner padding.
        return Kit.Card(look, row, new Thickness(10), alert: Look.Orange);
    }

    // A waveform-with-slash symbol in an explicit ink: Segoe Fluent has no
    // such glyph, so it is composed of five level bars crossed by a
    // diagonal slash.
    private static Grid SlashedWave(double size, UiColor color)
    {
        // The symbol box is 1.15 times the given size, e.g. 12.48 gives 14.352; every bar and the
        // slash are scaled from it.
        var pic = size * 1.15;
        var g = new Grid { Width = pic, Height = pic, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var levels = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = pic * 0.1,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Bar heights are fractions of 0.8 of the box, so the tallest middle bar is 11.48 at a
        // 14.352 box; five bars and four gaps, each 0.1 of the box, span 0.9 of it.
        foreach (var sv in new[] { 0.35, 0.7, 1.0, 0.6, 0.3 })
            levels.Children.Add(new Rectangle
            {
                Width = pic * 0.1, Height = pic * 0.8 * sv,
                RadiusX = pic * 0.05, RadiusY = pic * 0.05,
                Fill = Look.Brush(color),
                VerticalAlignment = VerticalAlignment.Center
            });
        g.Children.Add(levels);
        // The slash runs from the 10 percent point to the 90 percent point on the diagonal, with
        // round caps and bar-width thickness, drawn over the bars.
        g.Children.Add(new Line
        {
            X1 = pic * 0.1, Y1 = pic * 0.1, X2 = pic * 0.9, Y2 = pic * 0.9,
            Stroke = Look.Brush(color), StrokeThickness = pic * 0.1,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        });
        return g;
    }

}
