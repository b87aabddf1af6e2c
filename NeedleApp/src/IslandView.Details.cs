/*
 * Draws the island's timer, alarm, notes, widget and task pages with Direct2D, and turns taps into
 * string commands passed to the view's Ask method, which decides what they do. Most nested classes
 * hold the values a page needs (scale, layout rects, state flags, a back reference to the view or
 * parent) as public fields filled by their creator, then draw in a method that takes a device
 * context. Scaling draw methods compose their transform onto the incoming one rather than
 * replacing it. Brushes, text formats, layouts and gradient stops created during a draw are
 * disposed in finally blocks.
 */
using System;
using System.Linq;
using System.Numerics;
using Vortice;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Needle.Rendering;
using Needle.Rendering.M9;

namespace Needle.App;

public sealed partial class IslandView {
    sealed partial class ei {
        /// <summary>
        /// Draws the timer's rolling three-column wheel. With System.Numerics row vectors the
        /// translation applies before the scale, so the 6-unit shift is in page units. The
        /// background capsule is 38 high with radius 19, so its ends are fully round.
        /// </summary>
        internal void bgt(ID2D1DeviceContext ctx) {
            ctx.Transform = Matrix3x2.CreateTranslation(6f, 0f) * Matrix3x2.CreateScale(u) * ctx.Transform;
            Sketch.FillRound(ctx, Sketch.R(0, mid - 19f, lw, 38f), 19f, W(0.08f));

            // When finished, the wheel goes into a 12% opacity layer so the caption drawn later
            // reads over it; PopLayer below must stay paired with this push.
            if (finished) ctx.PushLayer(new LayerParameters1 { ContentBounds = new RawRectF(0f, 0f, lw, ph), Opacity = 0.12f, MaskTransform = Matrix3x2.Identity }, null);
            float colX = gx;
            for (int p = 0; p < 3; p++) {
                // cur is the value for this column: with left 3725, pitch 60 and len 60, 3725 / 60
                // = 62 and 62 % 60 = 2.
                var (key, pitch, len, unit) = Units[p];
                int cur = left / pitch % len;
                for (int off = -2; off <= 2; off++) {
                    // The double modulo wraps negatives: cur 0, off -2, len 60 gives (-2 + 60) %
                    // 60 = 58, so the column reads 58, 59, 00, 01, 02.
                    int n = ((cur + off) % len + len) % len;
                    float dist = Math.Abs(off);
                    // Scale is 1 at the centre and 0.76 one row away, and clamps to 0.7 two rows
                    // away (0.52 before the clamp); alpha is 1, 0.4 and 0.12 for those rows.
                    float scale = MathF.Max(0.7f, 1f - dist * 0.24f);
                    float alpha = dist < 0.5f ? 1f : MathF.Max(0f, 0.4f - (dist - 1f) * 0.28f);
                    // Only the centre row takes the tint; the rest are white. The row alpha
                    // multiplies into the colour's own alpha.
                    Vortice.Mathematics.Color4 itmv = dist < 0.5f ? tint : W(1f);
                    itmv = new Vortice.Mathematics.Color4(itmv.R, itmv.G, itmv.B, itmv.A * alpha);
                    string nums = n.ToString("00");
                    Vector2 size = bgq.Sk.Measure(nums, 21f * scale, Weight.Semibold, FontDesign.Rounded);
                    Vector2 labelSize = bgq.Sk.Measure(unit, 10f * scale, Weight.Semibold, FontDesign.Rounded);
                    float pairW = size.X + 1f + labelSize.X;
                    // Rows sit 25 units apart around mid, each centred on its own measured height.
                    float y = mid + off * 25 - size.Y / 2f;
                    // Number and unit label are centred as one pair, with a 1-unit gap, inside a
                    // 47-unit column whose centre is 23.5.
                    bgq.Sk.Text(ctx, nums, 21f * scale, Weight.Semibold, new Vector2(colX + 23.5f - pairW / 2f, y), itmv, FontDesign.Rounded, true);
                    bgq.Sk.Text(ctx, unit, 10f * scale, Weight.Semibold, new Vector2(colX + 23.5f - pairW / 2f + size.X + 1f, y + NotificationApp * scale * 0.97f), itmv, FontDesign.Rounded, false);
                }
                colX += 47f;
                // Colons go only between columns, so two are drawn for three columns.
                if (p < 2) {
                    bgq.Sk.Text(ctx, ":", 16f, Weight.Bold, new Vector2(colX + 1f, mid - colon.Y / 2f - 1), W(0.4f), FontDesign.Rounded, false);
                    colX += colonW;
                }
            }
            if (finished) ctx.PopLayer();
            // The caption is drawn after PopLayer, so it keeps full opacity. It is centred on lw /
            // 2 and mid.
            if (finished) {
                string ftxt = Needle.Localization.Strings.Get("Caption.TimesUp", null);
                Vector2 fsz = bgq.Sk.Measure(ftxt, Inset, Weight.Semibold, FontDesign.Rounded);
                bgq.Sk.Text(ctx, ftxt, Inset, Weight.Semibold, new Vector2(lw / 2f - fsz.X / 2f, mid - fsz.Y / 2f), M9Art.Orange, FontDesign.Rounded, false);
            }

            // One dark brush fills both button circles and is disposed even if drawing throws.
            var ico = ctx.CreateSolidColorBrush(new Color4(0.22f, 0.22f, 0.22f, 1f));
            try {
                var crossC = new Vector2((float)(cross.X + cross.Width / 2), (float)(cross.Y + cross.Height / 2));
                var gearC = new Vector2((float)(gear.X + gear.Width / 2), (float)(gear.Y + gear.Height / 2));
                float rr = 10f;
                // The close button appears only once the timer has started or finished. The gear
                // is always drawn.
                if (started || finished) { ctx.FillEllipse(new Ellipse(crossC, rr, rr), ico); bgq.Sk.Glyph(ctx, "xmark", 9f, crossC, W(1f)); }
                ctx.FillEllipse(new Ellipse(gearC, rr, rr), ico);
                bgq.Sk.Glyph(ctx, "gearshape.fill", 9.5f, gearC, W(0.75f));
            } finally {
                ico.Dispose();
            }
        }

