using System.Numerics;
using Needle.Animation;
using Needle.Island;
using Needle.Media;
using Needle.Rendering;
using Windows.UI;
using Windows.UI.Composition;

namespace Needle.App;

/// <summary>The island <c>Painter</c>: builds its shapes once per mode and leaves the rest to the
/// compositor. Centre time, cover, glyphs and text crossfade through spring-timed composition
/// opacity, and the mode's height through a composition host size.</summary>
public sealed partial class IslandView
{
	/// <summary>The ley body's scroll.</summary>
	public float LeyScroll { get; private set; }
	/// <summary>Maps a saved path to its tile picture for the ley thumbnails.</summary>
	public Func<string, Artwork?>? LeyPicture { get; set; }
	/// <summary>Sets an application's line to a level, dimmed while it is muted.</summary>
	void SetAppLine((SpriteVisual fill, float width) f, double level, bool muted)
	{
		// The width never drops below the thickness, so a line at level 0 still shows as a dot.
		f.fill.Size = new(MathF.Max(appThick, f.width * (float)Math.Clamp(level, 0, 1)), appThick);
		f.fill.Opacity = muted ? 0.35f : 0.9f;
	}

	void SetVolumeLine(double level)
	{
		if (volumeBar is null || volumeTrack is null || volumeFill is null)
			return;
		// The held bar is 5 units thick against 3 at rest, scaled by `volumeU`. It stays centred
		// on the bar's mid-line.
		float t = (volumeDragging ? 5 : 3) * volumeU;
		float cy = volumeBar.Size.Y / 2;
		volumeTrack.Size = new(volumeW, t);
		volumeTrack.Offset = new(0, cy - t / 2, 0);
		volumeFill.Size = new(MathF.Max(t, volumeW * (float)Math.Clamp(level, 0, 1)), t);
		volumeFill.Offset = new(0, cy - t / 2, 0);
	}

	/// <summary>Thickens or thins the volume bar while it is held.</summary>
	public void DragVolume(bool dragging, double level)
	{
		volumeDragging = dragging;
		SetVolumeLine(level);
	}

	/// <summary>The volume bar's level at a body-space x.</summary>
	public double VolumeAt(double bodyX) =>
		volumeW > 0 ? Math.Clamp((bodyX - volumeX0) / volumeW, 0, 1) : 0;

	/// <summary>The visible row under a body point, with the level at its slider when it is hit.
	/// Nil where the picker has nothing under the pointer: outside the list, in the gap below the
	/// last task, or on no rows at all.</summary>
	public (string id, bool app, double? level)? RowAt(double bodyX, double bodyY)
	{
		if (scroller is null || bodyY < listTop || bodyY >= listTop + listHeight)
			return null;
		// The row is found in content space by adding the scroll. With listTop 0, scroll 30, rowH
		// 20 and y 15, the index is (15 + 30) / 20 = 2.
		int index = (int)((bodyY - listTop + scroll) / rowH);
		// A point below the last row, or on an empty list, gives an index out of range and so no
		// row.
		if (index < 0 || index >= rows.Count)
			return null;
		var row = rows[index];
		double sliderX = bodyX - listLeft;
		// The slider takes hits 6 units beyond each end, and the level is clamped so those margins
		// read as 0 or 1. Tasks never report a level.
		return (row.Id, row.App,
			row.App && sliderX >= row.SliderX - 6 && sliderX <= row.SliderX + row.SliderW + 6
				? Math.Clamp((sliderX - row.SliderX) / row.SliderW, 0, 1) : null);
	}

	/// <summary>An application's slider level at a body-space x; nil for a task without one.</summary>
	public double? AppLineAt(string key, double bodyX)
	{
		var row = rows.FirstOrDefault(r => r.App && r.Id == key);
		return row is null ? null : Math.Clamp((bodyX - listLeft - row.SliderX) / row.SliderW, 0, 1);
	}

	/// <summary>Thickens or thins an application's line while its slider is held.</summary>
	public void DragApp(string key, double level)
	{
		var muted = state.PickerApps.FirstOrDefault(a => a.Key == key)?.Muted ?? false;
		if (appFills.TryGetValue(key, out var f)) SetAppLine(f, level, muted);
	}

