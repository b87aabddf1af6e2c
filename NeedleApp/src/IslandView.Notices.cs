/*
 * Builds the island's large widget pages, the trial, offer and sale notice, and the notification
 * banner as Composition visuals. Each tap region it adds to hits here calls Ask with a string key.
 * Widget picks a page from state.Widget. The calendar and weather pages draw text through Picture
 * callbacks. The notices and the notification place visuals with Put at sizes scaled by K.
 * BuildNotice returns an empty layer for no notice and hands the sale to BuildSaleNotice, which
 * also stores the layer, the body position and the body visual in fields. Slide animates a page's
 * Offset with keyframes sampled from Island.Ease.
 */
using System.Globalization;
using System.Numerics;

using Needle.Animation;
using Needle.Island;
using Needle.Licensing;
using Needle.Localization;
using Needle.Rendering;
using Needle.Rendering.M9;
using Needle.Weather;

namespace Needle.App;

public sealed partial class IslandView
{
    /// <summary>
    /// Chooses the page body from state.Widget; a value none of the cases match leaves the layer
    /// empty. The timer gets a 120-high band centred vertically, so wh = 200 places it at y0 + 40.
    /// </summary>
    void Widget(Windows.UI.Composition.ContainerVisual l, float x0, float y0, float ww, float wh)
    {
        switch (state.Widget)
        {
            case BigWidget.Calendar:
                CalendarWidget(l, x0, y0, ww, wh);
                break;
            // The guarded case must stay above the plain Weather case, or the plain case would
            // take every weather page, including those with a forecast.
            case BigWidget.Weather when state.Weather is Forecast f:
                Picture(l, x0, y0, new Vector2(ww, wh), ctx => WeatherPanel(ctx, f, ww));
                break;
            case BigWidget.Weather:
                Picture(l, x0, y0, new Vector2(ww, wh), ctx =>
                {
                    // With no forecast, the page shows the title and then a note built from
                    // state.WeatherState, wrapped to the widget's width and height.
                    var t = Sk.Text(ctx, Strings.Get("M9.Weather.Title"), 17, Weight.Bold,
                        Vector2.Zero, W(1));
                    using var fmt = Sk.Fonts.Format(11.5f, Weight.Regular);
                    fmt.WordWrapping = Vortice.DirectWrite.WordWrapping.Wrap;
                    using var layout = Sk.Fonts.Layout(WeatherNote(state.WeatherState), fmt, ww, wh);
                    using var b = ctx.CreateSolidColorBrush(W(.6f));
                    // The note starts six units below the Y of what Sk.Text returned for the
                    // title.
                    ctx.DrawTextLayout(new Vector2(0, t.Y + 6), layout, b);
                });
                break;
            case BigWidget.Notes:
                NotesPage(l, x0, y0, ww, wh);
                break;
            case BigWidget.Timer:
                TimerPage(l, x0, y0 + (wh - 120) / 2, ww, 120, 1);
                break;
            case BigWidget.Tasks:
                TasksWidget(l, x0, y0, ww, wh);
                break;
        }
    }