        /// <summary>
        /// Tap on the close button; sends the reset command.
        /// </summary>
        internal void bgu() {
            bgq.Ask("timer.reset");
        }

        /// <summary>
        /// Tap on the gear; sends the gear command.
        /// </summary>
        internal void bgv() {
            bgq.Ask("timer.gear");
        }

        /// <summary>
        /// Draws the control column: two preset circles of radius 16 at y 16 and 54, then the play
        /// button at y 96.
        /// </summary>
        internal void bgw(ID2D1DeviceContext ctx) {
            ctx.Transform = Matrix3x2.CreateScale(u) * ctx.Transform;
            var lbl = ctx.CreateSolidColorBrush(W(0.12f));
            try {
                for (int i = 0; i < 2; i++) {
                    var center = new Vector2(Inset, 16f + i * 38);
                    ctx.FillEllipse(new Ellipse(center, 16f, 16f), lbl);
                    // The preset label comes from a localized format with 1 for the first circle
                    // and 5 for the second.
                    string mr = Needle.Localization.Strings.Format("M9.Timer.Preset", i == 0 ? 1 : 5);
                    Vector2 mFs = bgq.Sk.Measure(mr, NotificationApp, Weight.Bold, FontDesign.Default);
                    bgq.Sk.Text(ctx, mr, NotificationApp, Weight.Bold, center - mFs / 2, W(1f), FontDesign.Default, false);
                }
                // With no timer the duration falls back to 300, which counts as ready. Otherwise
                // the play button dims to 40% alpha when not started and the duration is under 1.
                bool ready = started || (timer?.Duration ?? 300) >= 1;
                var play = ctx.CreateSolidColorBrush(new Color4(M9Art.Accent.R, M9Art.Accent.G, M9Art.Accent.B, ready ? 1f : 0.4f));
                try {
                    ctx.FillEllipse(new Ellipse(new Vector2(Inset, 96f), Inset, Inset), play);
                    // The glyph shows pause while running and play otherwise.
                    bgq.Sk.Glyph(ctx, running ? "pause.fill" : "play.fill", 15f, new Vector2(20.5f, 96f), W(1f));
                } finally {
                    play.Dispose();
                }
            } finally {
                lbl.Dispose();
            }
        }

        /// <summary>
        /// First preset tap; sends "timer.1".
        /// </summary>
        internal void bgx() {
            bgq.Ask("timer.1");
        }

        /// <summary>
        /// Second preset tap; sends "timer.5".
        /// </summary>
        internal void bgy() {
            bgq.Ask("timer.5");
        }

        /// <summary>
        /// Play button tap; toggling is left to the view.
        /// </summary>
        internal void bgz() {
            bgq.Ask("timer.play");
        }
    }

    // ---------- Alarm pages ----------