	/// <summary>Snaps the list by whole rows, eased.</summary>
	public void ScrollList(double notches)
	{
		if (scroller is null) return;
		// A positive notch moves the content up by whole rows. The upper bound is 0 when every row
		// fits, so a short list never scrolls.
		float next = Math.Clamp(scroll - (float)notches * rowH, 0, MathF.Max(0, rowsHeight - listHeight));
		// An unchanged offset starts no animation, which keeps a scroll at either end from
		// restarting the ease.
		if (next == scroll) return;
		scroll = next;
		if (Still) // no animation: ends where it is meant to rest
		{
			scroller.Offset = new(0, -next, 0);
			return;
		}
		var a = c.CreateVector3KeyFrameAnimation();
		a.InsertKeyFrame(1, new(0, -next, 0), c.CreateCubicBezierEasingFunction(new(0.2f, 0), new(0.2f, 1)));
		a.Duration = TimeSpan.FromSeconds(0.2);
		scroller.StartAnimation("Offset", a);
	}

	// Animates opacity along the spring rather than as an eased curve, so the composition reads the
	// same settling the rendering tier draws.
	void SpringOpacity(Visual v, float from, float to, Spring spring, Action? done = null)
	{
		// The duration comes from the spring's own settling over the full distance, so a wider
		// fade runs longer rather than fitting a fixed time.
		double duration = spring.SettleTime(from - to);
		// About 60 keyframes per second of motion, clamped to 2...120. A 0.5 s settle gives 30
		// segments, and anything past 2 s is capped at 120.
		int segments = Math.Clamp((int)(duration * 60), 2, 120);
		var animation = c.CreateScalarKeyFrameAnimation();
		// Each keyframe samples the spring's offset from the target, and linear easing joins the
		// samples. The result is clamped to 0...1 because an overshoot would otherwise ask for an
		// opacity outside the valid range.
		for (int i = 0; i <= segments; i++)
			animation.InsertKeyFrame((float)i / segments,
				Math.Clamp(to + (float)spring.At(duration * i / segments, from - to).Position, 0, 1),
				c.CreateLinearEasingFunction());
		animation.Duration = TimeSpan.FromSeconds(duration);
		v.Opacity = from; // the value rests at the end; the keyframes play the way there
		// The scoped batch wraps only this opacity animation, so its Completed event marks the end
		// of this fade and not of other animations on the visual.
		var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
		v.StartAnimation("Opacity", animation);
		batch.End();
		if (done is not null) batch.Completed += (_, _) => Guard.Run("island: an animation's end", done);
	}

	/// <summary>One chrome control: a white disc crossfaded over it while held, the glyph within,
	/// centred on its place. A disabled control shows but takes no press.</summary>
	void Control(ContainerVisual l, float w, string name, string symbol, float size, float fromCentre,
		float midY, bool enabled, Action tap)
	{
		var f = c.CreateContainerVisual();
		float enlarged = K;
		float frameW = 38 * enlarged, frameH = 38 * enlarged;
		float blob = MathF.Max(frameW, frameH) + 6;
		f.Size = new(blob, blob);
		f.CenterPoint = new(blob / 2, blob / 2, 0);
		var hover = paint.Capsule(new(blob, blob), Painter.White(0.13), blob / 2);
		hover.Opacity = 0;
		f.Children.InsertAtTop(hover);
		var press = HoverSquare(blob);
		f.Children.InsertAtTop(press);
		var glyph = paint.Glyph(symbol, size * enlarged, Painter.White(enabled ? 1 : 0.35), blob);
		f.Children.InsertAtTop(glyph);
		Put(l, f, fromCentre - blob / 2, midY - blob / 2, "centre");
		// The play button's visuals are kept so `UpdatePlayButton` can swap its glyph without a
		// rebuild.
		if (name == "playpause") { playButtonGlyph = glyph; playButtonBox = f; playButtonSize = size * enlarged; }
		// Only enabled controls get a hit area. The area is the 38-unit frame shifted by half the
		// width, because `fromCentre` is relative to the centre. The 6 extra units of the blob
		// take no hits.
		if (enabled) hits.Add(new(name,
			new(w / 2 + fromCentre - frameW / 2, midY - frameH / 2, frameW, frameH), tap, f, press));
	}