    /// <summary>The calendar modal: the month above a strip of days and the day's events below.</summary>
    void CalendarWidget(Windows.UI.Composition.ContainerVisual l, float x0, float y0,
                        float ww, float wh)
    {
        var day = state.CalendarDay;
        // FixedToday, when set, replaces the system date as "today" for the whole page, including
        // the accent on the week strip.
        var todayDate = state.FixedToday ?? DateTime.Today;
        var today = day.Date == todayDate;
        // Month and weekday names use en-US whatever the user's culture is, so the strip's
        // one-letter captions stay stable.
        var en = CultureInfo.GetCultureInfo("en-US");
        Picture(l, x0, y0, new Vector2(ww, wh), ctx =>
        {
            var hat = Sk.Text(ctx, day.ToString("MMM", en), 17, Weight.Bold, Vector2.Zero, W(1));
            if (!today)
            {
                var label = Strings.Get("M9.Calendar.Today");
                var size = Sk.Measure(label, 10.5f, Weight.Semibold);
                Sk.Text(ctx, label, 10.5f, Weight.Semibold,
                    new Vector2(ww - size.X, hat.Y * .78f - size.Y * .78f), M9Art.Accent);
            }
            // Pitch and DayTop match the tap rectangles added after the Picture call: 31 wide,
            // centred at offset × 31, and 34 high. Change both together.
            const float Pitch = 31, DayTop = 34, Caption = 9, Number = 13,
                        CaptionGap = 1;
            var top = hat.Y + 8;
            var mid = ww / 2;
            // Clipping to the strip keeps the enlarged centre day and the outer days from drawing
            // outside it.
            ctx.PushAxisAlignedClip(new Vortice.RawRectF(0, top, ww, top + DayTop), Vortice.Direct2D1.AntialiasMode.Aliased);
            for (int offset = -4; offset <= 4; offset++)
            {
                var d = day.AddDays(offset);
                var far = Math.Abs(offset);
                // The scale shrinks by 0.16 per step from the centre and is floored at 0.78:
                // offset 0 gives 1.18, ±1 gives 1.02, ±2 gives 0.86, and ±3 and ±4 both clamp to
                // 0.78.
                var scale = Math.Max(.78f, 1.18f - far * .16f);
                // Opacity drops by 0.27 per step: 1, 0.73, 0.46, 0.19, and at ±4 it is 1 − 1.08,
                // clamped to 0. The outermost days therefore draw fully transparent.
                var fade = Math.Max(0f, 1f - far * .27f);
                var mx = mid + offset * Pitch;
                // Only the first letter of the abbreviated weekday is shown.
                var dow = d.ToString("ddd", en)[..1];
                var num = d.Day.ToString();
                var cap = Sk.Measure(dow, Caption * scale, Weight.Semibold);
                var area = Sk.Measure(num, Number * scale, offset == 0 ? Weight.Bold : Weight.Medium);
                var block = cap.Y + CaptionGap + area.Y;
                // The caption, the gap and the number form one block, centred vertically in the
                // 34-high strip.
                var by = top + DayTop / 2 - block / 2;
                Sk.Text(ctx, dow, Caption * scale, Weight.Semibold,
                    new Vector2(mx - cap.X / 2, by), W(.4f * fade));
                // Today's date is drawn in the accent colour only when it is not the centred day;
                // the centred day is always white.
                var color = d.Date == todayDate && offset != 0
                    ? M9Art.Accent : W(1);
                Sk.Text(ctx, num, Number * scale, offset == 0 ? Weight.Bold : Weight.Medium,
                    new Vector2(mx - area.X / 2, by + cap.Y + CaptionGap),
                    new Vortice.Mathematics.Color4(color.R, color.G, color.B, color.A * fade));
            }
            ctx.PopAxisAlignedClip();

            // The body below the week strip: either the day's events, or a status line when
            // calendar access is missing - because an empty "nothing today" must mean the
            // calendar was actually read.
            var rows = top + DayTop + 8;
            // Unknown shows an invitation, and Denied shows a wrapped message in the space left
            // below the strip. Any other value lists the events.
            switch (state.CalendarAccess)
            {
                case CalendarAccess.Unknown:
                    Sk.Text(ctx, Strings.Get("M9.Calendar.Show"), 11.5f, Weight.Semibold,
                        new Vector2(0, rows), M9Art.Accent);
                    break;
                case CalendarAccess.Denied:
                    using (var format = Sk.Fonts.Format(10.5f, Weight.Regular))
                    {
                        format.WordWrapping = Vortice.DirectWrite.WordWrapping.Wrap;
                        using var layout = Sk.Fonts.Layout(Strings.Get("M9.Calendar.Denied"), format, ww, wh - rows);
                        using var brush = ctx.CreateSolidColorBrush(W(.5f));
                        ctx.DrawTextLayout(new Vector2(0, rows), layout, brush);
                    }
                    break;
                default:
                    var events = state.CalendarEvents;
                    if (events.Count == 0)
                    {
                        var none = Strings.Get(today ? "M9.Calendar.NothingToday"
                                                     : "M9.Calendar.NothingPlanned");
                        var measured = Sk.Measure(none, 11.5f, Weight.Regular);
                        // The glyph and the text are centred as one row. Its width is 20 plus the
                        // text width; the glyph sits 7 in from the row's left edge and the text 20
                        // in.
                        var row = 20 + measured.X;
                        var rowY = rows + (wh - rows) / 2;
                        Sk.Glyph(ctx, "calendar.badge.checkmark", 12, new Vector2(ww / 2 - row / 2 + 7, rowY), W(.45f));
                        Sk.Text(ctx, none, 11.5f, Weight.Regular,
                            new Vector2(ww / 2 - row / 2 + 20, rowY - measured.Y / 2), W(.45f));
                        break;
                    }
                    float y = rows;
                    // At most three events are listed, 29 apart, each with a 3-wide colour bar.
                    // With five events, the line below reads the "More" string formatted with 2.
                    foreach (var ev in events.Take(3))
                    {
                        Sketch.FillRound(ctx, Sketch.R(0, y, 3, 24), 1.5f,
                            Sketch.Hex(ev.Color));
                        Sk.Text(ctx, ev.Title, 11.5f, Weight.Medium, new Vector2(9, y - 1), W(1));
                        var time = ev.AllDay ? Strings.Get("M9.Calendar.AllDay")
                                             : Forecast.Clock(ev.Start, Hour24);
                        Sk.Text(ctx, time, 10, Weight.Regular, new Vector2(9, y + 12), W(.5f));
                        y += 29;
                    }
                    if (events.Count > 3)
                        Sk.Text(ctx, Strings.Format("M9.Calendar.More", events.Count - 3), 10,
                            Weight.Regular, new Vector2(0, y), W(.45f));
                    break;
            }
        });

        // Tapping the Today label returns the carousel to today.
        if (!today)
            hits.Add(new("calendar.today",
                         new Rect(x0 + ww - 40, y0, 40, 20),
                         () => Ask("calendar.today")));

        // The days under the title: tap one to slide the carousel to it.
        var timeStrip = y0 + 20 + 8;
        for (int offset = -4; offset <= 4; offset++)
        {
            // The centred day gets no tap target.
            if (offset == 0) continue;
            // The loop variable is copied because a for loop shares one variable across
            // iterations; without the copy, every lambda would read 5 after the loop ends.
            int o = offset;
            hits.Add(new("calendar.day" + offset.ToString(),
                         new Rect(x0 + ww / 2 + offset * 31 - 15.5f, timeStrip, 31, 34),
                         () => Ask("calendar.day." + o.ToString())));
        }
        // The row below the strip stays tappable for every state except Granted, so Denied also
        // sends "calendar.show".
        if (state.CalendarAccess != CalendarAccess.Granted)
            hits.Add(new("calendar.show",
                         new Rect(x0, timeStrip + 34 + 6, ww, 20),
                         () => Ask("calendar.show")));
    }

