using System.Globalization;
using System.Numerics;
using Needle.Island;
using Needle.Localization;
using Needle.Rendering;
using Needle.Rendering.M9;
using Needle.Symbols;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Rect = Needle.Island.Rect;

namespace Needle.App;

public sealed partial class IslandView
{
    /// <summary>
    /// Draws the timer's and the alarm's pieces into one picture's context: the wheels, the
    /// reset and gear badges, the alarm's buttons and numbers, and the notes. The pieces are
    /// drawn in the picture's own units; the fonts are the view's (<paramref name="paint"/>).
    /// </summary>
    sealed class GraphicsPainter(ID2D1DeviceContext ctx, Painter paint)
    {
        // The wheels drawn so far: where the first starts and the last ends, which is the band
        // the badges stand at either end of.
        float first = float.NaN, last;
        int numbers;

        /// <summary>One wheel of the timer: the value under the line in the tint, two neighbours
        /// above and below it fading, and the colon after every wheel but the seconds'.</summary>
        public void Wheel(int seconds, int per, int modulo, float x, float y, float width, float height, Color4 tint)
        {
            if (float.IsNaN(first)) first = x;
            last = x + width;
            var unit = Units.FirstOrDefault(u => u.secs == per).glyph ?? "";
            float mid = y + height / 2;
            int current = seconds / per % modulo;
            for (int off = -2; off <= 2; off++)
            {
                int n = ((current + off) % modulo + modulo) % modulo;
                float distance = Math.Abs(off);
                float scale = MathF.Max(0.7f, 1f - distance * 0.24f);
                float alpha = distance < 0.5f ? 1f : MathF.Max(0f, 0.4f - (distance - 1f) * 0.28f);
                var ink = distance < 0.5f ? tint : W(1);
                ink = new Color4(ink.R, ink.G, ink.B, ink.A * alpha);
                string digits = n.ToString("00", CultureInfo.InvariantCulture);
                var size = Measure(digits, 21 * scale, Weight.Semibold, FontDesign.Rounded);
                var unitSize = Measure(unit, 10 * scale, Weight.Semibold, FontDesign.Rounded);
                float pair = size.X + 1 + unitSize.X, top = mid + off * 25 - size.Y / 2;
                Text(digits, 21 * scale, Weight.Semibold, new Vector2(x + width / 2 - pair / 2, top), ink, FontDesign.Rounded, true);
                Text(unit, 10 * scale, Weight.Semibold, new Vector2(x + width / 2 - pair / 2 + size.X + 1, top + 11 * scale * 0.97f),
                    ink, FontDesign.Rounded, false);
            }
            if (per > 1)
            {
                var colon = Measure(":", 16, Weight.Bold, FontDesign.Rounded);
                Text(":", 16, Weight.Bold, new Vector2(x + width + 1, mid - colon.Y / 2 - 1), W(0.4f), FontDesign.Rounded, false);
            }
        }

        /// <summary>A badge at the band's corner: the gear at its right end, anything else (the
        /// reset) at its left; a stroked ring when a stroke width is given, else a disc.</summary>
        public void Glyph(string symbol, float u, Color4 color, float strokeWidth = 0)
        {
            float band = float.IsNaN(first) ? 0 : first + last;
            var at = symbol.StartsWith("gearshape", StringComparison.Ordinal)
                ? TimerLayout.Gear(band + TimerLayout.ColumnGap + TimerLayout.Column) : TimerLayout.Reset;
            var centre = new Vector2((float)(at.X + at.Width / 2), (float)(at.Y + at.Height / 2));
            float r = (float)TimerLayout.Badge / 2;
            using var ground = ctx.CreateSolidColorBrush(new Color4(0.22f, 0.22f, 0.22f, 1));
            if (strokeWidth > 0) ctx.DrawEllipse(new Ellipse(centre, r, r), ground, strokeWidth);
            else ctx.FillEllipse(new Ellipse(centre, r, r), ground);
            Icon(symbol, 9.5f * u, centre, color);
        }

        public void Glyph(string symbol, float u, Windows.UI.Color color) => Glyph(symbol, u, Painter.C4(color));

        /// <summary>A button: the done mark on an accent disc, a family's name on a pill.</summary>
        public void Button(Rect frame, double width, double height, string label, float u = 1)
        {
            var box = Sketch.R((float)frame.X * u, (float)frame.Y * u, (float)frame.Width * u, (float)frame.Height * u);
            var centre = new Vector2(box.X + box.Width / 2, box.Y + box.Height / 2);
            if (Icons.For(label) is not null)
            {
                using var disc = ctx.CreateSolidColorBrush(M9Art.Accent);
                ctx.FillEllipse(new Ellipse(centre, (float)width * u / 2, (float)height * u / 2), disc);
                Icon(label, 9 * u, centre, W(1));
                return;
            }
            Sketch.FillRound(ctx, box, (float)Math.Min(width, height) * u / 2, W(0.1f));
            var name = Strings.Get("M9.Alarm.Family." + label, null);
            var size = Measure(name, 11 * u, Weight.Medium, FontDesign.Default);
            Text(name, 11 * u, Weight.Medium, centre - size / 2, W(0.75f), FontDesign.Default, true);
        }