	/// <summary>Crossfades the play button's glyph between play and pause: the old one slides down
	/// and fades, the new one slides in from above.</summary>
	void UpdatePlayButton()
	{
		if (playButtonBox is not ContainerVisual box || playButtonGlyph is not { } old)
			return;
		var became = paint.Glyph(track?.Playing == true ? "pause.fill" : "play.fill",
			playButtonSize, Painter.White(1), box.Size.X);
		became.Offset = new(0, -4, 0); // starts above its resting place
		became.Opacity = 0;
		box.Children.InsertAtTop(became);
		var ease = c.CreateCubicBezierEasingFunction(new(0.2f, 0), new(0.2f, 1));
		void To(Visual v, float y, float o)
		{
			var a = c.CreateVector3KeyFrameAnimation();
			a.InsertKeyFrame(1, new(0, y, 0), ease);
			a.Duration = TimeSpan.FromSeconds(0.22);
			var op = c.CreateScalarKeyFrameAnimation();
			op.InsertKeyFrame(1, o, ease);
			op.Duration = TimeSpan.FromSeconds(0.22);
			v.StartAnimation("Offset", a);
			v.StartAnimation("Opacity", op);
		}
		To(old, 4, 0);
		To(became, 0, 1);
		// The incoming glyph becomes the one the next swap slides out.
		playButtonGlyph = became;
	}

	/// <summary>A control's press: scales it to 1.14 on a spring and fades its first layer in
	/// while held, out on release.</summary>
	public void SetPressed(Visual box, bool pressed)
	{
		var spring = new Spring(0.28, 0.55);
		// The start is read from the stored Scale, not from the animated value. Because of the
		// assignment below, a press that interrupts a release starts from the last target.
		float from = box.Scale.X, to = pressed ? 1.14f : 1f;
		var animation = c.CreateVector3KeyFrameAnimation();
		double duration = spring.SettleTime(from - to);
		// Sampled at 120 per second, twice the opacity rate, because scale overshoot is easier to
		// see. A 0.4 s settle gives 48 segments, capped at 200.
		int segments = Math.Clamp((int)(duration * 120), 2, 200);
		for (int i = 0; i <= segments; i++)
		{
			float v = to + (float)spring.At(duration * i / segments, from - to).Position;
			animation.InsertKeyFrame((float)i / segments, new(v, v, 1),
				c.CreateLinearEasingFunction());
		}
		animation.Duration = TimeSpan.FromSeconds(duration);
		box.StartAnimation("Scale", animation);
		// Records the target as the scale's value, so the next call's `from` is this target.
		box.Scale = new(to, to, 1);
		// Only the first child fades: in `Control` that is the hover capsule, inserted before the
		// press square and the glyph.
		if (box is ContainerVisual g && g.Children.FirstOrDefault() is { } cover)
		{
			var fade = c.CreateScalarKeyFrameAnimation();
			fade.InsertKeyFrame(1, pressed ? 1 : 0);
			fade.Duration = TimeSpan.FromSeconds(0.15);
			cover.StartAnimation("Opacity", fade);
		}
	}

#region Live controls

	/// <summary>A capsule whose clip follows its size; the corner radius stays half the given
	/// height.</summary>
	SpriteVisual LiveCapsule(Color color, float height)
	{
		var v = c.CreateSpriteVisual();
		v.Size = new(height, height);
		v.Brush = c.CreateColorBrush(color);
		var rr = c.CreateRoundedRectangleGeometry();
		rr.CornerRadius = new(height / 2, height / 2);
		var expression = c.CreateExpressionAnimation("v.Size");
		expression.SetReferenceParameter("v", v);
		rr.StartAnimation("Size", expression);
		v.Clip = c.CreateGeometricClip(rr);
		return v;
	}