    /// <summary>Slides a widget page in or out, mirroring the swipe: pages travel ±40 towards
    /// the neighbour, along <see cref="Needle.Island.Island.Ease"/>, read by Composition.</summary>
    void Slide(Windows.UI.Composition.Visual v, bool incoming)
    {
        // When page sliding is off or Still is set, no animation starts and the visual keeps its
        // current offset.
        if (!state.PageSlide || Still) return;
        // The travel is 40 towards the neighbour, with the sign taken from PageOnward. The
        // outgoing page uses the opposite sign and the complement 1 − s, so it mirrors the
        // incoming one.
        float d = (state.PageOnward ? 1 : -1) * (incoming ? 40f : -40);
        var ease = Needle.Island.Island.Ease;
        // The ease's settle time for a distance of 1 sets the duration, capped at 0.8 s.
        double t = Math.Min(ease.SettleTime(1), .8);
        // About 60 keyframes per second, clamped to between 2 and 60: t = 0.5 s gives n = 30, so
        // 31 frames. Linear easing between frames means the curve's shape comes only from this
        // sampling.
        int n = Math.Clamp((int)(t * 60), 2, 60);
        var a = c.CreateVector3KeyFrameAnimation();
        for (int k = 0; k <= n; k++)
        {
            float s = (float)ease.At(t * k / n, 1, 0).Item1;
            a.InsertKeyFrame((float)k / n, incoming ? new Vector3(d * s, 0, 0)
                                                    : new Vector3(d * (1 - s), 0, 0),
                             c.CreateLinearEasingFunction());
        }
        a.Duration = TimeSpan.FromSeconds(t);
        v.StartAnimation("Offset", a);
    }

