/*
 * Lays out the island's pages (weather, timer, alarm, notes, headphones and charging) on a
 * composition ContainerVisual, and registers named hit rectangles in `hits` for each control. Page
 * methods take an origin x0,y0, a page size and a scale u, work in unscaled units, and multiply by
 * u when placing visuals or hits. Drawing happens inside Picture callbacks that receive a Direct2D
 * context. The alarm and headphone volume bars are built from composition capsules kept in fields,
 * so later calls can resize them without redrawing the page. SetAlarmLine only has an effect after
 * AlarmPage has created those capsules. TimerUnitAt reads back the wheel hit names that TimerPage
 * registers.
 */
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Windows.UI.Composition;
using Needle.Headphones;
using Needle.Island;
using Needle.Localization;
using Needle.Rendering;
using Needle.Rendering.M9;
using Rect = Needle.Island.Rect;

namespace Needle.App;

public sealed partial class IslandView
{
	/// <summary>
	/// Turns a body x position into a fraction along alarmLine, which AlarmPage sets, and passes it
	/// to AlarmSounds.VolumeAt. A width of zero or less gives fraction 0 instead of dividing by
	/// zero. The fraction is not clamped here: with Left 100 and Width 200, bodyX 150 gives 0.25
	/// and bodyX 350 gives 1.25.
	/// </summary>
	public double AlarmVolumeAt(double bodyX) =>
		AlarmSounds.VolumeAt(alarmLine.Width <= 0 ? 0 : (bodyX - alarmLine.Left) / alarmLine.Width);
	/// <summary>
	/// The drag flag is stored before redrawing because SetAlarmLine reads it to choose a 6u line
	/// while dragging and a 4u line otherwise.
	/// </summary>
	public void DragAlarm(bool dragging, double level)
	{
		alarmDragging = dragging;
		SetAlarmLine(level);
	}
	/// <summary>
	/// Returns the sprite together with its clip geometry so SetAlarmLine can resize both in step.
	/// </summary>
	private (SpriteVisual Sprite, CompositionRoundedRectangleGeometry Shape) AlarmCapsule(Windows.UI.Color color)
	{
		SpriteVisual sprite = c.CreateSpriteVisual();
		sprite.Brush = c.CreateColorBrush(color);
		CompositionRoundedRectangleGeometry shape = c.CreateRoundedRectangleGeometry();
		sprite.Clip = c.CreateGeometricClip(shape);
		return (sprite, shape);
	}
	/// <summary>
	/// Does nothing until AlarmPage has filled alarmTrack and alarmFill.
	/// </summary>
	private void SetAlarmLine(double level)
	{
		if (alarmTrack is (SpriteVisual Track, CompositionRoundedRectangleGeometry TrackShape)
		    && alarmFill is (SpriteVisual Fill, CompositionRoundedRectangleGeometry FillShape)) {
			// The line is centred on 8u, the middle of the 16u track container. At u=1 it is 4
			// high at y=6 when idle, and 6 high at y=5 while dragging.
			float height = (alarmDragging ? 6 : 4) * alarmU, y = 8 * alarmU - height / 2;
			// The level is clamped to [0,1], and the fill is never narrower than its height, so
			// level 0 still shows a round dot. With width 200, level .5 gives 100 and level 0
			// gives 4.
			float fillWidth = MathF.Max(height, alarmLine.Width * (float)Math.Clamp(level, 0, 1));
			// Track and fill share height, offset and corner radius; only the width differs. A
			// radius of half the height makes the ends fully round.
			foreach ((SpriteVisual s, CompositionRoundedRectangleGeometry shape, float width) in
				new[] { (Track, TrackShape, alarmLine.Width), (Fill, FillShape, fillWidth) }) {
				s.Size = new Vector2(width, height);
				s.Offset = new Vector3(0, y, 0);
				// The clip geometry is sized separately from the sprite, so both are set on every
				// call.
				shape.Size = s.Size;
				shape.CornerRadius = new Vector2(height / 2);
			}
		}
	}