	/// <summary>Times and positions the progress line from the clock, runs it on composition from
	/// there, and - while dragging - pins it to the grab. <paramref name="scrubFraction"/> positions
	/// the fill and thickens it (0...1, from the pointer's position along the bar), or null while the
	/// bar is at rest.</summary>
	public void UpdateProgress(double? scrubFraction = null)
	{
		UpdateBigScrub(scrubFraction);
		if (progressLayer is not { } layer || timeLeftPlace is not (var place, var width)) return;
		// The duration is at least 1 so the fractions below never divide by zero. The position is
		// capped at the duration, so the fill never passes the end.
		double duration = Math.Max(track?.Duration ?? 0, 1);
		double position = Math.Min(PositionAt(now()), duration);
		double shown = scrubFraction is { } f ? f * duration : position;
		var time = paint.Text(Media.Formats.Time(shown),
			8 * lineU, Weight.Semibold, Painter.White(scrubFraction is null ? 0.85 : 1), width, tabular: true);
		// The previous time label is removed before the new one is placed, so labels never stack.
		if (timeLeft is not null) Detach(timeLeft);
		timeLeft = time;
		Put(layer, time, place.X, place.Y - time.Size.Y / 2, "left");
		if (fill is null) return;
		// The bar thickens while held; the fill's run stops and it follows the grab directly.
		float thick = (scrubFraction is null ? 4.5f : 6.1f) * lineU;
		float Width(double fraction) => MathF.Max(thick, lineWidth * (float)fraction);
		if (lineTrack is not null) lineTrack.Size = new(lineWidth, thick);
		// Any running run is stopped first, or it would override the size set here.
		fill.StopAnimation("Size");
		fill.Size = new(Width(shown / duration), thick);
		// While playing, the fill runs to the end over the time remaining.
		if (scrubFraction is null && (track?.Playing ?? false) && duration > 1)
		{
			var run = c.CreateVector2KeyFrameAnimation();
			run.InsertKeyFrame(0, new(Width(position / duration), thick));
			run.InsertKeyFrame(1, new(Width(1), thick), c.CreateLinearEasingFunction());
			// At least 0.1 s, so a position at or past the end still makes a valid animation.
			run.Duration = TimeSpan.FromSeconds(Math.Max(0.1, duration - position));
			fill.StartAnimation("Size", run);
		}
	}

	// The caption's icon width and its words: the notice, and the timer's length.
	static float CaptionIcon => MathF.Ceiling(15.224999f);
	static (string lead, string tail) CaptionWords(TimeSpan length) =>
		(Localization.Strings.Get("Caption.TimesUp"), "  ·  " + Localization.Strings.Format("Caption.TimerLength",
			Media.Formats.TimerLength(length.TotalSeconds)));
	/// <summary>The caption row's width, memoised per length, which is all that ever varies.</summary>
	public double CaptionRow()
	{
		if (state.TimerNotice is not { } length) return 0;
		// The width is measured once per timer length and reused until the length changes.
		if (captionRow is { } w && w.Item1 == length) return w.Item2;
		var (lead, tail) = CaptionWords(length);
		// The icon, a 6-unit gap, then the bold notice and the regular length measured as one line
		// at 11.5.
		double width = CaptionIcon + 6 + paint.RunsWidth(11.5f, (lead, Weight.Semibold), (tail, Weight.Regular));
		captionRow = (length, width);
		return width;
	}

	/// <summary>The plain HUD: its symbol and a small level bar.</summary>
	ContainerVisual BuildHud(Size size)
	{
		var l = c.CreateContainerVisual();
		// The HUD's symbol.
		if (state.Hud is not { } hud) return l;
		float h = (float)size.Height;
		var symbol = paint.Glyph(hud.Symbol, 12, Painter.White(1), 22);
		Put(l, symbol, 12, h / 2 - 11, "left");
		// Level's bar: 30 pt capsule, the translucent track beneath, the brighter fill over it.
		float barW = 30;
		var track = paint.Capsule(new(barW, 4), Painter.White(0.2), null);
		Put(l, track, 12 + barW, h / 2 - 2, "right");
		var fill = paint.Capsule(new(MathF.Max(4, barW * (float)hud.Level), 4),
			Painter.White(hud.Muted ? 0.35 : 1), null);
		Put(l, fill, 12 + barW, h / 2 - 2, "right");
		return l;
	}