    sealed class ej {
        /// <summary>
        /// Alarm page state. x0, y0 and u place the page on screen, lay supplies pill rects, picked
        /// is the current family and number, and here is the list that sounds are matched against.
        /// </summary>
        public float x0;
        public float u;
        public float y0;
        public IslandView bha;
        public float top;
        public Needle.Island.AlarmLayout lay;
        public string[] families;
        public (string Family, int Number) picked;
        public System.Collections.Generic.IReadOnlyList<string> here;
        public float rowVol;
        public float pw;
        public ej() { }
        /// <summary>
        /// Maps a page-unit rect to screen: x0 10, y0 10, u 2 and rect (4, 5, 20, 8) give (18, 20,
        /// 40, 16).
        /// </summary>
        internal Needle.Island.Rect bhb(Needle.Island.Rect r) => new Needle.Island.Rect(x0 + r.X * u, y0 + r.Y * u, r.Width * u, r.Height * u);
        internal void bhc(ID2D1DeviceContext ctx) {
            // The ek value carries the context and is passed by ref into each Pill call.
            var vo = new ek { ctx = ctx };
            vo.ctx.Transform = Matrix3x2.CreateScale(u) * vo.ctx.Transform;
            bha.Sk.Glyph(vo.ctx, "bell.fill", NotificationApp, new Vector2(8f, top + NotificationApp), W(0.9f));
            string title = Needle.Localization.Strings.Get("M9.Alarm.Title", null);
            var ts = bha.Sk.Measure(title, 12f, Weight.Semibold, FontDesign.Default);
            bha.Sk.Text(vo.ctx, title, 12f, Weight.Semibold, new Vector2(19f, top + NotificationApp - ts.Y / 2), W(0.9f), FontDesign.Default, false);
            var done = lay.Done;
            var rc = new Vector2((float)(done.X + done.Width / 2), (float)(done.Y + done.Height / 2));
            var cb = vo.ctx.CreateSolidColorBrush(M9Art.Accent);
            try { vo.ctx.FillEllipse(new Ellipse(rc, (float)done.Width / 2, (float)done.Height / 2), cb); } finally { cb.Dispose(); }
            bha.Sk.Glyph(vo.ctx, "checkmark", 9f, rc, W(1f));
            for (int i = 0; i < 2; i++) {
                // Draws two family pills, so families needs at least two entries. A pill is marked
                // present when any entry in here parses to that family.
                Pill(lay.Family(i), Needle.Localization.Strings.Get("M9.Alarm.Family." + families[i], null), picked.Family == families[i], here.Any(s => Needle.Island.AlarmSounds.Parse(s)?.Item1 == families[i]), ref vo);
            }
            // Number pills run 1 to 10. Each is present when here holds the name built from the
            // picked family and that number.
            for (int i2 = 1; i2 <= 10; i2++) Pill(lay.Number(i2), i2.ToString(System.Globalization.CultureInfo.CurrentCulture), picked.Number == i2, here.Contains(Needle.Island.AlarmSounds.Name(picked.Family, i2)), ref vo);
            // Volume row end icons sit 8 units below rowVol, at x 5 and x pw - 6.
            float vy = rowVol + 8f;
            bha.Sk.Glyph(vo.ctx, "speaker.fill", 9f, new Vector2(5f, vy), W(0.55f));
            bha.Sk.Glyph(vo.ctx, "speaker.wave.3.fill", 9f, new Vector2(pw - 6, vy), W(0.55f));
        }

        /// <summary>
        /// Draws one pill in three tiers. A picked pill gets an accent fill with bold white text; a
        /// present one gets a 0.1 fill with 0.75 text; any other gets 0.04 with 0.25. Pill height
        /// is TaskPitch and the text centre is 12 below the top.
        /// </summary>
        internal void Pill(Needle.Island.Rect at, string label, bool on, bool there, ref ek a) {
            float left = (float)at.X;
            float top = (float)at.Y;
            float w = (float)at.Width;
            Sketch.FillRound(a.ctx, Sketch.R(left, top, w, TaskPitch), 12f, on ? M9Art.Accent : W(there ? 0.1f : 0.04f));
            var wt = on ? Weight.Bold : Weight.Medium;
            var maaa = bha.Sk.Measure(label, NotificationApp, wt, FontDesign.Default);
            bha.Sk.Text(a.ctx, label, NotificationApp, wt, new Vector2(left + w / 2 - maaa.X / 2, top + 12f - maaa.Y / 2), on ? W(1f) : W(there ? 0.75f : 0.25f), FontDesign.Default, true);
        }

        /// <summary>
        /// Done button tap; sends "alarm.done".
        /// </summary>
        internal void bhe() => bha.Ask("alarm.done");
    }