    /// <summary>The trial / offer notice at the top of the expanded panel: the offer while the
    /// trial runs, the trial being over, or the annual sale.</summary>
    Windows.UI.Composition.ContainerVisual BuildNotice(Needle.Island.Size size)
    {
        var layer = c.CreateContainerVisual();
        var kind = state.TrialNotice;
        // No notice returns an empty container. The sale reuses this same container and is drawn
        // entirely by BuildSaleNotice.
        if (kind == TrialNoticeKind.None) return layer;
        if (kind == TrialNoticeKind.Sale) return BuildSaleNotice(layer, size);

        bool expired = kind == TrialNoticeKind.Over;
        float k = K, W = (float)size.Width, H = (float)size.Height;
        float Pad = Inset * k, Em = NoticePillPad * k, Row = 20 * k, Btn = 22 * k;
        // The close button sits 12k in from the right edge, centred vertically on the title row.
        float bx = W - 12 * k - Btn, by = Em + Row / 2 - Btn / 2;

        if (expired)
        {
            var disc = paint.Capsule(new(Btn, Btn), Painter.White(.12), null);
            // The hover capsule starts invisible and is handed to the tap target, which can reveal
            // it.
            var hover = paint.Capsule(new(Btn, Btn), Painter.White(.12), null);
            hover.Opacity = 0;
            var glyph = paint.Glyph("xmark", 9.5f * k, Painter.White(.75), Btn);
            Put(layer, disc, bx, by); Put(layer, hover, bx, by); Put(layer, glyph, bx, by);
            // The tap area extends 5k beyond the button on every side.
            hits.Add(new("trial.close",
                         new Rect(bx - 5 * k, by - 5 * k, Btn + 10 * k, Btn + 10 * k),
                         () => Ask("trial.close"), null, hover));
        }

        string title = expired ? Strings.Get("Notice.Over.Title")
                               : OfferTitle(state.TrialNoticeLeft);
        var badge = expired ? null
            : paint.Text(Strings.Get("Notice.Offer.Badge"), 11 * k, Weight.Bold,
                         Painter.White(1), 2000);
        // When the notice is expired there is no badge, so pillW is 0.
        float pillW = badge == null ? 0 : MathF.Ceiling(badge.Size.X + 12 * k);
        float pillH = 18 * k;
        // The expired title must stop 8k before the close button; otherwise it leaves room for the
        // pill and its gap.
        float tw = expired ? bx - 8 * k - Pad : W - 2 * Pad - pillW - 8 * k;
        var t = paint.Text(title, 13.5f * k, Weight.Bold, Painter.White(1), tw);
        Put(layer, t, Pad, Em + (Row - t.Size.Y) / 2);
        if (badge != null)
        {
            // The pill follows the title's measured width, not its width limit, so it sits right
            // after the text.
            float pillX = Pad + t.Size.X + 8 * k, pillY = Em + (Row - pillH) / 2;
            Put(layer, paint.Capsule(new(pillW, pillH), Windows.UI.Color.FromArgb(255, 255, 59, 107), null), pillX, pillY);
            Put(layer, badge, pillX + (pillW - badge.Size.X) / 2, pillY + (pillH - badge.Size.Y) / 2);
        }
        var body = paint.Text(Strings.Get(expired ? "Notice.Over.Body" : "Notice.Offer.Body"),
                              11.5f * k, Weight.Medium, Painter.White(.6), W - 2 * Pad);
        Put(layer, body, Pad, Em + Row + 3 * k);

        // The buttons share a bottom row, placed right to left. Pill returns its left edge, and
        // the next button ends 8k before it.
        float py = H - Em - NoticePillH * k;
        float x2 = Pill(layer, "trial.buy",
                        Strings.Get(expired ? "Notice.Buy" : "Notice.Offer.Buy"), true, W - Pad, py);
        if (expired)
            Pill(layer, "trial.code", Strings.Get("Notice.EnterCode"), false,
                 x2 - 8 * k, py);
        else
            Pill(layer, "trial.close", Strings.Get("Notice.Later"), false, x2 - 8 * k, py);
        return layer;
    }

