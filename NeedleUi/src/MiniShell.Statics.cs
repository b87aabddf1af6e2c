/*
 * Holds the mini shell's shared constants: accent and sale colours, springs, layered shadow
 * recipes, ordered page and style names, settings row groupings and a render flag read once from
 * the command line. It also has small helpers that forward to display resolution, localisation and
 * highlight movement. SaleButton is a self-contained pressable grid. It draws a blurred pink glow
 * bitmap behind its face, rebuilds that bitmap only when its width changes, and runs its action
 * only when a press is released inside its bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Needle.Animation;
using Needle.Displays;
using Needle.Imaging;
using Needle.Settings;
using Needle.Ui.Gallery;
using Needle.Ui.Mini;
using Windows.Foundation;
using Windows.UI;

namespace Needle.Ui;

public sealed partial class MiniShell : UserControl
{
    static readonly Color LyricsAccent = Mini.Look.Rgba(1.0, 0.36, 0.48);
    static readonly Color KeysAccent = Mini.Look.Rgba(0.56, 0.38, 1.0);
    static readonly Spring VinylSpring = new(0.6, 0.8);
    static readonly Color SalePink = Color.FromArgb(byte.MaxValue, byte.MaxValue, 59, 107);
    static readonly Color SaleBadgeInk = Color.FromArgb(byte.MaxValue, 224, 30, 85);
    static readonly FontFamily SaleMono = new("ms-appx:///Assets/Fonts/JetBrainsMono.ttf#JetBrains Mono");

    private static readonly string[] DesktopStyles = ["turntable", "sleeve", "aura", "words", "live"];
    private static readonly string[] GlowStyles = ["rim", "edges", "corners", "sides"];

    /// <summary>
    /// Each pair is one shadow layer, an offset and an opacity; this variant stacks five layers
    /// reaching 7 units out, against three layers reaching 3.5 in PlainShadow.
    /// </summary>
    static readonly (double Offset, double Opacity)[] PickedShadow =
        [(1, 0.05), (2, 0.045), (3.5, 0.03), (5, 0.017), (7, 0.008)];
    static readonly (double Offset, double Opacity)[] PlainShadow =
        [(1, 0.042), (2, 0.023), (3.5, 0.01)];

    static IReadOnlyList<string> ResolveDisplays(string choice, IReadOnlyList<DisplayInfo> screens) => DisplayChoice.Resolve(choice, screens);

    /// <summary>
    /// Only the exact string "cursor" counts as the default choice; any other value gives false.
    /// </summary>
    internal static bool SettingsDefault(string choice) => choice == "cursor";

    /// <summary>
    /// The localised "Lock.Minutes" pattern receives the minute count as its first format argument.
    /// </summary>
    internal static string MinutesText(int m) => string.Format(L("Lock.Minutes"), m);

    private void SnapHighlight() => MoveHighlight(false);

    /// <summary>
    /// Five layers spreading from offset 2 to 20 while their opacity falls from 0.07 to 0.01.
    /// </summary>
    static readonly (double Offset, double Opacity)[] SheetShadow =
        [(2, 0.07), (5, 0.05), (9, 0.035), (14, 0.02), (20, 0.01)];

    static readonly string[] PageSpots = ["nowPlaying", "tiles", "look", "islandPages", "shape", "generalSound",
        "generalScreenSaver", "taskbarWhen", "keySounds", "buddy", "islandScreen", "displaysLock", "lockGlass",
        "clockPosition"];

    static readonly Spring PageSpring = new(0.36, 0.86);

    static readonly HashSet<string> SpotsFromTop = ["livePicker"];

    /// <summary>
    /// Maps the lock player's glass and size rows to one group name and the lock clock's glass and
    /// size rows to another; rows not listed have no entry.
    /// </summary>
    static readonly Dictionary<string, string> RowGroups = new()
    {
        ["Mini.Lock.Glass"] = "lockPlayer",
        ["Mini.Lock.PlayerSize"] = "lockPlayer",
        ["Mini.Lock.ClockGlass"] = "lockClock",
        ["Mini.Lock.ClockSize"] = "lockClock"
    };

    /// <summary>
    /// Evaluated once when the type initialises: true when any argument starts with "--render-",
    /// except arguments starting with "--render-timing" and the exact argument
    /// "--render-soft-edge"; "--render-timing=1" on its own leaves it false.
    /// </summary>
    static readonly bool Picturing = Environment.GetCommandLineArgs()
        .Any(a => a.StartsWith("--render-", StringComparison.Ordinal)
            && !a.StartsWith("--render-timing", StringComparison.Ordinal)
            && a != "--render-soft-edge");

    static readonly Spring HopSpring = new(0.45, 0.55);

    /// <summary>
    /// Only the spot and text are required; the mood defaults to Resting, and the action, done
    /// value and page default to null.
    /// </summary>
    private sealed record TourStep(string Spot, string Text, BuddyMood Mood = BuddyMood.Resting,
        string? Action = null, string? Done = null, Page? On = null);

    /// <summary>
    /// Pairs getter and setter delegates for a mode string and a colour string, so callers can read
    /// and write one settings location through the same shape.
    /// </summary>
    private sealed record Slot(Func<NeedleSettings, string> Mode, Action<NeedleSettings, string> SetMode,
        Func<NeedleSettings, string> Color, Action<NeedleSettings, string> SetColor);

    /// <summary>
    /// Binds the slot to the taskbar's own Mode and Color settings.
    /// </summary>
    static readonly Slot BaseSlot = new(s => s.Taskbar.Mode, (s, v) => s.Taskbar.Mode = v,
        s => s.Taskbar.Color, (s, v) => s.Taskbar.Color = v);

    /// <summary>
    /// Eight swatches: black, white, a dark grey, three shared look colours, a teal and a violet.
    /// </summary>
    static readonly Color[] TaskbarSwatches =
    [
        Mini.Look.Rgba(0, 0, 0), Mini.Look.Rgba(1, 1, 1), Mini.Look.Rgba(0.2, 0.2, 0.22),
        Mini.Look.Blue, Mini.Look.Pink, Mini.Look.Orange,
        Mini.Look.Rgba(0.1, 0.74, 0.74), Mini.Look.Rgba(0.62, 0.4, 1.0)
    ];

    /// <summary>
    /// Hosts the given face over a glow canvas. The canvas is added first, so it draws underneath
    /// the face. Neither the canvas nor the glow takes hits, so pointer input reaches the button.
    /// </summary>
    private sealed class SaleButton : Grid
    {
        const double GlowBlur = 17;

        /// <summary>
        /// Holds the cached blurred glow, which Light rebuilds only when the width moves more than
        /// half a unit from glowWidth.
        /// </summary>
        WriteableBitmap? glowPicture;
        double glowWidth;

        public SaleButton(Grid face, Border hoverLight, Action action)
        {
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);

            var glow = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
            Children.Add(new Canvas { IsHitTestVisible = false, Children = { glow } });
            Children.Add(face);

            // The press squeeze scales only the face about its centre, so the glow stays still.
            var give = new ScaleTransform { ScaleX = 1, ScaleY = 1 };
            face.RenderTransform = give;
            face.RenderTransformOrigin = new Point(0.5, 0.5);

            SizeChanged += (_, e) => Light(glow, e.NewSize.Width);

            // Set while a press that began on this button is still held; all the pointer handlers
            // below share it.
            bool down = false;

            // Animates both scale axes to the target over 0.14 seconds with an ease-out curve,
            // starting a new storyboard on each call.
            void Squeeze(double to)
            {
                var board = new Storyboard();
                foreach (var property in new[] { "ScaleX", "ScaleY" })
                {
                    var animation = new DoubleAnimation
                    {
                        To = to,
                        Duration = new Duration(TimeSpan.FromSeconds(0.14)),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };
                    Storyboard.SetTarget(animation, give);
                    Storyboard.SetTargetProperty(animation, property);
                    board.Children.Add(animation);
                }
                board.Begin();
            }

            PointerEntered += (_, _) => Kit.Fade(hoverLight, 1, 0.14);
            PointerExited += (_, _) =>
            {
                // While pressed, the hover light stays on even after the pointer leaves, because
                // the captured release still arrives here.
                if (!down) Kit.Fade(hoverLight, 0, 0.14);
            };
            PointerPressed += (_, e) =>
            {
                down = true;
                CapturePointer(e.Pointer);
                Squeeze(0.98);
                e.Handled = true;
            };
            PointerReleased += (_, e) =>
            {
                // The action fires only when a press began here and ends inside the current width
                // and height; a release outside cancels it and dims the hover light.
                bool inside = false;
                if (down)
                {
                    var p = e.GetCurrentPoint(this).Position;
                    inside = p.X >= 0 && p.Y >= 0 && p.X <= ActualWidth && p.Y <= ActualHeight;
                }
                down = false;
                ReleasePointerCaptures();
                Squeeze(1);
                if (!inside) Kit.Fade(hoverLight, 0, 0.14);
                e.Handled = true;
                // The action runs last, after the press state is cleared and the face has started
                // scaling back.
                if (inside) action();
            };
            // If capture is lost mid-press, the press is cancelled without running the action;
            // after a normal release down is already false, so this returns at once.
            PointerCaptureLost += (_, _) =>
            {
                if (!down) return;
                down = false;
                Squeeze(1);
                Kit.Fade(hoverLight, 0, 0.14);
            };
        }

        void Light(Image glow, double width)
        {
            if (width <= 0) return;

            // Pads the bitmap by three blur radii on every side, 51 pixels for a blur of 17, so
            // the blur can fade out; a width of 200 gives a bitmap 302 pixels wide.
            double pad = Math.Ceiling(GlowBlur * 3);
            int w = (int)Math.Ceiling((int)Math.Ceiling(width) + 2 * pad);
            int h = (int)Math.Ceiling(SaleH + 2 * pad);

            if (glowPicture == null || Math.Abs(glowWidth - width) > 0.5)
            {
                glowWidth = width;
                byte[] pixels = new byte[w * h * 4];
                double opacity = SaleGlowOpacity;
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        // Shifts pixel centres back by the pad into button coordinates.
                        double px = x + 0.5 - pad;
                        double py = y + 0.5 - pad;
                        double cx = Math.Clamp(px, SaleCorner, width - SaleCorner);
                        double cy = Math.Clamp(py, SaleCorner, 94);
                        // Fills a pixel only when it lies inside the button box and within 18
                        // units of the clamped core point (324 is 18 squared), which rounds the
                        // corners.
                        if (px < 0 || py < 0 || px > width || py > SaleH
                            || (px - cx) * (px - cx) + (py - cy) * (py - cy) > 324)
                            continue;
                        int i = (y * w + x) * 4;
                        // Writes bytes in blue, green, red, alpha order, with the colour channels
                        // premultiplied by the same opacity as alpha.
                        pixels[i] = (byte)Math.Round(SalePink.B * opacity);
                        pixels[i + 1] = (byte)Math.Round(SalePink.G * opacity);
                        pixels[i + 2] = (byte)Math.Round(SalePink.R * opacity);
                        pixels[i + 3] = (byte)Math.Round(255 * opacity);
                    }
                }
                glowPicture = Pictures.Bitmap(SoftImage.Blur(new Pixels(w, h, pixels), GlowBlur));
            }

            // Sizes the image to the padded bitmap and pulls it back by the pad so the glow
            // centres on the button, then lowers it by SaleGlowDrop.
            glow.Source = glowPicture;
            glow.Width = w;
            glow.Height = h;
            Canvas.SetLeft(glow, -pad);
            Canvas.SetTop(glow, -pad + SaleGlowDrop);
        }
    }
}