	float LevelGlyph => 16 * K;
	float LevelGlyphBox => 30 * K;
	static Color LevelFillColor(bool muted) => Painter.White(muted ? 0.35 : 1);
	float LevelWidth(double level) => levelBarW * (float)Math.Clamp(level, 0, 1);

	/// <summary>Built once into levelLayer, so a level change animates instead of rebuilds.</summary>
	ContainerVisual BuildLevel(Size size)
	{
		var l = c.CreateContainerVisual();
		// Cleared first, so a build without a HUD leaves nothing for `UpdateHud` to animate.
		levelLayer = null;
		if (state.Hud is not { } hud) return l;
		float enlargement = K;
		float width = (float)size.Width, mid = (float)size.Height / 2;
		float lead = 24 * enlargement, iconBox = 16 * enlargement, inset = lead + iconBox + 19 * enlargement;
		levelThick = 10 * enlargement;
		levelBarW = width - inset - 18 * enlargement;
		levelSymbolName = Island.LevelPanel.Symbol(hud.Kind, hud.Level, hud.Muted);
		levelSymbol = paint.Glyph(levelSymbolName, LevelGlyph, Painter.White(1), LevelGlyphBox);
		Put(l, levelSymbol, lead + iconBox / 2 - LevelGlyphBox / 2, mid - LevelGlyphBox / 2, "left");
		// The track and the fill over it.
		var barFrame = c.CreateContainerVisual();
		barFrame.Size = new(levelBarW, levelThick);
		var rr = c.CreateRoundedRectangleGeometry();
		rr.Size = barFrame.Size;
		rr.CornerRadius = new(levelThick / 2, levelThick / 2);
		barFrame.Clip = c.CreateGeometricClip(rr);
		var track = c.CreateSpriteVisual();
		track.RelativeSizeAdjustment = Vector2.One;
		track.Brush = c.CreateColorBrush(Painter.White(0.18));
		barFrame.Children.InsertAtTop(track);
		float fillWidth = LevelWidth(hud.Level);
		levelFill = FillCapsule(LevelFillColor(hud.Muted), levelThick);
		levelFill.Size = new(fillWidth, levelThick);
		barFrame.Children.InsertAtTop(levelFill);
		Put(l, barFrame, inset, mid - levelThick / 2, "left");
		// The spring starts at rest on the drawn width, so the first update moves from what is on
		// screen.
		levelWidth = new((double)fillWidth); // starts at the level it draws
		levelKind = hud.Kind; levelMuted = hud.Muted; levelLayer = l;
		return l;
	}

	/// <summary>A rounded-bar capsule that clips itself to whatever it is resized to: the
	/// corner radius is min(thickness ÷ 2, width ÷ 2), so it stays a capsule at any length.</summary>
	SpriteVisual FillCapsule(Color color, float thick)
	{
		var v = c.CreateSpriteVisual();
		v.Brush = c.CreateColorBrush(color);
		var rr = c.CreateRoundedRectangleGeometry();
		var mirror = c.CreateExpressionAnimation("v.Size");
		mirror.SetReferenceParameter("v", v);
		rr.StartAnimation("Size", mirror);
		// The half-thickness is baked into the expression text as a constant, while the width half
		// tracks the live size. A 10-thick fill at 6 wide gets radius 3, so it stays round when
		// short.
		string r = $"Min({F(thick / 2)}, v.Size.X / 2)";
		var radius = c.CreateExpressionAnimation($"Vector2({r}, {r})");
		radius.SetReferenceParameter("v", v);
		rr.StartAnimation("CornerRadius", radius);
		v.Clip = c.CreateGeometricClip(rr);
		return v;
	}