    /// <summary>The card's headline while the offer stands: days while twenty hours or more
    /// remain, then hours, then minutes (never fewer than one). A null remainder reads as soon.</summary>
    public static string OfferTitle(TimeSpan? left)
    {
        // A null remainder returns the "soon" title before any of the thresholds are checked.
        if (left is not { } t) return Strings.Get("Notice.Offer.TitleSoon");
        if (t >= TimeSpan.FromHours(20))
        {
            // Days are rounded up. At 20 h, 0.83 days becomes 1, so anything from 20 to 24 hours
            // reads as one day; 30 h reads as 2 days.
            int days = (int)Math.Ceiling(t.TotalDays);
            return days == 1 ? Strings.Get("Notice.Offer.TitleDay")
                             : string.Format(Strings.Get("Notice.Offer.TitleDays"), days);
        }
        if (t >= TimeSpan.FromHours(1))
        {
            // Hours round up, so 90 minutes reads as 2 hours.
            int h = (int)Math.Ceiling(t.TotalHours);
            return h == 1 ? Strings.Get("Notice.Offer.TitleHour")
                          : string.Format(Strings.Get("Notice.Offer.TitleHours"), h);
        }
        // Minutes round up, and the floor of 1 also covers zero or negative spans: 10 seconds
        // reads as 1 minute.
        return string.Format(Strings.Get("Notice.Offer.TitleMinutes"),
                             Math.Max(1, (int)Math.Ceiling(t.TotalMinutes)));
    }

    /// <summary>
    /// Draws a capsule button whose right edge is at right, with width equal to the label width
    /// plus NoticePillH × k. It returns the capsule's left x so the caller can place the next
    /// button.
    /// </summary>
    float Pill(Windows.UI.Composition.ContainerVisual l, string name, string label,
               bool primary, float right, float y)
    {
        float k = K, h = NoticePillH * k;
        var text = paint.Text(label, 12 * k, Weight.Semibold,
                              primary ? Painter.Gray(.08) : Painter.White(1), 2000);
        float w = MathF.Ceiling(text.Size.X + NoticePillH * k);
        float x = right - w;
        Put(l, paint.Capsule(new(w, h), primary ? Painter.White(.95) : Painter.White(.16), null), x, y);
        var hover = paint.Capsule(new(w, h), primary ? Painter.Gray(0, .1) : Painter.White(.1), null);
        hover.Opacity = 0;
        Put(l, hover, x, y);
        Put(l, text, x + (w - text.Size.X) / 2, y + (h - text.Size.Y) / 2);
        // The tap area adds 3k on each side horizontally and 4k vertically, and its hover capsule
        // starts invisible.
        hits.Add(new(name, new Rect(x - 3 * k, y - 4 * k, w + 6 * k, h + 8 * k),
                     () => Ask(name), null, hover));
        return x;
    }

    /// <summary>Swaps the notification's icon, rebuilding the layer while a notification is shown.</summary>
    public void SetNotificationIcon(Artwork icon)
    {
        // Only a different instance counts as a change, and the layer is rebuilt only while the
        // notification mode is shown.
        if (ReferenceEquals(icon, notificationIcon)) return;
        notificationIcon = icon;
        if (layerMode == IslandMode.Notification) RebuildLayer();
    }

