/*
 * Lays out two lyric styles as lists of Draw records: a shatter style that breaks the live word
 * into seeded shards, and a slot style that spins each word of nearby lines on a reel drum. Both
 * entry points build a WordClock from the scene position and return an empty list when there are
 * no words. Shatter layout picks one of three phases for the live word: gather after a close
 * predecessor, crumble after a long pause, or plain display. Shard geometry comes from ShatterCut,
 * which refills the shared shardCuts list on every call, so each returned list must be used up
 * before the next cut. Slot layout draws up to four lines around the current word, keeps each
 * line's layout in slotSets until the word list or viewport changes, and keeps text glyphs in
 * slotGlyphs for one frame only.
 */
using System.Numerics;
using Needle.Lyrics;
using Needle.Platform;
namespace Needle.Rendering.Lyrics;
public sealed partial class LyricsEngine : IDisposable
{
	/// <summary>
	/// The shatter style: the live word alone in the middle. When the next word follows, the old one
	/// bursts and the new one gathers from its shards; a word left alone by a long pause crumbles
	/// gently away from 0.6 s after it ends.
	/// </summary>
	private List<Draw> LayoutShatter(LyricsScene scene, float w, float h, int samples)
	{
		var output = new List<Draw>();
		var words = scene.Words;
		if (words.Count == 0) return output;
		// WordClock gives the live word index for the position; a negative index means no word is
		// live, and nothing is drawn.
		var clock = new WordClock(words, scene.Position);
		var k = clock.Index;
		if (k < 0) return output;
		var onWhite = scene.Backdrop == LyricsBackdrop.White;
		var shadow = WordShadow(scene.Backdrop);
		// Every word is posed at the same centre. Its size is the smaller of 16% of the height and
		// the size at which its unit width fills 80% of the width: with w=1000, h=600 and unit
		// width 4, the limits are 96 and 200, so size is 96. The tilt comes from the word's Id and
		// scales with scene.Tilt.
		ShatterPose Pose(int j, Vector3 ink)
		{
			// The 0.01 floor keeps a zero-width word from dividing by zero.
			var size = MathF.Min(h * 0.16f, w * 0.8f / MathF.Max(UnitWidth(words[j].Text, Face.Word), 0.01f));
			return new ShatterPose { Center = new Vector2(w / 2f, h * (float)scene.Centre), Size = size, Full = size, Angle = (Seeded(words[j].Id, 1) - 0.5f) * 2f * scene.Tilt * 0.1f, Alpha = 1f, Ink = ink };
		}
		var home = Pose(k, Rgb(scene.Inks.Now));
		var since = (float)(scene.Position - words[k].Start);
		// Words are joined when the live word starts no more than ShatterSilence after the
		// previous one ends.
		var joined = k > 0 && words[k].Start - words[k - 1].End <= ShatterSilence;
		// The previous word keeps bursting, in past ink, for 1.2 s after the live word starts,
		// even after the gather phase ends.
		if (joined && since < 1.2f) ShatterBody(output, scene, Pose(k - 1, Rgb(scene.Inks.Past)), words[k - 1], since, shadow, onWhite, false);
		// During the gather phase the live word exists only as shards flying from the previous
		// pose, so returning here skips the plain glyph.
		if (joined && since < ShatterGathered)
		{
			ShatterGatherWord(output, Pose(k - 1, Rgb(scene.Inks.Past)), home, words[k], since, shadow, onWhite);
			return output;
		}
		// A word is alone when it is the last word or when the next word starts more than
		// ShatterSilence after it ends.
		var alone = k + 1 >= words.Count || words[k + 1].Start - words[k].End > ShatterSilence;
		var gone = (float)(scene.Position - words[k].End - 0.6);
		if (alone && gone > 0)
		{
			// The gentle crumble runs for 2 s after the 0.6 s wait; after that the word draws
			// nothing.
			if (gone < 2f) ShatterBody(output, scene, home, words[k], gone, shadow, onWhite, true);
			return output;
		}
		var glyph = TextGlyph(words[k].Text, Face.Word, home.Full);
		// A joined word is already whole after its gather, so it shows at full alpha; otherwise it
		// fades in over 0.12 s, e.g. since=0.06 gives alpha 0.5.
		if (glyph is not null) output.Add(Plain(glyph, home.Center, home.Size, home.Ink, joined ? 1f : MathF.Min(since / 0.12f, 1f), home.Angle, shadow));
		return output;
	}
	/// <summary>
	/// Bursts the word's text glyph and, when the pose carries a visible symbol, the symbol too.
	/// Seeds word.Id*4 and *4+1 make text and symbol break differently, and *4+2 is left for the
	/// gather.
	/// </summary>
	private void ShatterBody(List<Draw> output, LyricsScene scene, in ShatterPose was, LyricWord word, float t, float shadow, bool onWhite, bool gentle)
	{
		var glyph = TextGlyph(word.Text, Face.Word, was.Size);
		if (glyph is not null) ShatterBurst(output, glyph, was.Center, was.Size, was.Angle, was.Alpha, was.Ink, Rgb(scene.Inks.Past), word.Id * 4, t, shadow, onWhite, gentle);
		if (was.Symbol is not null && was.IconAlpha > 0.002f)
		{
			var symbol = SymbolGlyph(was.Symbol, was.IconSize);
			if (symbol is not null) ShatterBurst(output, symbol, was.IconCenter, was.IconSize, was.Angle, was.IconAlpha, was.Ink, Rgb(scene.Inks.Past), word.Id * 4 + 1, t, shadow, onWhite, gentle);
		}
	}
	private void ShatterBurst(List<Draw> output, Glyph g, Vector2 center, float size, float angle, float alpha, Vector3 ink, Vector3 past, int seed, float t, float shadow, bool onWhite, bool gentle)
	{
		var inked = g.TextRect;
		// TextRect holds the inked box as fractions of the glyph (x, y, width, height);
		// multiplying by Half turns its size into glyph half-extents.
		var halfSize = new Vector2(inked.Z * g.Half.X, inked.W * g.Half.Y);
		// The impact point is the inked box centre in glyph units, jittered up to 30% of the half
		// width. A burst drops it 1.25 half-heights along +Y; the gentle crumble only jitters it
		// by up to 25%.
		var impact = new Vector2((inked.X + inked.Z / 2 - 0.5f) * 2 * g.Half.X, (inked.Y + inked.W / 2 - 0.5f) * 2 * g.Half.Y) + new Vector2((Seeded(seed, 11) - 0.5f) * 0.6f * halfSize.X, gentle ? (Seeded(seed, 12) - 0.5f) * 0.5f * halfSize.Y : 1.25f * halfSize.Y);
		var cuts = ShatterCut(g, seed, impact);
		// Shards hold still for 0.05 s (0.12 s gentle) before moving, while fading reaches 1 in
		// half that time.
		var settle = gentle ? 0.12f : 0.05f;
		var settling = MathF.Max(t - settle, 0); var fading = MathF.Min(t / (settle * 0.5f), 1f);
		var edge = ShatterEdge(ink, onWhite);
		var cos = MathF.Cos(angle); var sin = MathF.Sin(angle);
		Vector2 Turn(Vector2 em) => new(cos * em.X - sin * em.Y, sin * em.X + cos * em.Y);
		foreach (var cut in cuts)
		{
			var id = cut.Id;
			// Each shard takes six seeded values; the stride of 7 per Id keeps the ranges of
			// different shards apart.
			var lift = Seeded(seed, 300 + id * 7); var fall = Seeded(seed, 301 + id * 7);
			var turn = Seeded(seed, 302 + id * 7); var spin = Seeded(seed, 303 + id * 7);
			var vein = Seeded(seed, 304 + id * 7); var direction = Seeded(seed, 305 + id * 7);
			var cell = cut.Cell + cut.Middle;
			var away = cell - impact; var apart = away.Length();
			// Shards fly away from the impact point; a shard sitting on it takes a seeded
			// direction.
			var radial = apart > 0.001f ? away / apart : new Vector2(MathF.Cos(direction * 6.283f), MathF.Sin(direction * 6.283f));
			var fanned = (vein - 0.5f) * (gentle ? 1.6f : 0.7f);
			// Rotates the radial direction by the fan angle, which is wider for the crumble (±0.8
			// rad) than for a burst (±0.35 rad).
			radial = new(radial.X * MathF.Cos(fanned) - radial.Y * MathF.Sin(fanned), radial.X * MathF.Sin(fanned) + radial.Y * MathF.Cos(fanned));
			Vector2 em; float scale, turning, spinning, remain;
			if (gentle)
			{
				// Crumble: shards slide 0.12 to 0.34 em outward with an exponential ease while a
				// quadratic term makes them fall, and each fades out between settling
				// 0.25+0.3·vein and 0.6+0.3·vein.
				var slid = 1 - MathF.Exp(-2.4f * settling);
				em = radial * ((0.12f + 0.22f * lift) * slid) + new Vector2(0, (0.9f + 0.9f * fall) * settling * settling);
				scale = 1f + 0.06f * turn * slid;
				turning = (spin < 0.5f ? -1 : 1) * (0.6f + 1.8f * turn) * settling;
				spinning = (direction < 0.5f ? -1 : 1) * (1.2f + 2.5f * lift) * settling;
				remain = 1 - Smooth(0.25f + 0.3f * vein, 0.6f + 0.3f * vein, settling);
			}
			else
			{
				// Burst: toss nears 1 quickly. Reach grows to 1.3 times near the impact and drops
				// to 0.7 times far from it, through exp(-apart/0.8). Vertically an early kick of
				// -0.35·toss meets a 0.9·s² fall: at settling 0.5 that is -0.31 plus 0.225.
				var toss = 1 - MathF.Exp(-4.5f * settling);
				var reach = (0.75f + 0.8f * lift) * (0.7f + 0.6f * MathF.Exp(-apart / 0.8f));
				em = radial * (reach * toss) + new Vector2(0, 0.9f * settling * settling - 0.35f * toss);
				scale = 1f - (0.06f + 0.16f * fall) * (1 - MathF.Exp(-3f * settling));
				turning = (1f + 3f * turn) * (spin < 0.5f ? -1 : 1) * (1 - MathF.Exp(-2f * settling)) / 2;
				spinning = (direction < 0.5f ? -1 : 1) * (2.5f + 5f * lift) * settling;
				// Burst shards are gone by settling 0.22 to 0.48, and during the first 0.15 s they
				// are also dimmed down to 65%.
				remain = (1 - Smooth(0.1f + 0.12f * vein, 0.32f + 0.16f * vein, settling)) * (1f - 0.35f * MathF.Min(settling / 0.15f, 1f));
			}
			// Shards too faint to see are skipped, and no draw is made for them.
			if (remain * alpha <= 0.004f) continue;
			var drift = gentle ? Vector2.Zero : radial * (0.006f * fading);
			// Offsets are in glyph units: they are scaled to pixels by size, then turned by the
			// word angle around the pose centre.
			var opsize = center + Turn((cell * scale + em + drift) * size);
			// |cos(spin)| is the horizontal squash in ShardDraw, so a spinning shard narrows and
			// widens, floored at 0.14.
			var tilt = MathF.Abs(MathF.Cos(spinning));
			(float glint, float flash) = ShatterFacet(spinning, turning, fall);
			// The colour drifts towards the past ink and the facet glint ramps in only over the
			// first 0.12 of settling. Before that, shards keep the plain ink.
			var flashing = MathF.Min(settling / 0.12f, 1f);
			glint = 1 - (1 - glint) * flashing; flash *= flashing;
			var shone = Mix(Mix(ink, past, flashing * 0.6f) * glint, Vector3.One, flash * (onWhite ? 0.55f : 0.8f));
			// Ambient light is full before settling, then decays towards 0.55 with a 0.18 s time
			// constant; the flash adds up to 0.6, and the total is capped at 1.
			var ambient = MathF.Min(fading * (settling > 0 ? 0.55f + 0.45f * MathF.Exp(-settling / 0.18f) : 1) + flash * 0.6f, 1f);
			var glow = fading * (settling > 0 ? 0.35f : 0.75f);
			output.Add(ShardDraw(g, cut, opsize, size * scale, angle + turning, tilt, shone, edge, alpha * remain, ambient, glow, shadow * 0.6f * remain));
		}
	}
	/// <summary>
	/// Cuts the incoming word's glyph at full size, then moves each shard along a cubic Bezier from
	/// where that shard would sit in the previous word's pose to its place in the home pose.
	/// </summary>
	private void ShatterGatherWord(List<Draw> output, in ShatterPose from, in ShatterPose home, LyricWord word, float t, float shadow, bool onWhite)
	{
		var glyph = TextGlyph(word.Text, Face.Word, home.Full);
		if (glyph is null) return;
		var seed = word.Id * 4 + 2;
		var inked = glyph.TextRect;
		var impact = new Vector2((inked.X + inked.Z / 2 - 0.5f) * 2 * glyph.Half.X, (inked.Y + inked.W / 2 - 0.5f) * 2 * glyph.Half.Y);
		var halfSize = new Vector2(inked.Z * glyph.Half.X, inked.W * glyph.Half.Y);
		// The cut impact sits 1.25 half-heights along +Y, matching the burst, so the cracks point
		// the same way.
		var cuts = ShatterCut(glyph, seed, impact + new Vector2(0, 1.25f * halfSize.Y));
		var previousCos = MathF.Cos(from.Angle); var previousSin = MathF.Sin(from.Angle);
		var homeCos = MathF.Cos(home.Angle); var homeSin = MathF.Sin(home.Angle);
		foreach (var cut in cuts)
		{
			var id = cut.Id;
			var lift = Seeded(seed, 500 + id * 7); var fall = Seeded(seed, 501 + id * 7);
			var vein = Seeded(seed, 502 + id * 7); var direction = Seeded(seed, 503 + id * 7);
			var fanned = Seeded(seed, 504 + id * 7);
			var cell = cut.Cell + cut.Middle;
			var reach = MathF.Min(MathF.Abs(cell.X - impact.X) / MathF.Max(halfSize.X, 0.01f), 1f);
			// Each shard starts 0.03 to 0.07 s late; higher lift and a larger horizontal distance
			// from the centre delay it more.
			var delay = 0.03f + 0.04f * (0.55f * lift + 0.45f * reach);
			var flying = MathF.Min(MathF.Max(t - delay, 0) / 0.22f, 1);
			// flying runs 0 to 1 over 0.22 s. The sine term keeps curve rising while speeding both
			// ends and slowing the middle: flying 0.25 gives curve 0.345. strength, sin(π·curve),
			// is 0 at both ends and peaks mid-flight.
			var curve = flying + 0.6f * MathF.Sin(2 * MathF.PI * flying) / (2 * MathF.PI);
			var strength = MathF.Sin(MathF.PI * curve);
			// Start point: the shard's cell rotated by the previous angle and scaled by the
			// previous size.
			var oldCenter = from.Center + new Vector2(previousCos * cell.X - previousSin * cell.Y, previousSin * cell.X + previousCos * cell.Y) * from.Size;
			var newRadial = new Vector2(homeCos * cell.X - homeSin * cell.Y, homeSin * cell.X + homeCos * cell.Y) * home.Size;
			var targetCenter = home.Center + newRadial;
			// detail limits the bow for shards far from the word centre, so their swing stays
			// within about 1.3 home sizes.
			var detail = MathF.Min(1f, 1.3f * home.Size / MathF.Max(newRadial.Length(), 1));
			var bow = newRadial * ((0.35f + 0.5f * fall) * detail) + new Vector2(vein - 0.5f, Seeded(seed, 505 + id * 7) - 0.5f) * home.Size * 0.45f;
			var inverse = 1 - curve;
			// The control points lie on the bowed target and then 55% of the bow, so the path
			// swings out and ends exactly at the target when curve is 1.
			var center = inverse * inverse * inverse * oldCenter + 3 * inverse * inverse * curve * (targetCenter + bow) + 3 * inverse * curve * curve * (targetCenter + bow * 0.55f) + curve * curve * curve * targetCenter;
			// The size eases out cubically, so most of the resize happens early in flight.
			var size = from.Size + (home.Size - from.Size) * (1 - MathF.Pow(1 - flying, 3));
			// The spin is scaled by strength, so it vanishes at both ends and each shard lands at
			// the home angle.
			var spin = (direction < 0.5f ? -1 : 1) * (0.4f + 0.9f * fanned) * strength * (1 - curve * 0.6f);
			var angle = from.Angle + (home.Angle - from.Angle) * curve + spin;
			var turning = (lift < 0.5f ? -1 : 1) * (0.35f + 0.6f * vein) * strength;
			var tilt = MathF.Abs(MathF.Cos(turning));
			var ink = Mix(from.Ink, home.Ink, curve);
			(float glint, float flash) = ShatterFacet(turning, spin, fall);
			flash *= strength;
			var shown = Mix(ink * Lerp(1f, glint, strength), Vector3.One, flash * (onWhite ? 0.55f : 0.8f));
			var alpha = from.Alpha + (home.Alpha - from.Alpha) * curve;
			// into is negative while the shard flies and counts seconds after it lands; arrived
			// ramps the light in over the first 0.02 s of the gather.
			var into = t - delay - 0.22f;
			var arrived = MathF.Min(t / 0.02f, 1);
			// live falls from 1 to 0 between 0.08 and 0.16 s after landing, ending the landing
			// flare and glow.
			var live = 1f - Smooth(0.08f, 0.16f, into);
			// In flight, ambient rises from 0.5 to 0.7 over the first 0.15 of flight, plus flash;
			// after landing it decays with a 0.064 s constant.
			var ambient = into < 0 ? arrived * (0.5f + 0.2f * MathF.Min(flying / 0.15f, 1)) + flash * 0.4f
				: MathF.Exp(-into / 0.064f) * live;
			var shine = into < 0 ? arrived * 0.45f : -0.5f;
			var shown_shadow = into < 0 ? 0f : shadow * 0.4f;
			var glow = into < 0 | onWhite ? 0f : MathF.Exp(-into / 0.07f) * 0.55f * live;
			var gather = ShardDraw(glyph, cut, center, size, angle, tilt, shown, ShatterEdge(ink, onWhite), alpha, MathF.Min(ambient, 1), shine, shown_shadow);
			// ShardDraw leaves Glow unset, so it is filled in here.
			gather.Glow = glow;
			output.Add(gather);
		}
		if (home.Symbol is not null)
		{
			var holo = SymbolGlyph(home.Symbol, home.IconFull);
			if (holo is not null)
			{
				// The symbol starts growing 0.154 s into the gather and takes 0.26 s; its size
				// follows Overshoot of that progress, while its alpha is capped at the icon alpha.
				var turn = (float)Overshoot(Math.Clamp((t - 0.154f) / 0.26, 0, 1));
				if (turn > 0.01f) output.Add(Plain(holo, home.IconCenter, home.IconFull * turn, home.Ink, home.IconAlpha * MathF.Min(turn, 1f), home.Angle, shadow, 0));
			}
		}
	}
	/// <summary>碎片表面的两路亮度：柔和反射光伴随旋转；窄的闪缘只出现在转过边缘时。</summary>
	private static (float Glint, float Flash) ShatterFacet(float tumble, float spin, float phase)
	{
		// glint stays between 0.6 and 1.0. flash is a clipped cosine to the 18th power, so it
		// shows only near the peak: a cosine of 0.9 gives about 0.15.
		var glint = 0.8f + 0.2f * MathF.Cos(2 * tumble + spin + phase * 6.283f);
		var flash = MathF.Pow(MathF.Max(MathF.Cos(tumble * 1.3f + spin * 0.7f + phase * 6.283f), 0), 18);
		return (glint, flash);
	}