	/// <summary>Updates the HUD in place - the fill and the symbol glyph - when the layer holds
	/// this kind's, so a change animates rather than rebuilds. Else false.</summary>
	public bool UpdateHud()
	{
		// The in-place update applies only while the HUD layer on show is the one `BuildLevel`
		// made, for the same kind. Any other state returns false, and the caller is left to
		// rebuild.
		if (layerMode != IslandMode.Level || layer is null || layer != levelLayer || levelFill is null
			|| levelSymbol is null || levelWidth is null || state.Hud is not { } hud || hud.Kind != levelKind)
			return false;
		string symbol = Island.LevelPanel.Symbol(hud.Kind, hud.Level, hud.Muted);
		if (symbol != levelSymbolName)
		{
			levelSymbolName = symbol;
			// Only the glyph's brush is taken. The existing visual keeps its place and size in the
			// layer.
			levelSymbol.Brush = paint.Glyph(symbol, LevelGlyph, Painter.White(1), LevelGlyphBox).Brush;
		}
		if (hud.Muted != levelMuted) { levelMuted = hud.Muted; levelFill.Brush = c.CreateColorBrush(LevelFillColor(hud.Muted)); }
		float target = LevelWidth(hud.Level), thick = levelThick;
		if (Still) // snaps rather than animates: nothing is left in flight
		{
			levelFill.Size = new(target, thick);
			return true;
		}
		double now = this.now();
		var spring = levelWidth;
		// Retargeting keeps the spring's current position and velocity, so a level change in
		// mid-flight bends the motion rather than restarting it.
		spring.Retarget(target, Island.Island.LevelStep, now);
		double duration = spring.Remaining(now);
		// A spring already at rest has no time left to animate. Any running Size animation is
		// stopped so it cannot overwrite the snapped width.
		if (duration <= 0) // already settled: just make sure the fill is where it has settled
		{
			levelFill.StopAnimation("Size");
			levelFill.Size = new(target, thick);
			return true;
		}
		// Spring-timed keyframes, so the fill follows the same spring.
		int segments = Math.Clamp((int)Math.Ceiling(duration * 120), 2, 240);
		var animation = c.CreateVector2KeyFrameAnimation();
		var factor = c.CreateLinearEasingFunction();
		for (int i = 0; i <= segments; i++)
			animation.InsertKeyFrame((float)i / segments,
				new(MathF.Max(0, (float)spring.Value(now + duration * i / segments)), thick), factor);
		animation.Duration = TimeSpan.FromSeconds(duration);
		levelFill.StartAnimation("Size", animation);
		return true;
	}

	#endregion

	/// <summary>
	/// The last hit added wins, so of overlapping areas the one added later takes the press.
	/// </summary>
	public Hit? HitTest(double x, double y) => hits.LastOrDefault(h => h.Area.Contains(x, y));

	// A glyph mirrored horizontally about its centre.
	SpriteVisual StyleArrows(string symbol)
	{
		var v = paint.Glyph(symbol, 9.5f, Painter.White(0.75), 22);
		v.CenterPoint = new(v.Size.X / 2, v.Size.Y / 2, 0);
		// The flip is about the centre point set just above. Without it, the glyph would flip
		// around its left edge and move out of place.
		v.Scale = new(-1, 1, 1);
		return v;
	}

	static void Detach(Visual v)
	{
		if (v.Parent is ContainerVisual parent) parent.Children.Remove(v);
	}

	/// <summary>The ley tab: drop zones while a file is dragged, the empty shelf when there are no
	/// files, else a header over the file tiles, centred in the body.</summary>
	void LeyTab(ContainerVisual l, float x0, float y0, float bw, float bh)
	{
		// Cleared on every build, whichever branch draws.
		leyCrosses.Clear();
		if (state.FileDrag)
		{
			DropZones(l, x0, y0, bw, bh);
			return;
		}
		var files = state.LeyFiles;
		if (files.Count == 0)
		{
			EmptyShelf(l, x0, y0, bw, bh);
			return;
		}
		float tile = 78, blockH = 21.5f + tile;
		// The header and tiles, 21.5 plus the tile's 78, are centred vertically in the body.
		float top = y0 + (bh - blockH) / 2;
		Header(l, x0, top, bw, files.Count);
		// The tiles start below the header's 13.5 line plus 8 and 2 units of spacing.
		Tiles(l, x0, top + 13.5f + 8 + 2, bw, files);
	}
}