    sealed class el {
        public int k;
        public ej bhf;
        public el() { }
        /// <summary>
        /// Same test as the family pill's lambda, for the family at index k.
        /// </summary>
        internal bool bhg(string s) => Needle.Island.AlarmSounds.Parse(s)?.Item1 == bhf.families[k];
    }
    sealed class em {
        public string family;
        public ej bhh;
        public em() { }
        /// <summary>
        /// The family name is appended to the command.
        /// </summary>
        internal void bhi() => bhh.bha.Ask("alarm.family." + family);
    }
    sealed class eo {
        public string name;
        public ej bhj;
        public eo() { }
        /// <summary>
        /// The sound name is appended to the command.
        /// </summary>
        internal void bhk() => bhj.bha.Ask("alarm.sound." + name);
    }

    sealed class ep {
        public float pw;
        public float ph;
        public IslandView bhl;
        public bool placeholder;
        public string text;
        public bool editing;
        public ep() { }
        /// <summary>
        /// Draws the notes box. Text wraps to pw - Inset, and the placeholder string is drawn at
        /// 35% white when placeholder is set.
        /// </summary>
        internal void bhm(ID2D1DeviceContext ctx) {
            Sketch.FillRound(ctx, Sketch.R(0f, 0f, pw, ph), 12f, W(0.07f));
            var format = bhl.Sk.Fonts.Format(12.5f, Weight.Regular, FontDesign.Default, false);
            try {
                format.WordWrapping = WordWrapping.Wrap;
                string shown = placeholder ? Needle.Localization.Strings.Get("M9.Notes.Placeholder", null) : text;
                var layout = bhl.Sk.Fonts.Layout(shown, format, pw - Inset, ph - 16f);
                try {
                    // The clip stops 6 units above the bottom, so scrolled text never covers the
                    // box edge.
                    ctx.PushAxisAlignedClip(new RawRectF(0f, 0f, pw, ph - 6f), AntialiasMode.Aliased);
                    // Scroll offset keeps the end of tall text visible: layout height 120, ph 100
                    // and Inset 16 give 120 - 84 = 36, so text starts at y 10 - 36 = -26.
                    float ky = MathF.Max(0f, layout.Metrics.Height - (ph - Inset));
                    var tw = ctx.CreateSolidColorBrush(W(placeholder ? 0.35f : 1f));
                    try { ctx.DrawTextLayout(new Vector2(10f, 10f - ky), layout, tw); } finally { tw.Dispose(); }
                    if (editing) {
                        // The caret goes at position 0 for the placeholder and after the last
                        // character otherwise. The hit test returns its point and line height, and
                        // it is drawn as a 1.5-wide bar.
                        layout.HitTestTextPosition(placeholder ? 0u : (uint)shown.Length, false, out float cx, out float cy, out var met);
                        var cb = ctx.CreateSolidColorBrush(M9Art.Accent);
                        try { ctx.FillRectangle((Sketch.R(10f + cx, 10f - ky + cy, 1.5f, met.Height)), cb); } finally { cb.Dispose(); }
                    }
                    ctx.PopAxisAlignedClip();
                    // The return still runs both finally blocks, so the layout and format are
                    // disposed.
                    return;
                } finally {
                    layout.Dispose();
                }
            } finally {
                format.Dispose();
            }
        }

        /// <summary>
        /// Tap on the box; sends "notes.edit".
        /// </summary>
        internal void bhn() => bhl.Ask("notes.edit");
    }

    // ---------- Widget page ----------

    sealed class ex {
        public float bh;
        public Needle.Island.BigWidget[] widgets;
        public IslandView bia;
        public ex() { }
        internal void bib(ID2D1DeviceContext ctx) {
            var hr = ctx.CreateSolidColorBrush(W(0.1f));
            // A 0.5-wide hairline of height bh - 8; bic draws the same line.
            try { ctx.FillRectangle(Sketch.R(0, 0, 0.5f, bh - 8f), hr); } finally { hr.Dispose(); }
        }
        internal void bic(ID2D1DeviceContext ctx) {
            var hrr = ctx.CreateSolidColorBrush(W(0.1f));
            try { ctx.FillRectangle(Sketch.R(0, 0, 0.5f, bh - 8f), hrr); } finally { hrr.Dispose(); }
        }
        internal void bid(ID2D1DeviceContext ctx) {
            // Widget rows sit 29 apart and are 26 high. The row matching the view's current widget
            // gets a highlight and an accent symbol.
            for (int k = 0; k < widgets.Length; k++) {
                bool on = widgets[k] == bia.state.Widget;
                if (on) Sketch.FillRound(ctx, Sketch.R(0, k * 29, NoticePillH, 26f), 8f, W(0.14f));
                bia.Sk.Glyph(ctx, Needle.Island.BigWidgets.Symbol(widgets[k]), 12f, new Vector2(NoticePillPad, k * 29 + 13), on ? M9Art.Accent : W(0.5f));
            }
        }
    }
    sealed class ey {
        public Needle.Island.BigWidget wgt;
        public ex bie;
        public ey() { }
        /// <summary>
        /// Sends "widget." followed by the widget's key.
        /// </summary>
        internal void bif() => bie.bia.Ask("widget." + Needle.Island.BigWidgets.Key(wgt));
    }