	/// <summary>
	/// Shard edges are the ink mixed towards white, 85% on a white backdrop and 72% otherwise.
	/// </summary>
	private static Vector3 ShatterEdge(Vector3 ink, bool onWhite) => Mix(ink, Vector3.One, onWhite ? 0.85f : 0.72f);

	private static float Smooth(float from, float to, float x) { var t = Math.Clamp((x - from) / (to - from), 0, 1); return t * t * (3 - 2 * t); }
	private static float Lerp(float a, float b, float t) => a + (b - a) * t;

	private static Draw ShardDraw(Glyph g, in ShardCut c, Vector2 middle, float size, float angle, float squash, Vector3 ink, Vector3 edge, float alpha, float light, float gapPx, float shadow)
	{
		// The 0.14 floor keeps edge-on shards from vanishing and bounds the division by squash
		// below.
		squash = MathF.Max(squash, 0.14f); var half = c.Half * size;
		var cut = new Vector2(c.Middle.X * size * squash, c.Middle.Y * size);
		var cosA = MathF.Cos(angle); var sinA = MathF.Sin(angle);
		// The shard's centroid offset is rotated and subtracted, so the shard itself lands at
		// middle and Center is the glyph origin.
		var opcenter = middle - new Vector2(cosA * cut.X - sinA * cut.Y, sinA * cut.X + cosA * cut.Y);
		var padX = PosterRim / squash; var padY = PosterRim;
		// The PosterRim pixel padding becomes glyph-texture fractions by dividing by the glyph's
		// pixel width and height, and it widens the sampled Piece rectangle.
		var textX = padX / (2 * g.Half.X * size); var textY = padY / (2 * g.Half.Y * size);
		return new Draw { Glyph = g, Center = opcenter, Size = size, Ink = ink, BarInk = edge, BarText = new(gapPx, c.Aspect, PosterRim), Alpha = alpha, Angle = angle, Shadow = shadow, Stroke = light, Stretch = new Vector2((half.X + padX) * squash, half.Y + padY), Piece = new(c.Rect.X - textX, c.Rect.Y - textY, c.Rect.Z + textX, c.Rect.W + textY), Effect = 9f, Fx = c.Cuts };
	}

