/*
 * Gathers colour helpers with a light/dark switch. Static methods turn 0–1 channel fractions into
 * Colors and brushes. Instance members pick black or white shades, label levels and an accent from
 * the Dark flag. Fixed tint colours are shared by both themes.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Needle.Ui.Mini;

/// <summary>
/// The Needle visual language — one place for color/opacity idioms (primary etc.).
/// </summary>
public sealed class Look
{
    public Look(bool dark) => Dark = dark;
    public bool Dark { get; }

    /// <summary>
    /// Each fraction is scaled by 255 and rounded, and alpha is passed first to FromArgb: an alpha
    /// of 0.38 becomes 97.
    /// </summary>
    public static Color Rgba(double r, double g, double b, double a = 1) =>
        Windows.UI.Color.FromArgb((byte)Math.Round(a * 255), (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));

    public static Color White(double a = 1) => Rgba(1, 1, 1, a);
    public static Color Black(double a = 1) => Rgba(0, 0, 0, a);
    /// <summary>
    /// One level is used for all three channels.
    /// </summary>
    public static Color Gray(double w, double a = 1) => Rgba(w, w, w, a);
    /// <summary>
    /// Each call creates a new brush, so Label, Secondary and Tertiary return a fresh brush every
    /// time they are read.
    /// </summary>
    public static SolidColorBrush Brush(Color c) => new(c);

    // ---- Primary (black in light, white in dark) ----

    public Color Primary(double a) => Dark ? White(a) : Black(a);
    public SolidColorBrush PrimaryBrush(double a = 1) => Brush(Primary(a));

    // ---- System label levels ----

    public SolidColorBrush Label => Brush(Dark ? White(1) : Black(0.85));
    public SolidColorBrush Secondary => Brush(Dark ? White(0.55) : Black(0.5));
    /// <summary>
    /// In dark mode, the label levels fall from fully opaque white to 0.55 and then 0.25.
    /// </summary>
    public SolidColorBrush Tertiary => Brush(Dark ? White(0.25) : Black(0.26));

    // ---- Accent ----

    public Color Accent => Dark ? Rgba(0.04, 0.52, 1.00) : Rgba(0, 0.48, 1.00);

    // ---- Character tints ----

    public static readonly Color Blue = Rgba(0.24, 0.52, 1.00);
    public static readonly Color Pink = Rgba(1.00, 0.30, 0.55);
    public static readonly Color Orange = Rgba(1.00, 0.58, 0.12);
    public static readonly Color Teal = Rgba(0.10, 0.74, 0.74);
    public static readonly Color Sky = Rgba(0.25, 0.62, 1.00);
    public static readonly Color Green = Rgba(0.20, 0.78, 0.40);
    public static readonly Color Violet = Rgba(0.62, 0.40, 1.00);
    public static readonly Color Red = Rgba(1.00, 0.42, 0.25);
}