	/// <summary>
	/// Draws a header with the current symbol, temperature and summary, then a detail line with
	/// high/low and place, then hourly columns, and a credit at the bottom right. With no current
	/// hour, the symbol comes from an empty string and the temperature shows "–".
	/// </summary>
	private void WeatherPanel(ID2D1DeviceContext ctx, Needle.Weather.Forecast f, float width)
	{
		DateTimeOffset now = DateTimeOffset.Now;
		Needle.Weather.ForecastHour? cur = f.Now(now);
		string symbol = Needle.Weather.WeatherSymbol.Of(cur?.Symbol ?? "");
		string temp = cur is not null ? Needle.Weather.Temperature.Text(cur.Temp) : "–";
		Vector2 tempSize = Sk.Measure(temp, 22, Weight.Semibold, FontDesign.Rounded);
		string summary = f.Summary(now, Hour24);
		Vector2 summarySize = Sk.Measure(summary, 12, Weight.Medium);
		(double High, double Low)? range = f.Range(now);
		string hi = range is { } r
			? "↑" + Needle.Weather.Temperature.Text(r.High) + "  ↓" + Needle.Weather.Temperature.Text(r.Low)
			: "";
		string line = hi + (f.Place is { Length: > 0 } place ? "  · " + place : "");
		// An empty line is measured as a single space so lineSize.Y still holds a line height and
		// textBottom keeps its place.
		Vector2 lineSize = Sk.Measure(line.Length > 0 ? line : " ", 10.5f, Weight.Regular);
		float top = 26.18f;
		float textBottom = top + 1f + lineSize.Y;
		// The large symbol is centred vertically on textBottom/2, the middle of the header block.
		Sk.Glyph(ctx, symbol, 35.100002f, new(17, textBottom / 2), M9Art.WeatherColor(symbol));
		float tempX = 44;
		Sk.Text(ctx, temp, 22, Weight.Semibold, new Vector2(tempX, 0), W(1), FontDesign.Rounded);
		float summaryY = 21.34f - 11.64f;
		Sk.Text(ctx, summary, 12, Weight.Medium, new Vector2(tempX + tempSize.X + 6, summaryY), W(.85f));
		if (line.Length > 0)
			Sk.Text(ctx, line.TrimStart(), 10.5f, Weight.Regular, new Vector2(tempX, top + 1f), W(.55f));
		float iconTop = textBottom + 10;
		// Columns stay at one sixth of the width however many hours come back, so fewer hours
		// leave blank space on the right. For width 300, cell is 50 and column 2 is centred at
		// 125.
		float cell = width / 6;
		IReadOnlyList<Needle.Weather.ForecastHour> next = f.Upcoming(6, now);
		for (int i = 0; i < next.Count; i++) {
			Needle.Weather.ForecastHour w = next[i];
			float cx = cell * i + cell / 2;
			string when = Needle.Weather.Forecast.Hour(w.Time, Hour24);
			Vector2 whenSize = Sk.Measure(when, 9.5f, Weight.Medium);
			Sk.Text(ctx, when, 9.5f, Weight.Medium, new Vector2(cx - whenSize.X / 2, iconTop), W(.55f));
			float iconY = iconTop + whenSize.Y + 4 + 8;
			string sym = Needle.Weather.WeatherSymbol.Of(w.Symbol);
			Sk.Glyph(ctx, sym, 17.550001f, new(cx, iconY), M9Art.WeatherColor(sym));
			string t = Needle.Weather.Temperature.Text(w.Temp);
			Vector2 ts = Sk.Measure(t, 11, Weight.Semibold, FontDesign.Rounded);
			float tempY = iconTop + whenSize.Y + 4 + 16 + 4;
			Sk.Text(ctx, t, 11, Weight.Semibold, new Vector2(cx - ts.X / 2, tempY), W(1), FontDesign.Rounded);
		}
		float minutesTop = 48.805004f;
		string credit = Strings.Get("M9.Weather.Credit");
		Vector2 creditSize = Sk.Measure(credit, 8, Weight.Regular);
		// The credit is right-aligned to the panel width.
		Sk.Text(ctx, credit, 8, Weight.Regular, new Vector2(width - creditSize.X, iconTop + minutesTop + 10), W(.3f));
	}