    Windows.UI.Composition.ContainerVisual BuildNotification(Needle.Island.Size size)
    {
        var layer = c.CreateContainerVisual();
        var n = state.Notification;
        if (n is null) return layer;
        float k = K, W = (float)size.Width, H = (float)size.Height;
        // This local Inset is 16k for the banner and hides the Inset member that the notices use.
        float Inset = 16 * k, Icon = 36 * k, Corner = 9 * k;
        float top = (H - Icon) / 2;
        var app = c.CreateSpriteVisual();
        app.Size = new Vector2(Icon, Icon);
        var icon = c.CreateRoundedRectangleGeometry();
        icon.Size = app.Size;
        icon.CornerRadius = new Vector2(Corner, Corner);
        app.Clip = c.CreateGeometricClip(icon);
        // Without an icon, the rounded square gets a translucent fill with a bell glyph on top.
        app.Brush = notificationIcon is null ? c.CreateColorBrush(Painter.White(.14))
                                             : paint.Cover(notificationIcon, app.Size,
                                                           Painter.White(0));
        Put(layer, app, Inset, top);
        if (notificationIcon is null)
            Put(layer, paint.Glyph("bell.fill", 15 * k, Painter.White(.8), Icon), Inset, top);

        float left = Inset + Icon + 11 * k, right = W - left - Inset;
        var appName = paint.Text(n.AppName, NotificationApp * k, Weight.Medium,
                                 Painter.White(.5), right);
        var title = paint.Text(n.Sender, 13.5f * k, Weight.Semibold, Painter.White(1), right);
        // An empty text drops the body line, and the vertical block shrinks to the app name and
        // the title.
        var body = n.Text.Length > 0
            ? paint.Text(n.Text, 12 * k, Weight.Regular, Painter.White(.8), right) : null;
        float gap = 1 * k;
        float block = appName.Size.Y + gap + title.Size.Y + (body != null ? gap + body.Size.Y : 0);
        // The app name, title and optional body are centred as one block within the banner height.
        float oy = (H - block) / 2;
        Put(layer, appName, left, oy); oy += appName.Size.Y + gap;
        Put(layer, title, left, oy);
        if (body != null) Put(layer, body, left, oy + title.Size.Y + gap);

        // The whole banner is a single tap target.
        hits.Add(new("notification.open", new Rect(0, 0, W, H),
                     () => Ask("notification.open")));
        return layer;
    }

    /// <summary>The annual sale notice: the ghost in the corner, the headline with its badge,
    /// the body, and the buy and later buttons along the bottom.</summary>
    Windows.UI.Composition.ContainerVisual BuildSaleNotice(
        Windows.UI.Composition.ContainerVisual l, Needle.Island.Size size)
    {
        float k = K, W = (float)size.Width, H = (float)size.Height;
        float Pad = Inset * k, Em = NoticePillPad * k, Row = 20 * k;

        var ghost = SaleGhost(k, out float ghostW);
        // The ghost hangs 8k above the top edge, inset NoticePillPad × k from the right.
        Put(l, ghost, W - NoticePillPad * k - ghostW, -8 * k);

        var badge = paint.Text(Strings.Get("Notice.Sale.Badge"), 11 * k, Weight.Bold,
                               Painter.White(1), 2000);
        float pillW = MathF.Ceiling(badge.Size.X + 12 * k);
        float pillH = 18 * k;
        var title = paint.Text(Strings.Get("Notice.Sale.Title"), 13.5f * k, Weight.Bold,
                               Painter.White(1), W - 2 * Pad - pillW - 8 * k);
        Put(l, title, Pad, Em + (Row - title.Size.Y) / 2);
        float pillX = Pad + title.Size.X + 8 * k, pillY = Em + (Row - pillH) / 2;
        Put(l, paint.Capsule(new(pillW, pillH), SalePink, null), pillX, pillY);
        Put(l, badge, pillX + (pillW - badge.Size.X) / 2, pillY + (pillH - badge.Size.Y) / 2);

        // The layer, the body's (x, y, width) and the body visual are kept in fields so the body
        // can be placed again at the same spot.
        saleLayer = l;
        salePlace = (Pad, Em + Row + 3 * k, W - 2 * Pad);
        saleBody = SaleBody(k, salePlace.Item3);
        Put(l, saleBody, salePlace.Item1, salePlace.Item2);

        float py = H - Em - NoticePillH * k;
        var buy = paint.Text(Strings.Get("Notice.Sale.Buy"), 12 * k, Weight.Semibold,
                             Painter.White(1), 2000);
        // The buy width is measured here only to place the Later pill 8k to its left; SaleButton
        // draws the buy button itself.
        float bw = MathF.Ceiling(buy.Size.X + NoticePillH * k);
        float bx = W - Pad - bw;
        Pill(l, "sale.later", Strings.Get("Notice.Later"), false, bx - 8 * k, py);
        SaleButton(l, buy, bx, py, bw);

        SaleEdge(l, W, H, k);
        return l;
    }
}