        /// <summary>The next of the numbered pills, from 1: the picked one on the accent.</summary>
        public void Number(Rect frame, bool onPill = false)
        {
            numbers++;
            var box = Sketch.R((float)frame.X, (float)frame.Y, (float)frame.Width, (float)frame.Height);
            Sketch.FillRound(ctx, box, box.Height / 2, onPill ? M9Art.Accent : W(0.1f));
            var label = numbers.ToString(CultureInfo.CurrentCulture);
            var weight = onPill ? Weight.Bold : Weight.Medium;
            var size = Measure(label, 11, weight, FontDesign.Default);
            Text(label, 11, weight, new Vector2(box.X + box.Width / 2 - size.X / 2, box.Y + box.Height / 2 - size.Y / 2),
                onPill ? W(1) : W(0.75f), FontDesign.Default, true);
        }

        /// <summary>The notes: the text (or the placeholder) wrapped in the box, its last lines
        /// kept in view, and the caret after it while editing.</summary>
        public void Notes(Rect frame, string text, bool placeholder, bool editing)
        {
            float w = (float)frame.Width, h = (float)frame.Height;
            Sketch.FillRound(ctx, Sketch.R((float)frame.X, (float)frame.Y, w, h), 12, W(0.07f));
            using var format = paint.Fonts.Format(12.5f, Weight.Regular, FontDesign.Default, false);
            format.WordWrapping = WordWrapping.Wrap;
            var shown = placeholder ? Strings.Get("M9.Notes.Placeholder", null) : text;
            using var laid = paint.Fonts.Layout(shown, format, w - Inset, h - 16);
            ctx.PushAxisAlignedClip(new Vortice.RawRectF((float)frame.X, (float)frame.Y, (float)frame.X + w, (float)frame.Y + h - 6), AntialiasMode.Aliased);
            float scrolled = MathF.Max(0, laid.Metrics.Height - (h - Inset));
            var origin = new Vector2((float)frame.X + 10, (float)frame.Y + 10 - scrolled);
            using (var ink = ctx.CreateSolidColorBrush(W(placeholder ? 0.35f : 1)))
                ctx.DrawTextLayout(origin, laid, ink);
            if (editing)
            {
                laid.HitTestTextPosition(placeholder ? 0u : (uint)shown.Length, false, out float cx, out float cy, out var metrics);
                using var caret = ctx.CreateSolidColorBrush(M9Art.Accent);
                ctx.FillRectangle(Sketch.R(origin.X + cx, origin.Y + cy, 1.5f, metrics.Height), caret);
            }
            ctx.PopAxisAlignedClip();
        }

        void Icon(string symbol, float size, Vector2 centre, Color4 color)
        {
            if (Icons.For(symbol) is not { } glyph) return;
            using var format = paint.Fonts.IconFormat(size * 1.15f, glyph.Filled);
            format.TextAlignment = TextAlignment.Center;
            format.ParagraphAlignment = ParagraphAlignment.Center;
            float box = size * 3;
            using var laid = paint.Fonts.Layout(glyph.Text, format, box, box);
            using var ink = ctx.CreateSolidColorBrush(color);
            ctx.DrawTextLayout(centre - new Vector2(box / 2, box / 2), laid, ink);
        }

        Vector2 Measure(string text, float size, Weight weight, FontDesign design)
        {
            using var format = paint.Fonts.Format(size, weight, design);
            using var laid = paint.Fonts.Layout(text, format);
            return new(laid.Metrics.WidthIncludingTrailingWhitespace, laid.Metrics.Height);
        }

        void Text(string text, float size, Weight weight, Vector2 at, Color4 color, FontDesign design, bool tabular)
        {
            using var format = paint.Fonts.Format(size, weight, design);
            using var laid = paint.Fonts.Layout(text, format);
            if (tabular)
            {
                using var typography = paint.Graphics.DWrite.CreateTypography();
                typography.AddFontFeature(new FontFeature { NameTag = FontFeatureTag.TabularFigures, Parameter = 1 });
                laid.SetTypography(typography, new TextRange(0, (uint)text.Length));
            }
            using var ink = ctx.CreateSolidColorBrush(color);
            ctx.DrawTextLayout(at, laid, ink);
        }
    }
}