	/// <summary>
	/// Hands off to AlarmPage while the alarm is open.
	/// </summary>
	private void TimerPage(ContainerVisual l, float x0, float y0, float pw, float ph, float u = 1)
	{
		if (state.AlarmOpen) {
			AlarmPage(l, x0, y0, pw, ph, u);
			return;
		}
		var timer = state.Timer;
		// With no timer the wheels show 300 seconds (5:00). Remaining time is rounded up, so 0.2 s
		// left shows as 1.
		int left = (int)Math.Ceiling(timer?.Remaining(DateTimeOffset.Now) ?? 5 * 60);
		bool running = timer?.Running ?? false, started = timer?.Started ?? false, finished = timer?.Finished ?? false;
		float lw = (float)TimerLayout.BandWidth(pw),
		mid = ph / 2,
		cross = (float)TimerLayout.Badge,
		gear = (float)TimerLayout.Gear(pw).X;
		Vector2 colon = Sk.Measure(":", 16, Weight.Bold, FontDesign.Rounded);
		float colonW = colon.X + 2;
		// Three 47-wide wheels (141) plus two colon gaps. gx centres that block inside the band.
		float wheelsW = 141 + 2 * colonW;
		float gx = (lw - wheelsW) / 2;
		// A paused timer (started but not running) draws in 80% white; otherwise it uses the
		// accent colour.
		var tint = started && !running ? W(.8f) : M9Art.Accent;
		// The picture reaches 6 units past the band on each side.
		Picture(l, x0 - 6 * u, y0, new Vector2(lw + 12, ph) * u, ctx => {
			GraphicsPainter paint = new(ctx, this.paint);
			float x = gx;
			foreach ((string name, int per, int mod, string _) in Units) {
				paint.Wheel(left, per, mod, x, 0, 47, ph, tint);
				x += 47 + colonW;
			}
			if (started || finished)
				paint.Glyph("arrow.counterclockwise", u, tint, strokeWidth: 1);
			paint.Glyph("gearshape.fill", u, Painter.White(0.25));
		});
		// Area maps page-local unscaled coordinates to absolute scaled ones; Scale applies the
		// same mapping to TimerLayout rectangles.
		Rect Area(float x, float y, float width, float height) => new(x0 + x * u, y0 + y * u, width * u, height * u);
		Rect Scale(Rect area) => Area((float)area.X, (float)area.Y, (float)area.Width, (float)area.Height);
		float wheelX = gx;
		foreach ((string name, int _, int _, string _) in Units) {
			// Wheel hits have an empty action; they are identified by name through TimerUnitAt.
			hits.Add(new Hit($"timer.wheel.{name}", Area(wheelX, 0, 47, ph), () => { }));
			wheelX += 47 + colonW;
		}
		// The reset hit exists only when the reset arrow is drawn.
		if (started || finished)
			hits.Add(new Hit("timer.reset", Scale(TimerLayout.ResetHit), Reset));
		hits.Add(new Hit("timer.gear", Scale(TimerLayout.GearHit(pw)), OpenPreferences));
		float column = pw - 40, columnTop = (float)TimerLayout.ColumnTop(ph);
		Picture(l, x0 + column * u, y0 + columnTop * u, new Vector2(40, 116) * u, ctx => {
			const float Radius = 10;
			// cy is the middle of the 116-high column. The one- and five-minute glyphs sit
			// cross+Radius above and below it.
			float cx = 20 * u, cy = 58 * u;
			Sk.Glyph(ctx, "Standard/One Minute", Radius * 2 * u, new Vector2(cx, cy - (cross + Radius) * u), W(1));
			// Play/pause is dimmed to 25% once the timer has started or finished.
			Sk.Glyph(ctx, running ? "Standard/Pause" : "Standard/Resume", 18 * u, new Vector2(cx, cy), (started || finished) ? W(.25f) : W(1));
			Sk.Glyph(ctx, "Standard/Five Minutes", Radius * 2 * u, new Vector2(cx, cy + (cross + Radius) * u), W(1));
		});
		hits.Add(new Hit("timer.1", Scale(TimerLayout.OneMinute(pw, ph)), OneMinute));
		hits.Add(new Hit("timer.5", Scale(TimerLayout.FiveMinutes(pw, ph)), FiveMinutes));
		hits.Add(new Hit("timer.play", Scale(TimerLayout.Play(pw, ph)), TogglePlay));
	}