    sealed class fk {
        public float side;
        public float spread;
        public float lineY;
        public float w;
        public float lineH;
        public float k;
        public fk() { }
        /// <summary>
        /// Glow capsule grown by spread on every side. Its radius 2k + spread keeps the corners
        /// concentric with the line's 2k radius, and it is drawn with no brush.
        /// </summary>
        internal void bjj(ID2D1DeviceContext ctx) => Capsule(ctx, side - spread, lineY - spread, w - 2 * side + 2 * spread, lineH + 2 * spread, null, 2 * k + spread);
        internal void bjk(ID2D1DeviceContext ctx) {
            // The edge colour has zero alpha, so the pink, amber, pink sheen fades out at both
            // ends.
            var edge = Windows.UI.Color.FromArgb(0, 255, 59, 107);
            var sheen = ctx.CreateGradientStopCollection(new[] { new GradientStop(0f, Painter.C4(edge)), new GradientStop(0.25f, Painter.C4(SalePink)), new GradientStop(0.5f, Painter.C4(SaleAmber)), new GradientStop(0.75f, Painter.C4(SalePink)), new GradientStop(1f, Painter.C4(edge)) });
            try {
                // The gradient spans side to w - side, the same horizontal extent as the capsule.
                var gb = ctx.CreateLinearGradientBrush(new LinearGradientBrushProperties { StartPoint = new Vector2(side, 0), EndPoint = new Vector2(w - side, 0) }, sheen);
                try { Capsule(ctx, side, lineY, w - 2 * side, lineH, gb, 2 * k); } finally { gb.Dispose(); }
            } finally {
                sheen.Dispose();
            }
        }
    }

    sealed class fl {
        public float ww;
        public IslandView bjl;
        public bool editing;
        public System.Collections.Generic.IReadOnlyList<Needle.Settings.IslandTaskItem> tasks;
        public float wh;
        public fl() { }
        internal void bjm(ID2D1DeviceContext ctx) {
            // The new-task row is 26 high. The draft is shown only while editing and non-empty;
            // otherwise the prompt is drawn at 40%.
            Sketch.FillRound(ctx, Sketch.R(0, 0, ww, 26f), 8f, W(0.08f));
            bjl.Sk.Glyph(ctx, "plus.circle", 12f, new Vector2(15f, 13f), W(0.5f));
            string draft = editing && bjl.TaskDraft.Length > 0 ? bjl.TaskDraft : Needle.Localization.Strings.Get("M9.Tasks.New", null);
            var laid = bjl.Sk.Text(ctx, draft, 12f, Weight.Regular, new Vector2(NoticePillH, 5.8f), W(editing && bjl.TaskDraft.Length > 0 ? 1f : 0.4f), FontDesign.Default, false);
            if (editing) {
                var cb = ctx.CreateSolidColorBrush(M9Art.Accent);
                // The caret sits after the drawn draft, using the width Text returned, or at the
                // start when the draft is empty.
                try { ctx.FillRectangle(Sketch.R(NoticePillH + (bjl.TaskDraft.Length > 0 ? laid.X : 0f), 6f, 1.5f, NoticePillPad), cb); } finally { cb.Dispose(); }
            }
            // With no tasks, a message is centred in the space below the input row, at y 26 + (wh
            // - 26) / 2.
            if (tasks.Count == 0) {
                string empty = Needle.Localization.Strings.Get("M9.Tasks.Nothing", null);
                var es = bjl.Sk.Measure(empty, 11.5f, Weight.Regular, FontDesign.Default);
                bjl.Sk.Text(ctx, empty, 11.5f, Weight.Regular, new Vector2(ww / 2 - es.X / 2, 26f + (wh - 26f) / 2 - es.Y / 2), W(0.4f), FontDesign.Default, false);
            }
        }

        /// <summary>
        /// Tap on the input row; sends "task.new".
        /// </summary>
        internal void bjn() => bjl.Ask("task.new");
    }
    sealed partial class fm {
        /// <summary>
        /// Holds one task's done flag and title, plus a reference back to the task page.
        /// </summary>
        public bool done;
        public string title;
        public fl bjo;
        public fm() { }
    }
}