	/// <summary>随机拍碎：按列用两道倾斜切口切成不规则碎片，切口方向从冲击点辐射出去，量都来自种子。</summary>
	private List<ShardCut> ShatterCut(Glyph g, int seed, Vector2 impact)
	{
		shardCuts.Clear(); var inked = g.TextRect;
		var width = inked.Z * g.Half.X * 2; var height = inked.W * g.Half.Y * 2;
		// The columns are about 0.45 text heights wide, clamped to 1 through 14: width 3 and
		// height 1 give 6.67, so 7 columns. With up to four pieces per column that is at most 56
		// shards, and 14 columns need 15 of the 16 edge slots.
		var columns = Math.Clamp((int)MathF.Round(width / (height * 0.45f)), 1, 14);
		Span<float> edges = stackalloc float[16]; Span<Vector2> polygon = stackalloc Vector2[10]; Span<Vector2> scratch = stackalloc Vector2[10];
		edges[0] = 0; edges[columns] = 1;
		// The outer edges span the whole glyph, while the inner edges fall inside the inked box
		// and are jittered by ±0.35 column; an edge can cross its neighbour, and the empty column
		// that results is skipped below.
		for (var c = 1; c < columns; c++) edges[c] = inked.X + inked.Z * (c + (Seeded(seed, 100 + c) - 0.5f) * 0.7f) / columns;
		var middleY = inked.Y + inked.W / 2 - 0.5f; var halfHeight = inked.W / 2;
		var index = 0;
		for (var c = 0; c < columns; c++)
		{
			var begin = edges[c]; var finish = edges[c + 1];
			if (finish <= begin) continue;
			var cell = new Vector2(((begin + finish) / 2 - 0.5f) * 2 * g.Half.X, 0);
			var half = new Vector2((finish - begin) * g.Half.X, g.Half.Y);
			// Each column is clipped as a local rectangle, squash wide and 1 high, centred on the
			// origin.
			var squash = half.X / half.Y;
			var random = 1000 + c * 11;
			var ridge = new Vector2(cell.X, middleY * 2 * g.Half.Y) - impact;
			// The first cut runs along the line from the impact point to the column middle, with a
			// seeded direction when the two coincide.
			var along = ridge.LengthSquared() > 1e-6f ? MathF.Atan2(ridge.Y, ridge.X) : Seeded(seed, random) * 6.283f;
			var rotation = along + (Seeded(seed, random + 1) - 0.5f) * 0.7f;
			var offset = new Vector2((Seeded(seed, random + 2) - 0.5f) * 0.3f * squash, middleY + (Seeded(seed, random + 3) - 0.5f) * 0.6f * halfHeight);
			var cutX = offset.X * MathF.Cos(rotation) + offset.Y * MathF.Sin(rotation);
			// The second cut lies roughly perpendicular to the first, within ±0.25 rad.
			var vertical = along + MathF.PI / 2 + (Seeded(seed, random + 4) - 0.5f) * 0.5f; // 横切面
			var wallAt = new Vector2((Seeded(seed, random + 5) - 0.5f) * 0.4f * squash, middleY);
			var cutY = wallAt.X * MathF.Cos(vertical) + wallAt.Y * MathF.Sin(vertical);
			// Turning a normal by π and negating its offset selects the other side of the same
			// line, so the four clips split the rectangle into up to four pieces.
			for (var up = 0; up < 2; up++) for (var left = 0; left < 2; left++)
			{
				var vein = new Vector4(rotation + (up == 1 ? MathF.PI : 0), up == 1 ? -cutX : cutX, vertical + (left == 1 ? MathF.PI : 0), left == 1 ? -cutY : cutY);
				polygon[0] = new(-squash / 2, -0.5f); polygon[1] = new(squash / 2, -0.5f); polygon[2] = new(squash / 2, 0.5f); polygon[3] = new(-squash / 2, 0.5f);
				var count = Clip(polygon, 4, scratch, vein.X, vein.Y);
				count = Clip(polygon, count, scratch, vein.Z, vein.W);
				if (count < 3 || Area(polygon[..count]) <= 1e-4f) continue;
				var middle = Centroid(polygon[..count]);
				// The centroid is rescaled from rectangle units (height 1) to glyph units. Id
				// counts only kept pieces, so the per-shard seeds follow their order.
				shardCuts.Add(new ShardCut { Rect = new(begin, 0, finish, 1), Cell = cell, Half = half, Middle = middle * (2 * half.Y), Cuts = vein, Aspect = squash, Id = index++ });
			}
		}
		return shardCuts;
	}
	private static float Area(ReadOnlySpan<Vector2> poly)
	{
		// Shoelace formula: the unit square gives 1.
		var area = 0f; for (var i = 0; i < poly.Length; i++) { var p = poly[i]; var q = poly[(i + 1) % poly.Length]; area += p.X * q.Y - q.X * p.Y; } return MathF.Abs(area) / 2;
	}
	/// <summary>按 Dot(p, (cosA, sinA)) &gt;= offset 裁一刀，原地写回，返回顶点数；scratch 是同长度的临时缓冲（栈上，不进 GC 堆）</summary>
	private static int Clip(Span<Vector2> poly, int count, Span<Vector2> scratch, float angle, float offset)
	{
		// Sutherland–Hodgman clip against one half-plane. A rectangle clipped twice has at most 6
		// vertices, within the 10-slot buffers.
		var normal = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
		var o = 0;
		for (var i = 0; i < count; i++)
		{
			var p = poly[i]; var q = poly[(i + 1) % count];
			var dp = Vector2.Dot(p, normal) - offset; var dq = Vector2.Dot(q, normal) - offset;
			if (dp >= 0 && o < scratch.Length) scratch[o++] = p;
			if ((dp >= 0) != (dq >= 0) && o < scratch.Length) scratch[o++] = p + (q - p) * (dp / (dp - dq));
		}
		scratch[..o].CopyTo(poly); return o;
	}
	private static Vector2 Centroid(ReadOnlySpan<Vector2> poly)
	{
		if (poly.Length == 0) return Vector2.Zero;
		float signed = 0; var sum = Vector2.Zero;
		for (var i = 0; i < poly.Length; i++) { var p = poly[i]; var q = poly[(i + 1) % poly.Length]; var area = p.X * q.Y - q.X * p.Y; signed += area; sum += (p + q) * area; }
		// A polygon with near-zero area has no stable centroid, so the vertex average is used.
		if (MathF.Abs(signed) < 1e-6f) { var a = Vector2.Zero; foreach (var p in poly) a += p; return a / poly.Length; }
		return sum / (3 * signed);
	}
	/// <summary>
	/// At phi=π/2 this gives 4/5=0.8; at 0 it gives 0.
	/// </summary>
	private static float SlotY(float phi) => MathF.Sin(phi) * 4 / (5 - MathF.Cos(phi));
	/// <summary>
	/// Grows a half-open range outward while neighbours share the word's Line, so a line's words
	/// must be contiguous.
	/// </summary>
	private static (int Begin, int Finish) SlotLineOf(IReadOnlyList<LyricWord> words, int i)
	{
		var begin = i; var finish = i + 1;
		while (begin > 0 && words[begin - 1].Line == words[i].Line) begin--;
		while (finish < words.Count && words[finish].Line == words[i].Line) finish++;
		return (begin, finish);
	}
	private static double SlotIn(IReadOnlyList<LyricWord> words, int first)
	{
		var start = words[first].Start;
		// A line enters 0.62 s before its first word. When the previous word ended no more than
		// 1.8 s earlier, entry is held until the previous start plus min(0.32, 36% of the gap):
		// starts 10.0 and 10.5 give max(9.88, 10.18) = 10.18.
		if (first == 0 || start - words[first - 1].End > 1.8) return start - 0.62;
		var previous = words[first - 1].Start;
		return Math.Max(start - 0.62, previous + Math.Min(0.32, (start - previous) * 0.36));
	}
	private static double SlotOutAt(IReadOnlyList<LyricWord> words, int end)
	{
		var last = words[end - 1];
		// After a gap over 1.8 s, or at the end, the line leaves 0.7 s after its last word ends,
		// counting an end at least 0.3 s after its start; otherwise it leaves as the next line
		// enters.
		if (end >= words.Count || words[end].Start - last.End > 1.8) return Math.Max(last.End, last.Start + 0.3) + 0.7;
		return SlotIn(words, end);
	}
	/// <summary>
	/// A shorter lead than the full 0.62 speeds the entry up in proportion, down to 0.3.
	/// </summary>
	private static double SlotPace(IReadOnlyList<LyricWord> words, int first) => Math.Clamp((words[first].Start - SlotIn(words, first)) / 0.62, 0.3, 1.0);
	private static (double Time, int Turns) SlotSpin(IReadOnlyList<LyricWord> words, int index, double setAt, double setBy)
	{
		// A reel spins from its own set time to its word's start, clamped to 0.12 to SlotSpinMost
		// seconds, at about 17 cells a second and at least 2: a 0.4 s spin gives 7 turns.
		var spin = Math.Clamp(words[index].Start - (setAt + setBy), 0.12, SlotSpinMost);
		return (spin, Math.Max(2, (int)Math.Round(spin * 17)));
	}
	/// <summary>
	/// Returns the strip position in cells: span cells back before the spin, eased to 0 during it,
	/// then a damped spring overshoot, plus a quadratic push once the line leaves.
	/// </summary>
	private static double SlotTurn(IReadOnlyList<LyricWord> words, int index, double setAt, double setBy, double outAt, double goOut, double outPace, double t, out float light)
	{
		var (spin, turns) = SlotSpin(words, index, setAt, setBy);
		var start = words[index].Start;
		var span = turns + 0.5;
		var progress = (t - (start - spin)) / spin;
		var land = Math.Clamp(SlotLand * spin / span / 2, 0, 0.45);
		double offset;
		if (progress <= 0)
		{
			offset = -span;
			light = 0f;
		}
		else if (progress < 1)
		{
			var rest = 1 - progress;
			// eased is 0 at progress 0 and 1 at progress 1; land gives the end a quadratic part so
			// the reel still moves as it lands.
			var eased = (1 - land) * (1 - rest * rest * rest * (1 + 3 * progress)) + land * progress * progress;
			offset = -span * (1 - eased);
			light = (float)SlotSmooth(0.55, 1, progress);
		}
		else
		{
			var since = t - start;
			// The spring starts where the eased spin leaves off and is cut to 0 after SlotSettled.
			offset = since < SlotSettled ? span * 2 * land / spin / SlotSpringWd * Math.Exp(-0.42 * SlotSpringW0 * since) * Math.Sin(SlotSpringWd * since) : 0;
			light = 1f;
		}
		var leaving = (t - (outAt + goOut)) / outPace;
		// After leaving starts, the offset grows as 40·leaving², so at leaving 1 it reaches 40,
		// where SlotRow stops drawing the reel.
		if (leaving > 0) offset += 40 * leaving * leaving;
		return offset;
	}
	private static double SlotSmooth(double from, double to, double x) { var t = Math.Clamp((x - from) / (to - from), 0, 1); return t * t * (3 - 2 * t); }
	private static int SlotStrip(IReadOnlyList<LyricWord> words, int first, int end, int index, int turn, int turns)
	{
		// Cell 0 shows the word itself; cells ±1 and the last two cells are blank. Other cells
		// show a seeded word from the line start up to three words past this one.
		if (turn == 0) return index;
		if (turn == 1 || turn == -1 || turn >= turns - 1) return -1;
		var count = Math.Min(end, index + 3) - first;
		if (count <= 1) return index;
		var pick = first + Math.Min((int)(Seeded(words[index].Id * 131 + turn, 61) * count), count - 1);
		// A pick equal to the word itself is moved forward by 1 to count-1 places, modulo count,
		// so it lands on another word.
		if (pick == index) pick = first + (pick - first + 1 + Math.Min((int)(Seeded(words[index].Id * 131 + turn, 62) * (count - 1)), count - 2)) % count;
		return pick;
	}
	/// <summary>One line of reels: the size, each word's centre and half width, and its natural width at size 1.</summary>
	private sealed class SlotSet
	{
		public float Size;
		public Vector2[] At = [];
		public float[] HalfWidth = [], Natural = [];
	}