	private void AlarmPage(ContainerVisual l, float x0, float y0, float pw, float ph, float u)
	{
		AlarmLayout lay = new(pw, ph);
		float top = (float)lay.Top;

		(string picked, int kind) = AlarmSounds.Parse(state.AlarmSound) ?? ("Alarm", 1);
		IReadOnlyList<string> here = state.AlarmSoundsHere;
		string[] families = ["Alarm", "Ring"];
		float rowVol = (float)lay.VolumeRow;
		float lx = (float)lay.Line.X, lw = (float)lay.Line.Width;
		// Holds the absolute left edge and the scaled width of the volume line for AlarmVolumeAt.
		alarmLine = (x0 + lx * u, lw * u);

		Picture(l, x0, y0, new Vector2(pw, ph) * u, ctx => { GraphicsPainter p = new(ctx, paint);

			Sk.Glyph(ctx, "alarm", 13 * u, new Vector2(pw / 2, top + (float)AlarmLayout.TitleHeight / 2 + .5f) * u, W(.6f));
			p.Button(lay.Done, AlarmLayout.TitleHeight, AlarmLayout.TitleHeight, "checkmark", u);

			Sk.Text(ctx, "Sound", 11 * u, Weight.Regular, new Vector2(lx, rowVol), W(.6f));
			Sk.Text(ctx, "Volume", 11 * u, Weight.Regular, new Vector2(lx, rowVol + (float)AlarmLayout.RowHeight), W(.6f));

			for (int family = 0; family < 2; family++)
				p.Button(lay.Family(family), AlarmLayout.RowHeight, AlarmLayout.RowHeight, families[family]);
			// Ten numbered slots per family. Slots whose sound name is in AlarmSoundsHere are
			// drawn as available, with a pill on the selected sound; the rest are drawn plain.
			for (int i = 1; i <= 10; i++) {
				string name = AlarmSounds.Name(picked, i);
				if (here.Contains(name))
					p.Number(lay.Number(i), onPill: name == state.AlarmSound);
				else
					p.Number(lay.Number(i));
			}
		});
		ContainerVisual track = c.CreateContainerVisual();
		track.Size = new Vector2(lw, 16) * u;
		// alarmU must be set before SetAlarmLine so the line thickness uses this page's scale.
		alarmU = u;
		alarmTrack = AlarmCapsule(Painter.White(.2));
		alarmFill = AlarmCapsule(Painter.White(.9));
		track.Children.InsertAtTop(alarmTrack.Value.Sprite);
		// The fill is inserted after the track so it draws on top.
		track.Children.InsertAtTop(alarmFill.Value.Sprite);
		Put(l, track, x0 + lx * u, y0 + rowVol * u, "left");
		SetAlarmLine(state.AlarmVolume);

		Rect Scale(Rect area) => new(x0 + area.X * u, y0 + area.Y * u, area.Width * u, area.Height * u);
		hits.Add(new Hit("alarm.done", Scale(lay.DoneHit), () => Ask("alarm.done")));
		for (int family = 0; family < 2; family++) {
			string f = families[family];
			// Select receives the family's first character, 'A' or 'R'.
			hits.Add(new Hit("alarm.family." + f, Scale(lay.Family(family)), () => Select(f[0])));
		}
		for (int i = 1; i <= 10; i++) {
			string name = AlarmSounds.Name(picked, i);
			if (here.Contains(name))
				hits.Add(new Hit("alarm.sound." + name, Scale(lay.Number(i)), () => Ask("alarm.sound." + name)));
			else
				hits.Add(new Hit("alarm.missing." + name, Scale(lay.Number(i)), () => { }));
		}
		// The volume hit carries no action; it only marks the line's area under a name.
		hits.Add(new Hit("alarm.volume", Scale(lay.LineHit)));

	}

	/// <summary>
	/// Maps a wheel hit to seconds per unit and modulo: hours (3600, 24), minutes (60, 60), seconds
	/// (1, 60). Any other hit, or none, gives null.
	/// </summary>
	public (int Seconds, int Modulo)? TimerUnitAt(double x, double y) => HitTest(x, y)?.Name switch {
		"timer.wheel.h" => (3600, 24), "timer.wheel.m" => (60, 60), "timer.wheel.s" => (1, 60), _ => null,
	};

	private void NotesPage(ContainerVisual l, float x0, float y0, float pw, float ph)
	{
		string text = state.Notes;
		// Empty notes show sample text when Still. Otherwise they show a placeholder, but only
		// while not editing.
		bool placeholder = text.Length == 0 && !Still;
		if (text.Length == 0 && Still)
			text = Strings.Get("M9.Notes.Sample");
		bool editing = state.NotesEditing;
		Picture(l, x0, y0, new Vector2(pw, ph), ctx => new GraphicsPainter(ctx, paint).Notes(new Rect(0, 0, pw, ph), text, placeholder && !editing, editing));
		hits.Add(new Hit("notes", new Rect(x0, y0, pw, ph), () => {
			if (fill is not null) Place(fill, ph);
		}));
	}

	private void HeadphonesArt(ContainerVisual l, HeadphonesInfo hp, float cx, float cy, Vector2 box)
	{
		// Uses the AirPods sheet when the name qualifies and a sheet is returned. Otherwise it
		// falls back to a headphones glyph at 72% of the box's smaller side. Both are centred on
		// cx,cy.
		if (AppleProximity.ShowsAirPods(hp.Name))
			if (AirPodsSheet.Picture(paint.Graphics, box, !Still) is { } sheet) {
				Put(l, sheet, cx - sheet.Size.X / 2, cy - sheet.Size.Y / 2, "left");
				return;
			}
		SpriteVisual glyph = paint.Glyph("headphones", MathF.Min(box.X, box.Y) * .72f, Painter.White(1), MathF.Max(box.X, box.Y));
		Put(l, glyph, cx - glyph.Size.X / 2, cy - glyph.Size.Y / 2, "left");
	}

	private void BatteryRing(ContainerVisual l, int? level, float cx, float cy, float d, float lineWidth, bool number = false, float numberSize = 9.5f)
	{
		// The square is d plus the stroke plus 2, so the ring's stroke fits inside the picture.
		float side = d + lineWidth + 2;
		Picture(l, cx - side / 2, cy - side / 2, new Vector2(side, side), ctx => {
			// A null level draws a 0 fraction in BatteryColor(null) and the text "–".
			M9Art.Ring(ctx, new Vector2(side / 2, side / 2), d, lineWidth, level.GetValueOrDefault() / 100d, M9Art.BatteryColor(level));
			if (!number)
				return;
			string text = level?.ToString() ?? "–";
			Vector2 size = Sk.Measure(text, numberSize, Weight.Semibold);
			Sk.Text(ctx, text, numberSize, Weight.Semibold, new Vector2(side / 2 - size.X / 2, side / 2 - size.Y / 2), W(1), FontDesign.Default, true);
		});
	}

	private void HeadphonesWings(ContainerVisual l, HeadphonesInfo hp, float w, float h, bool peek)
	{
		Vector2 art = peek ? new(30, 23) : new(26, 20);
		HeadphonesArt(l, hp, 8 + art.X / 2, h / 2, art);
		float ring = peek ? 17 : 15;
		// The stroke is subtracted from the diameter, so the picture is ring+2 wide. The ring's
		// right edge sits about 10 in from w (peek: 17-2.4=14.6, side 19).
		BatteryRing(l, hp.Battery, w - 10 - ring / 2, h / 2, ring - (peek ? 2.4f : 2.2f), peek ? 2.4f : 2.2f);
	}