	private SlotSet SlotSetOf(LyricsScene scene, int first, int end, float w, float h)
	{
		// The cache holds while the same list instance and viewport size are in use. It is cleared
		// whole at 16 entries, so it cannot grow without limit.
		if (!ReferenceEquals(slotSetsFor.Item1, scene.Words) || slotSetsFor.Item2 != w || slotSetsFor.Item3 != h)
		{
			slotSets.Clear();
			slotSetsFor = (scene.Words, w, h);
		}
		if (slotSets.TryGetValue(first, out var set)) return set;
		if (slotSets.Count >= 16) slotSets.Clear();
		return slotSets[first] = SlotLayout(scene.Words, first, end, w, h);
	}
	private SlotSet SlotLayout(IReadOnlyList<LyricWord> words, int first, int end, float w, float h)
	{
		var count = end - first;
		var natural = new float[count]; var cell = new float[count];
		for (var i = 0; i < count; i++)
		{
			natural[i] = UnitWidth(words[first + i].Text, Face.W800);
			// Each reel cell is at least 1.1 units wide, plus 0.44 padding.
			cell[i] = MathF.Max(natural[i], 1.1f) + 0.44f;
		}
		var tall = h > w * 1.2f;
		var most = MathF.Min(h * 0.13f, w * 0.1f);
		var room = w * 0.9f;
		var enough = 0.068f * MathF.Min(h, w * 1.2f);
		var rowHeight = 2f * SlotRimY * SlotWindow * 1.6f;
		var rows = 1; var size = 0f; var breaks = Array.Empty<int>();
		// Tries 1 to 3 rows, or up to 5 on tall screens, splitting the cells with HoloBalance. A
		// row count is kept only when it makes the text more than 8% larger, and the search stops
		// once the size is big enough.
		for (var tried = 1; tried <= Math.Min(tall ? 5 : 3, count); tried++)
		{
			var (widest, cuts) = HoloBalance(cell, 0.13f, tried);
			var height = tried * rowHeight + (tried - 1) * 0.3f;
			// The size is limited by the cap, by 90% of the width over the widest row, and by 90%
			// of the height over the stacked rows.
			var fit = MathF.Min(MathF.Min(most, room / MathF.Max(widest, 0.01f)), h * 0.9f / height);
			if (fit > size * 1.08f) { size = fit; rows = tried; breaks = cuts; }
			if (size >= enough) break;
		}
		var at = new Vector2[count]; var halfWidth = new float[count];
		var pitch = (rowHeight + 0.3f) * size;
		for (var row = 0; row < rows; row++)
		{
			var begin = row == 0 ? 0 : breaks[row - 1];
			var finish = row == rows - 1 ? count : breaks[row];
			var width = 0f;
			for (var i = begin; i < finish; i++) width += cell[i] + (i > begin ? 0.13f : 0f);
			var x = -width * size / 2;
			// The rows are centred on the middle: with 3 rows they sit at -pitch, 0 and +pitch.
			var y = (row - (rows - 1) / 2f) * pitch;
			for (var i = begin; i < finish; i++)
			{
				halfWidth[i] = cell[i] * size / 2;
				at[i] = new Vector2(x + halfWidth[i], y);
				x += (cell[i] + 0.13f) * size;
			}
		}
		return new SlotSet { Size = size, At = at, HalfWidth = halfWidth, Natural = natural };
	}
	private static void SlotLines(IReadOnlyList<LyricWord> words, int index, List<(int Begin, int Finish)> into)
	{
		// Adds up to two lines before the current one, the current one, and the next, in order; a
		// negative index is read as word 0.
		var (begin, finish) = SlotLineOf(words, Math.Max(index, 0));
		if (begin > 0)
		{
			var previous = SlotLineOf(words, begin - 1);
			if (previous.Begin > 0) into.Add(SlotLineOf(words, previous.Begin - 1));
			into.Add(previous);
		}
		into.Add((begin, finish));
		if (finish < words.Count) into.Add(SlotLineOf(words, finish));
	}
	/// <summary>
	/// One line of reels: each word's window on its drum, then the cells of its strip the window
	/// shows, turned by SlotTurn; a cell is drawn while it is in front of the rim.
	/// </summary>
	private void SlotRow(LyricsScene scene, WordClock clock, int begin, int finish, float w, float h, List<Draw> output)
	{
		var words = scene.Words;
		var set = SlotSetOf(scene, begin, finish, w, h);
		if (set.Size <= 0) return;
		var t = scene.Position;
		var onWhite = scene.Backdrop == LyricsBackdrop.White;
		var shadow = WordShadow(scene.Backdrop);
		Vector3 now = Rgb(scene.Inks.Now), past = Rgb(scene.Inks.Past), next = Rgb(scene.Inks.Next);
		var middle = new Vector2(w / 2f, h * (float)scene.Centre);
		var radius = SlotRadius * set.Size;
		var halfHigh = SlotRimY * SlotWindow * radius;
		var setAt = SlotIn(words, begin); var outAt = SlotOutAt(words, finish);
		var pace = SlotPace(words, begin);
		var count = finish - begin;
		for (var i = 0; i < count; i++)
		{
			var index = begin + i;
			// The reels set and leave one after another, across SlotSweep.
			var by = count > 1 ? SlotSweep * pace * i / (count - 1) : 0;
			var offset = SlotTurn(words, index, setAt, by, outAt, by, SlotOut * pace, t, out var light);
			// The same reel one SlotShutter earlier; the difference goes into Fx as the reel's
			// recent motion.
			var before = SlotTurn(words, index, setAt, by, outAt, by, SlotOut * pace, t - SlotShutter, out _);
			if (offset > 40) continue;
			var (_, turns) = SlotSpin(words, index, setAt, by);
			var centre = middle + set.At[i];
			var halfWide = set.HalfWidth[i];
			// Words before the current one use past ink and later words use next ink; the live
			// word blends from next to now as its reel lights up.
			var ink = index < clock.Index ? past : index == clock.Index ? Mix(next, now, light) : next;
			// The reel frame is drawn first, so the strip cells go over it.
			output.Add(new Draw
			{
				Glyph = lineGlyph, Center = centre, Size = 1f,
				Stretch = new Vector2(halfWide + 1f, halfHigh + 1f),
				Ink = onWhite ? new Vector3(0.94f) : new Vector3(0.1f, 0.1f, 0.12f),
				BarInk = new Vector3(centre, 0.08f), BarText = new Vector3(SlotCorner * set.Size, halfHigh, halfWide),
				Alpha = 1f, Stroke = 1f, Effect = 14f,
				Fx = new Vector4(onWhite ? 1f : 0.9f, 0.6f, radius, SlotEye),
			});
			for (var turn = -2; turn <= turns; turn++)
			{
				var strip = SlotStrip(words, begin, finish, index, turn, turns);
				if (strip < 0) continue;
				// Glyphs are cached by word index, since the strip cells of one line repeat the
				// same few words.
				if (!slotGlyphs.TryGetValue(strip, out var glyph))
				{
					glyph = TextGlyph(words[strip].Text, SlotFace, set.Size);
					if (glyph == null) continue;
					slotGlyphs[strip] = glyph;
				}
				var hy = glyph.Half.Y * set.Size;
				// Cells stand one line height times SlotPitch apart along the drum.
				var step = 2f * hy * SlotPitch / radius;
				var phi = (float)(turn + offset) * step;
				if (MathF.Abs(phi) >= SlotRim) continue;
				output.Add(new Draw
				{
					Glyph = glyph, Center = centre, Size = set.Size,
					Stretch = new Vector2(halfWide, halfHigh),
					Ink = turn == 0 ? ink : Mix(ink, past, 0.5f),
					BarInk = new Vector3(centre, halfHigh), BarText = new Vector3(glyph.Half.X * set.Size, hy, halfWide),
					Shadow = shadow, Alpha = 1f, Glow = onWhite ? 0f : 0.2f * light,
					Effect = 14f,
					Fx = new Vector4(phi, (float)(offset - before) * step, radius, SlotEye),
				});
			}
		}
	}
	private List<Draw> LayoutSlot(LyricsScene scene, float w, float h, int samples)
	{
		var output = new List<Draw>();
		var words = scene.Words;
		if (words.Count == 0) return output;
		var clock = new WordClock(words, scene.Position);
		// slotLines is shared, so it is cleared before use; slotGlyphs is cleared after each
		// frame, because the set size of a line can change.
		slotLines.Clear();
		SlotLines(words, clock.Index, slotLines);
		foreach (var (begin, finish) in slotLines) SlotRow(scene, clock, begin, finish, w, h, output);
		slotLines.Clear(); slotGlyphs.Clear();
		return output;
	}
}