	private void HeadphonesToast(ContainerVisual l, HeadphonesInfo hp, float w, float nh)
	{
		Vector2 art = new(32, 25);
		HeadphonesArt(l, hp, 26, nh / 2, art);
		BatteryRing(l, hp.Battery, w - 13 - 9, nh / 2, 15.5f, 2.5f);
	}

	private void HeadphonesPanel(ContainerVisual l, HeadphonesInfo hp, float w, float nh)
	{
		// Lays out a header row centred on top+19u, an optional row for left/right/case, then the
		// volume bar. top advances by 48u and 32u between rows.
		float u = PageU, x0 = PageX, pw = w - 2 * x0;
		float top = nh + 6 * K;
		HeadphonesArt(l, hp, x0 + 24 * u, top + 19 * u, new Vector2(48, 38) * u);
		string status = Strings.Get(state.HeadphonesPlaying ? "M9.Headphones.PlayingHere" : "M9.Headphones.Connected");
		float textX = x0 + 59 * u, textW = pw - 91 * u;
		SpriteVisual name = paint.Text(hp.Name, 12.5f * u, Weight.Semibold, Painter.White(1), textW);
		SpriteVisual second = paint.Text(status, 10.5f * u, Weight.Regular, Painter.White(.55), textW);
		// The name and status are stacked and centred as a pair on the header's middle.
		float stacked = name.Size.Y + 1 * u + second.Size.Y;
		Put(l, name, textX, top + 19 * u - stacked / 2, "left");
		Put(l, second, textX, top + 19 * u - stacked / 2 + name.Size.Y + 1 * u, "left");
		BatteryRing(l, hp.Battery, x0 + pw - 14 * u, top + 19 * u, 25.2f * u, 2.8f * u, true, 9.5f * u);
		top += 48 * u;
		if (hp.Left.HasValue || hp.Right.HasValue || hp.Case.HasValue) {
			(string Key, int? Value)[] earnings = [
				("M9.Headphones.Left", hp.Left), ("M9.Headphones.Right", hp.Right), ("M9.Headphones.Case", hp.Case),
			];
			// Three equal columns. An unknown value shows "–" with its column at 40% opacity.
			float columnW = pw / earnings.Length;
			for (int i = 0; i < earnings.Length; i++) {
				(string key, int? battery) = earnings[i];
				string label = Strings.Get(key), value = battery is { } b ? $"{b}%" : "–";
				Vector2 labelSize = Sk.Measure(label, 9 * u, Weight.Regular);
				Vector2 valueSize = Sk.Measure(value, 11 * u, Weight.Semibold);
				// 21u covers the small ring and its gap, plus the wider of label and value. The
				// whole is centred in the column.
				float contentW = 21 * u + MathF.Max(labelSize.X, valueSize.X);
				float cellLeft = x0 + columnW * i + columnW / 2 - contentW / 2;
				ContainerVisual column = c.CreateContainerVisual();
				column.Opacity = battery is null ? .4f : 1;
				// The column container takes its parent's size so children are placed in the
				// panel's coordinates.
				column.RelativeSizeAdjustment = Vector2.One;
				BatteryRing(column, battery, cellLeft + 7.5f * u, top + 11 * u, 12.8f * u, 2.2f * u);
				Picture(column, cellLeft + 21 * u, top + 11 * u - (labelSize.Y + valueSize.Y) / 2,
					new(MathF.Max(labelSize.X, valueSize.X) + 1, labelSize.Y + valueSize.Y),
					context => {
						Sk.Text(context, label, 9 * u, Weight.Regular, Vector2.Zero, W(.5f));
						Sk.Text(context, value, 11 * u, Weight.Semibold, new Vector2(0, labelSize.Y), W(1), FontDesign.Default, true);
					});
				l.Children.InsertAtTop(column);
			}
			top += 32 * u;
		}
		float volumeMid = top + 8 * u;
		float iconW = 8 * u,
			  wideIconW = 12.5f * u,
			  gap = 8 * u;
		// The volume fields are kept for SetVolumeLine and VolumeHits. The bar spans the room
		// between the small speaker icon and the wide one, with a gap on each side.
		volumeX0 = x0 + iconW + gap;
		volumeW = pw - iconW - wideIconW - 2 * gap;
		volumeU = U * u;
		// Without a volume, the row is dimmed to .35 and the line is drawn at 0.
		float volumeOpacity = state.HasVolume ? 1 : .35f;
		SpriteVisual symbol = paint.Glyph("speaker.fill", 8 * u, Painter.White(.7));
		symbol.Opacity = volumeOpacity;
		Put(l, symbol, x0 + iconW / 2 - symbol.Size.X / 2, volumeMid - symbol.Size.Y / 2, "left");
		SpriteVisual maximum = paint.Glyph("speaker.wave.3.fill", 8 * u, Painter.White(.7));
		maximum.Opacity = volumeOpacity;
		Put(l, maximum, volumeX0 + volumeW + gap + wideIconW / 2 - maximum.Size.X / 2, volumeMid - maximum.Size.Y / 2, "left");
		float height = 14 * volumeU;
		ContainerVisual clip = c.CreateContainerVisual();
		clip.Size = new(volumeW, height);
		clip.Opacity = volumeOpacity;
		volumeTrack = LiveCapsule(Painter.White(0.25), 3 * volumeU);
		volumeFill = LiveCapsule(Painter.White(.9), 3 * volumeU);
		clip.Children.InsertAtTop(volumeTrack);
		clip.Children.InsertAtTop(volumeFill);
		Put(l, clip, volumeX0, volumeMid - height / 2, "left");
		volumeBar = clip;
		SetVolumeLine(state.HasVolume ? state.OutputVolume : 0);
		// The hits span the whole row, from x0 to the right edge of the wide icon.
		VolumeHits(x0, volumeX0 + volumeW + gap + wideIconW, volumeMid, 16 * u, height);
	}

	private void ChargingHud(ContainerVisual l, LevelHud hud, float w, float h)
	{
		// The level is clamped to [0,1]. The fill is 17.6 wide at most and never below 2, so an
		// empty battery still shows a sliver; .5 gives 8.8.
		double level = Math.Clamp(hud.Level, 0, 1);
		Picture(l, 12, h / 2 - 8, new(28, 16), ctx => {
			float y = 2.25f;
			Needle.Rendering.M9.Sketch.StrokeRound(ctx, Needle.Rendering.M9.Sketch.R(0, y, 22, 11.5f), 3.2f, W(.5f), 1.1f);
			Needle.Rendering.M9.Sketch.FillRound(ctx, Needle.Rendering.M9.Sketch.R(2.2f, 4.25f, MathF.Max(2, 17.6f * (float)level), 7.5f), 1.6f, M9Art.LevelGreen);
			Needle.Rendering.M9.Sketch.FillRound(ctx, Needle.Rendering.M9.Sketch.R(23, 5.75f, 1.8f, 4.5f), .8f, W(.5f));
			// The bolt is drawn twice: a dark copy offset by 0.4 as a shadow, then the white bolt.
			Sk.Glyph(ctx, "bolt.fill", 8.6f, new(11.4f, 8.4f), new Color4(0, 0, 0, .5f));
			Sk.Glyph(ctx, "bolt.fill", 8, new(11, 8), W(1));
		});
		// The percentage is rounded, so .456 shows "46%". The text is right-aligned 12 from the
		// edge.
		string pct = $"{(int)Math.Round(level * 100)}%";
		Vector2 size = Sk.Measure(pct, 11.5f, Weight.Semibold);
		Picture(l, w - 12 - size.X, h / 2 - size.Y / 2, size, ctx => Sk.Text(ctx, pct, 11.5f, Weight.Semibold, Vector2.Zero, M9Art.LevelGreen, FontDesign.Default, true));
	}
}
