using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

using SharpGen.Runtime;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

using AlphaMode = Vortice.DXGI.AlphaMode;
using D2dBitmap = Vortice.Direct2D1.ID2D1Bitmap1;
using D2dDevice = Vortice.Direct2D1.ID2D1Device5;
using D2dFactory = Vortice.Direct2D1.ID2D1Factory5;

namespace Needle.Rendering.Lyrics;

using Needle.Lyrics;
using Needle.Platform;

/// <summary>Draws the timed words of a sung line centred on a surface.</summary>
public sealed unsafe partial class LyricsEngine : IDisposable
{
	/// <summary>Unit width and symbol of word <paramref name="j"/>, measured once and
	/// kept for the life of <paramref name="scene"/>'s words.</summary>
	private (float Unit, string? Symbol) TunnelWordOf(LyricsScene scene, int j)
	{
		IReadOnlyList<LyricWord> words=scene.Words;
		float[] unit;
		string?[] symbol;
		// The cache is reused only while the same word list instance, the same picture setting and
		// the same count hold; any change rebuilds both arrays from scratch.
		if(this.tunnelWords is (object owner, bool pictures, float[] known, string[] names)
			&&ReferenceEquals(owner, words)&&pictures==scene.Pictures&&known.Length==words.Count)
		{
			unit=known;
			symbol=names;
		}
		else
		{
			unit=new float[words.Count];
			// NaN marks a word as not yet measured, so a measured width of zero is still kept and
			// not measured again.
			Array.Fill(unit, float.NaN);
			symbol=new string?[words.Count];
			this.tunnelWords=(words, scene.Pictures, unit, symbol);
		}

		if(float.IsNaN(unit[j]))
		{
			string? n=scene.Pictures ? WordPictures.Symbol(words[j].Text) : null;
			// A symbol without a picture to draw is dropped, so the word is laid out as text
			// alone.
			if(n is not null&&!HasPicture(n))
				n=null;
			symbol[j]=n;
			unit[j]=UnitWidth(words[j].Text, Face.Word);
		}

		return (unit[j], symbol[j]);
	}

	/// <summary>Slow roll and sideways bend of the tunnel camera at time <paramref name="t"/>,
	/// made of a few sine phases of unrelated periods.</summary>
	private static (float Spin, Vector2 Bend) TunnelDrift(double t)
	{
		// The periods of 47, 29.3, 61, 37.7 and 43.1 share no simple ratio, so the combined motion
		// takes a long time to repeat visibly.
		float spin=0.36f*MathF.Sin(TunnelPhase(t, 47d))+0.17f*MathF.Sin(TunnelPhase(t, 29.3d)+2.1f);
		float bear=TunnelPhase(t, 61d)+0.7f*MathF.Sin(TunnelPhase(t, 37.7d)+0.4f);
		// The bend's amplitude stays between 0.075*0.24 and 0.075*1.0, so the tunnel never sits
		// quite straight.
		float amp=0.075f*(0.62f+0.38f*MathF.Sin(TunnelPhase(t, 43.1d)+1f));
		return (spin, new Vector2(MathF.Cos(bear), MathF.Sin(bear)*0.7f)*amp);
	}

	/// <summary>Depth of word <paramref name="j"/> with the camera at <paramref name="z"/>, and
	/// the angle at which it sits round the tunnel's middle.</summary>
	private (float Distance, float Angle) TunnelPlace(LyricsScene scene, int j, double z, float sway)
	{
		IReadOnlyList<LyricWord> words=scene.Words;
		LyricWord word=words[j];
		float depth=TunnelDistance(words, j, z);
		// Nearness is 0 at depth 1, 1 at depth 1.7 and negative for words closer than depth 1.
		float nearness=(depth-1f)/0.7f;

		// words of a line alternate sides, starting on a side picked by the line
		int first=j;
		// The walk back to the line's first word stops after 64 steps, so words past the 64th in
		// one line may take the wrong side.
		while(first>0&&first>j-64&&words[first-1].Line==word.Line)
			first--;
		// The seeded pick adds one to the count, so for example with a pick above 0.5 the line's
		// first word goes to side -1 and the second to +1.
		float side=((j-first+(Seeded(word.Line, 8)>0.5f ? 1 : 0))&1)==0 ? 1f : -1f;

		// the farther the word, the wider it swings away from straight up
		float near=(0.38f+0.9f*scene.Scatter)*nearness*(0.65f+0.35f*MathF.Tanh(2.5f*nearness))
			/(1f+0.06f*MathF.Abs(nearness));
		float tilt=(Seeded(word.Id, 1)-0.5f)*2f*scene.Tilt*0.2f;

		// the camera's sway only reaches words once they are some way off
		float settle=TunnelSmooth(0.8f, 3.6f, nearness);

		return (depth, MathF.PI/2f+tilt+side*near+sway*settle);
	}

	/// <summary>
	/// Lays out <paramref name="scene"/> as words flying down a tunnel towards the camera on a
	/// <paramref name="w"/> by <paramref name="h"/> surface.
	/// </summary>
	/// <param name="scene">The line to lay out.</param>
	/// <param name="w">Surface width in canvas units.</param>
	/// <param name="h">Surface height in canvas units.</param>
	/// <param name="samples">Not used here.</param>
	/// <returns>The placed draws, nearest last.</returns>
	private List<LyricsEngine.Draw> LayoutTunnel(LyricsScene scene, float w, float h, int samples)
	{
		List<LyricsEngine.Draw> list=new List<LyricsEngine.Draw>();
		IReadOnlyList<LyricWord> words=scene.Words;
		if(words.Count==0)
			return list;
		double t=scene.Position;
		// WordClock gives the index of the word being sung at t, which is negative before the
		// first word, so later steps clamp it with Math.Max(now, 0).
		WordClock readings=new WordClock(words, t);
		int now=readings.Index;
		float scale=MathF.Min(w, h);
		float wall=scale*0.46f;
		float letter=scale*0.14f;
		float middle=MathF.Min(h*(float)scene.Centre+scale*0.18f, h-scale*0.1f);

		// the tunnel's middle does not depend on the word, so it is worked out once
		Vector2 centre=new Vector2(w/2f, middle-(wall-0.66f*letter));
		float pixel=MathF.Max(h/1000f, 0.6f);
		float shadow=WordShadow(scene.Backdrop);
		bool cutout=scene.Backdrop==LyricsBackdrop.White;

		Vector3 now_=Rgb(scene.Inks.Now), past=Rgb(scene.Inks.Past), next=Rgb(scene.Inks.Next);
		// Positions are read at t and at t minus the shutter, and the difference between the two
		// drives the motion stretch of rings and words.
		double current=TunnelCamera(words, t), previous=TunnelCamera(words, t-TunnelShutter);
		(float spin, Vector2 bend)=TunnelDrift(t);
		Vector2 NearMiddle(float sf)=>centre+bend*wall*(sf-1f);
		float spinBack=TunnelDrift(t-TunnelShutter).Spin;

		// The list is reused between calls to save allocations; it is cleared before use and
		// cleared again after, so it never carries entries from one call to the next.
		List<(float D, int Seq, LyricsEngine.Draw Item)> placed=tunnelPlaced;
		placed.Clear();
		int seq=0;
		// Up to four words before the current one stay in play so they can fade out behind the
		// camera.
		int visible=Math.Max(now-4, 0);
		int target=TunnelTarget(words, t);
		int group=now>=0 ? words[now].Line : int.MinValue;
		float kept=0f;

		// Words are assumed to come in order of depth, so the loop stops at the first word beyond
		// the far plane.
		for(int j=visible; j<words.Count&&j<=Math.Max(now, 0)+24; j++)
		{
			LyricWord word=words[j];
			(float depth, float angle)=TunnelPlace(scene, j, current, spin);
			if(depth>TunnelFar)
				break;

			// Words closer than depth 0.26 have passed the camera and are skipped, though later
			// words may still show.
			if(depth<0.26f)
				continue;
			float position=(float)readings.Shown(j);

			// a line's first word fades as it passes; the rest of the line comes in with it,
			// and only the current line shows words ahead of the one being sung
			int lineStart=j;
			while(lineStart>0&&lineStart>j-64&&words[lineStart-1].Line==word.Line)
				lineStart--;

			if(lineStart==j)
				position*=1f-0.3f*Math.Clamp((float)(j-readings.Scroll), 0f, 1f);
			else
			{
				// Once a later line's words are reached beyond the sung word, nothing further is
				// shown, since only the current line shows words ahead.
				if(word.Line!=group&&j>now)
					break;
				position*=TunnelSmooth(0f, 0.3f, (float)(t-words[lineStart].Start));
			}

			// Shade falls off with depth past 1, for example to about 0.54 at depth 2, and fades
			// to zero towards the far plane.
			float shade=MathF.Exp(-MathF.Max(depth-1f, 0f)*0.62f)*TunnelSmooth(TunnelFar, 4.7f, depth);
			float size=TunnelSmooth(0.36f, 0.62f, depth);
			float offset=(float)(j-readings.Scroll);
			float side=MathF.Min(MathF.Abs(offset), 1f);
			Vector3 ink=offset<0f ? Mix(now_, past, side) : Mix(now_, next, side);
			float squash=offset<0f ? 1f-0.25f*side : 1f;
			float opacity=position*shade*size*squash;
			// Draws this faint are dropped before any glyph work is done for them.
			if(opacity<=0.003f)
				continue;
			// The strongest visible word sets how bright the glow at the far end of the tunnel is.
			kept=MathF.Max(kept, position*shade);

			(float line, float gap, string? symbol)=TunnelFit(scene, j, wall, letter, w);
			(float depthBack, float angleBack)=TunnelPlace(scene, j, previous, spinBack);
			float near=1f/depth;
			float radius=(wall-0.66f*line)*near;
			Vector2 nearest=NearMiddle(depth);
			LyricsEngine.Glyph? text=TextGlyph(word.Text, LyricsEngine.Face.Word, line);
			LyricsEngine.Glyph? icon=text!=null&&symbol!=null ? SymbolGlyph(symbol, line*TunnelIcon) : null;
			float ring=wall-0.66f*line;
			float textArc=gap*line;
			float iconArc=icon!=null ? 0.76f*line : 0f;
			float since=(float)(t-word.Start);
			// The sung word flares over 0.2 seconds and then decays with a 0.6 second time
			// constant; words not yet sung never flare.
			float it=j<=now ? TunnelSmooth(0f, 0.2f, since)*MathF.Exp(-MathF.Max(since-0.2f, 0f)/0.6f) : 0f;
			float rim=wall*near;
			// Depth is floored at 0.01 so a word at or behind the camera cannot divide by zero.
			float rimBack=wall/MathF.Max(depthBack, 0.01f);
			float bleed=Math.Clamp(0.7f*pixel*near, 0.45f*pixel, 2.6f*pixel);
			float growth=MathF.Max(rim-rimBack, 0f)*0.5f;

			// the ring is only drawn while some of it is still on the surface
			float reach=Vector2.Distance(nearest,
				new Vector2(nearest.X<w/2f ? w : 0f, nearest.Y<h/2f ? h : 0f));
			float away=TunnelSmooth(4.4f, 2.2f, (depth-1f)/0.7f);
			if(rim-growth-bleed<reach&&away>0f)
			{
				float carries=opacity*away
					*(cutout ? 0.4f : 0.34f+0.3f*it)*(bleed+0.8f)/(bleed+growth+0.8f);
				float spilt=2.2f*pixel*MathF.Min(near, 2.5f);
				Vector3 seam=Mix(ink, past, 0.3f);
				// The angle is brought into minus pi to pi for the effect's arc gap.
				float turn=MathF.IEEERemainder(angle, MathF.PI*2f);
				placed.Add((depth, seq++,
					new LyricsEngine.Draw
					{
						Glyph=lineGlyph, Center=nearest, Size=1f, Ink=seam, BarInk=seam, BarText=seam,
						Alpha=carries, Stretch=new Vector2(rim+bleed+spilt*PtReach+2f), Glow=spilt, Stroke=bleed+growth,
						Effect=11f,
						Fx=new Vector4(rim-growth, turn, (textArc+iconArc)/2f/ring, 2f)
					}
				));
			}

			if(text!=null)
			{
				// The word the camera is heading for barely smears, while words far from depth 1
				// smear most.
				float settle=j==target ? 0.2f : 0.25f+0.75f*Math.Clamp(MathF.Abs(MathF.Log(depth))*3f, 0f, 1f);
				float zoom=Math.Clamp(1f-depth/MathF.Max(depthBack, 0.01f), 0f, 0.3f)*settle;
				float swing=(angle-angleBack)*settle;
				float glow=j<=now&&!cutout ? 0.22f*it : 0f;
				float lead=iconArc/2f/ring;
				placed.Add((depth, seq++, TunnelWord(text, nearest, angle+lead, radius, line*near, ink, opacity, shadow, glow, zoom, swing)));

				// the symbol follows the word round the ring
				if(icon!=null)
				{
					// The step angle is the arc from the word's centre to the symbol's centre,
					// divided by the ring radius.
					float step=(textArc/2f+0.2f*line+TunnelIcon*line/2f-iconArc/2f)/ring;
					placed.Add((depth, seq++, TunnelWord(icon, nearest, angle-step, radius, line*TunnelIcon*near, ink, opacity, shadow, glow, zoom, swing)));
				}
			}
		}

		// a glow at the far end of the tunnel
		if(!cutout&&kept>0.003f)
		{
			float reveal=0.085f*MathF.Min(kept*1.6f, 1f);
			// float.MaxValue sorts the glow farthest, so it is drawn first, under every word.
			placed.Add((float.MaxValue, seq++,
				new LyricsEngine.Draw
				{
					Glyph=lineGlyph, Center=NearMiddle(TunnelFar), Size=1f, Ink=now_, BarInk=now_, BarText=now_,
					Alpha=reveal, Stretch=new Vector2(scale*0.6f),
					Effect=11f, Fx=new Vector4(0f, 0f, 0f, 1f)
				}
			));
		}

		// Draws are ordered far to near, and equal depths keep insertion order, so a word's ring,
		// text and symbol stack the same way every frame.
		placed.Sort((a, b)=>a.D!=b.D ? b.D.CompareTo(a.D) : a.Seq.CompareTo(b.Seq));
		list.EnsureCapacity(placed.Count);
		foreach(var (_, _, item) in placed)
			list.Add(item);
		placed.Clear();
		return list;
	}

	/// <summary>Bends a word round the tunnel's ring at radius <paramref name="line"/>, turned to
	/// <paramref name="angle"/>, and fits its quad to what the word sweeps while it zooms and
	/// turns over the shutter.</summary>
	/// <param name="zoom">How much the word shrinks over the shutter.</param>
	/// <param name="turn">How far the word turns over the shutter.</param>
	private static LyricsEngine.Draw TunnelWord(LyricsEngine.Glyph glyph, Vector2 centre, float angle,
		float line, float size, Vector3 ink, float alpha, float shadow, float glow, float zoom, float turn)
	{
		float hw=glyph.Half.X*2f*size;
		float hh=glyph.Half.Y*2f*size;
		// The radius is floored at 1 so a ring radius near zero cannot blow up the arc division.
		float rim=MathF.Max(line, 1f);
		float lean=angle-MathF.PI/2f;
		Vector2 anchor=centre+new Vector2(MathF.Cos(angle), MathF.Sin(angle))*line;

		float no=float.MaxValue, nl=float.MaxValue, mo=float.MinValue, ml=float.MinValue;
		for(int edge=0; edge<2; edge++)
		{
			float e=(edge==0 ? -0.5f : 0.5f)*hh;
			for(int i=0; i<=8; i++)
			{
				// Nine samples along each of the top and bottom edges give the word's bent
				// outline; the arc is capped at half a turn either side.
				float arc=Math.Clamp((i/8f-0.5f)*hw/rim, -MathF.PI, MathF.PI);
				float reach=MathF.Max(rim+e, 0f);
				Vector2 point=new Vector2(reach*MathF.Sin(arc), reach*MathF.Cos(arc));
				for(int step=0; step<3; step++)
				{
					// Without noticeable zoom or turn, only the starting pose is measured, since
					// the swept poses would add almost nothing.
					if(step>0&&zoom<0.002f&&MathF.Abs(turn)*rim<1f)
						break;

					float part=step/2f;
					float scale=1f-zoom*part;
					float spin=-turn*part;
					float cs=MathF.Cos(spin), sn=MathF.Sin(spin);
					Vector2 p=new Vector2(cs*point.X-sn*point.Y, sn*point.X+cs*point.Y)*scale;
					float x=p.X;
					float y=p.Y-rim;
					no=MathF.Min(no, x);
					mo=MathF.Max(mo, x);
					nl=MathF.Min(nl, y);
					ml=MathF.Max(ml, y);
				}
			}
		}

		Vector2 mid=new Vector2((no+mo)/2f, (nl+ml)/2f);
		float cl=MathF.Cos(lean), sl=MathF.Sin(lean);
		return new LyricsEngine.Draw
		{
			Glyph=glyph, Center=anchor+new Vector2(cl*mid.X-sl*mid.Y, sl*mid.X+cl*mid.Y), Size=size,
			Ink=ink, BarInk=ink, BarText=ink, Shadow=shadow, Alpha=alpha, Angle=lean, Glow=glow,
			Piece=new Vector4(0.5f+no/hw, 0.5f+nl/hh, 0.5f+mo/hw, 0.5f+ml/hh),
			Effect=11f, Fx=new Vector4(rim, zoom, turn, 0f)
		};
	}

	/// <summary>A word as the wall shows it: upper case.</summary>
	private static string WallText(string raw)
	{
		return raw.ToUpperInvariant();
	}

	/// <summary>Lays out <paramref name="text"/> in the wall's face on one tracked line.</summary>
	private IDWriteTextLayout WallTextLayout(string text, float size)
	{
		using IDWriteTextFormat format=fonts.Format(size, Weight.Semibold, FontDesign.Compressed, false);
		format.WordWrapping=WordWrapping.NoWrap;
		// The width of 100,000 stands in for no limit, so measurements see the whole word on one
		// line.
		IDWriteTextLayout layout=fonts.Layout(text, format, 100_000f, size*4f);
		using IDWriteTextLayout1 tracked=((ComObject)layout).QueryInterface<IDWriteTextLayout1>();
		tracked.SetCharacterSpacing(0f, size*WallTracking, 0f, new((uint)0u, (uint)text.Length));
		return layout;
	}

	private float WallUnit(string text)
	{
		if(wallUnits.TryGetValue(text, out float known))
			return known;
		// Past 4000 entries the whole width cache is cleared rather than trimmed, which keeps its
		// size bounded.
		if(wallUnits.Count>4000)
			wallUnits.Clear();
		using IDWriteTextLayout layout=WallTextLayout(text, 100f);
		// Widths are measured at size 100 and stored per unit of size, so they scale to any font.
		float unit=Measure(layout).X/100f;
		wallUnits[text]=unit;
		return unit;
	}

	/// <summary>Height of a line of the wall's capitals per unit of font size, measured once.</summary>
	private float WallBox()
	{
		if(wallBox>0f)
			return wallBox;
		using IDWriteTextLayout layout=WallTextLayout("H", 100f);
		// The clamp keeps line height between 1 and 1.6 times the font size, whatever the font
		// reports.
		wallBox=Math.Clamp(Measure(layout).Y/100f, 1f, 1.6f);
		return wallBox;
	}

	/// <summary>Whether every character of <paramref name="text"/> is East Asian.</summary>
	/// <remarks>
	/// The span covers the CJK punctuation, the kana, the han and their compatibility forms,
	/// and the half- and full-width forms.
	/// </remarks>
	private static bool WallUnspaced(string text)
	{
		// An empty string counts as not unspaced.
		return text.Length>0&&text.All((c)=>c is >='\u3000'and<='\u30FF'or>='\u3400'and<='\u9FFF'
			or>='\uF900'and<='\uFAFF'or>='\uFF00'and<='\uFFEF');
	}

	/// <summary>Whether <paramref name="text"/> holds any right-to-left character.</summary>
	private static bool WallRightToLeft(string text)
	{
		return text.Any((c)=>c is >='\u0590'and<='\u08FF'or>='\uFB1D'and<='\uFDFF'or>='\uFE70'and<='\uFEFF');
	}

	/// <summary>The wall plan for <paramref name="words"/> on a <paramref name="w"/> by
	/// <paramref name="h"/> surface; the last two plans are kept.</summary>
	private LyricsEngine.WallPlan WallPlanFor(IReadOnlyList<LyricWord> words, float w, float h)
	{
		foreach(LyricsEngine.WallPlan known in wallPlans)
		{
			// Plans are matched on the same word list instance and exact size, so any resize
			// builds a new plan.
			if(ReferenceEquals(known.Words, words)&&known.W==w&&known.H==h)
				return known;
		}

		LyricsEngine.WallPlan plan=MakeWallPlan(words, w, h);
		wallPlans.Add(plan);
		if(wallPlans.Count>2)
			wallPlans.RemoveAt(0);
		return plan;
	}

	/// <summary>Fits the song's words into wall rows at one font size. The song repeats down
	/// the wall enough times to cover the surface; the middle copy is the one words are
	/// placed from.</summary>
	private LyricsEngine.WallPlan MakeWallPlan(IReadOnlyList<LyricWord> words, float w, float h)
	{
		int n=words.Count;
		bool portrait=h>w;
		float left=MathF.Round(w*(portrait ? 0.07f : 0.06f));
		float column=MathF.Max(MathF.Floor(w-2f*left), 16f);

		// first word, next line's first word and previous line's first word, per word
		int[] lineFirst=new int[n];
		int[] lineNext=new int[n];
		int[] linePrev=new int[n];
		int previousLine=-1;
		int start=0;
		while(start<n)
		{
			int end=start+1;
			while(end<n&&words[end].Line==words[start].Line)
				end++;
			for(int k=start; k<end; k++)
			{
				lineFirst[k]=start;
				lineNext[k]=end;
				linePrev[k]=previousLine;
			}
			previousLine=start;
			start=end;
		}

		string[] text=new string[n];
		float[] unit=new float[n];
		bool[] unspaced=new bool[n];
		int rightToLeft=0;
		for(int k=0; k<n; k++)
		{
			text[k]=WallText(words[k].Text);
			unit[k]=WallUnit(text[k]);
			unspaced[k]=WallUnspaced(text[k]);
			if(WallRightToLeft(text[k]))
				rightToLeft++;
		}
		// The whole wall runs right to left only when more than half the words hold a
		// right-to-left character.
		bool rtl=rightToLeft*2>n;
		// What the line breaking reads; the sizes are set once the font is chosen.
		ColumnArgs breaking=new ColumnArgs { words=words, n=n, unit=unit, unspaced=unspaced, column=column };

		float space=WallUnit(" ");
		float slash=WallUnit("/");
		float box=WallBox();
		float total=0f;
		for(int k=0; k<n; k++)
			total+=unit[k]+(WallSlashAfter(k) ? 2f*space+slash : WallJoined(k) ? 0f : space);

		// a font that fills the surface with the song once, within bounds
		float area=MathF.Sqrt(w*h);
		float least=MathF.Max(area*0.021f, h/50.4f);
		float most=MathF.Max(area*0.027f, least);
		// The font size is chosen so that the song fills the column's area about once with 20%
		// spare, with the size clamped between the given bounds.
		float font=Math.Clamp(MathF.Sqrt(h*column/MathF.Max(total*1.2f, 1f)), least, most);
		// Rounding to half units and pitch to whole pixels keeps the rows on pixel boundaries.
		font=MathF.Max(MathF.Round(font*2f)/2f, 6f);
		float pitch=MathF.Max(MathF.Round(font*1.2f), 1f);
		float spacePx=space*font;
		float slashPx=slash*font;
		breaking.font=font;
		breaking.spacePx=spacePx;
		breaking.slashPx=slashPx;

		int visibleRows=(int)MathF.Ceiling(h/pitch);
		List<(int From, int To, int End)> once=WallRows(0, 1);
		// Six spare rows cover scrolling; for example, 30 visible rows and a 12-row song give
		// ceil(36/12)=3 copies, with copy 1 as the placed one.
		int copies=Math.Clamp((int)MathF.Ceiling((visibleRows+6f)/MathF.Max(once.Count, 1f)), 1, 64);
		int real=copies/2;
		List<(int From, int To, int End)> rows=new List<(int From, int To, int End)>();
		if(real>0)
		{
			rows.AddRange(WallRows(0, real));
			// A row of -1s marks the end of a copy; it holds no words and stops the row before it
			// from being justified.
			rows.Add((-1, -1, -1));
		}
		rows.AddRange(real==0 ? once : WallRows(real, 1));
		rows.Add((-1, -1, -1));
		if(real+1<copies)
		{
			rows.AddRange(WallRows(real+1, copies-real-1));
			rows.Add((-1, -1, -1));
		}

		LyricsEngine.WallRow[] built=new LyricsEngine.WallRow[rows.Count];
		int[] rowOf=new int[n];
		int[] itemOf=new int[n];
		float[] across=new float[n];
		for(int r=0; r<rows.Count; r++)
		{
			(int from, int to, int end)=rows[r];
			int count=Math.Max(to-from, 0);
			// A row just before a copy's end is left unjustified.
			bool last=r+1<rows.Count&&rows[r+1].From<0;

			float span=0f;
			for(int k=from; k<to; k++)
			{
				int at=k%n;
				bool slashed=WallSlashAfter(at)&&k+1<end;
				span+=unit[at]*font+(slashed ? spacePx+slashPx : 0f)+(k<to-1 ? WallJoined(at) ? 0f : spacePx : 0f);
			}

			// rows are justified to the column unless they end a copy or would open too wide
			float gape=last||count<2 ? 0f : (column-span)/(count-1);
			// A row is left ragged when justifying would squeeze it or open its gaps wider than
			// WallGape spaces.
			if(gape<0f||gape>WallGape*spacePx)
				gape=0f;

			float[] x0=new float[count];
			float[] x1=new float[count];
			float[] sep=new float[count];
			int[] word=new int[count];
			int[] copy=new int[count];
			string[] shown=new string[count];
			StringBuilder key=new StringBuilder();
			float pen=0f;
			for(int m=0; m<count; m++)
			{
				int k=from+m;
				int at=k%n;
				word[m]=at;
				copy[m]=k/n;
				shown[m]=text[at];
				x0[m]=pen;
				x1[m]=pen+unit[at]*font;
				pen=x1[m];
				bool slashed=WallSlashAfter(at)&&k+1<end;
				if(slashed)
				{
					sep[m]=pen+spacePx;
					pen=sep[m]+slashPx;
				}
				else
					sep[m]=float.NaN;
				key.Append(shown[m]).Append(slashed ? " /" : "");
				if(m<count-1)
				{
					bool joined=WallJoined(at);
					pen+=(joined ? 0f : spacePx)+gape;
					key.Append(joined ? "+" : " ");
				}
			}

			float rowWidth=MathF.Max(column, MathF.Ceiling(pen));
			for(int m=0; m<count; m++)
			{
				int item=word[m];
				// Only the middle copy records where each word sits, so targets and lifts refer to
				// that copy.
				if(copy[m]==real)
				{
					rowOf[item]=r;
					itemOf[item]=m;
					across[item]=(x0[m]+x1[m])/2f/column;
				}
			}

			if(rtl)
			{
				for(int m=0; m<count; m++)
				{
					float a=x0[m];
					float b=x1[m];
					x0[m]=rowWidth-b;
					x1[m]=rowWidth-a;
					if(!float.IsNaN(sep[m]))
						sep[m]=rowWidth-sep[m]-slashPx;
				}
			}

			// words and slashes in the order they sit along the row
			List<(float X0, float X1, int Item, bool Slash)> parts=new List<(float X0, float X1, int Item, bool Slash)>(count*2);
			for(int m=0; m<count; m++)
			{
				parts.Add((x0[m], x1[m], m, false));
				if(!float.IsNaN(sep[m]))
					parts.Add((sep[m], sep[m]+slashPx, m, true));
			}
			// After mirroring, the parts are sorted again so they run from left to right along the
			// row.
			parts.Sort((a, b)=>a.X0.CompareTo(b.X0));
			int[] itemPart=new int[count];
			for(int p=0; p<parts.Count; p++)
			{
				if(!parts[p].Slash)
					itemPart[parts[p].Item]=p;
			}

			built[r]=new LyricsEngine.WallRow
			{
				Key=$"wallr{font}|{rowWidth}|{(rtl ? 1 : 0)}|{key}", Width=rowWidth, Word=word, Copy=copy, Text=shown,
				X0=x0, X1=x1, Sep=sep, Free=gape>0f||count==0 ? 0f : MathF.Max(column-pen, 0f),
				PartX0=parts.Select((q)=>q.X0).ToArray(),
				PartX1=parts.Select((q)=>q.X1).ToArray(),
				PartItem=parts.Select((q)=>q.Item).ToArray(),
				PartSlash=parts.Select((q)=>q.Slash).ToArray(),
				ItemPart=itemPart
			};
		}

		float[] target=new float[n];
		float[] lift=new float[n];
		float[] open=new float[n];
		for(int k=0; k<n; k++)
		{
			// The target moves down one pitch per row and across within it, so scrolling goes
			// smoothly along the song.
			target[k]=MathF.Round((rowOf[k]+Math.Clamp(across[k], 0f, 1f)-0.5f)*pitch);
			float wide=MathF.Max(unit[k]*font, 1f);
			LyricsEngine.WallRow row=built[rowOf[k]];
			float gaps=0f;
			for(int p=0; p+1<row.PartX0.Length; p++)
				gaps+=row.PartX0[p+1]-row.PartX1[p];
			float room=WallGive*gaps+row.Free;
			// Lift is how far a word may enlarge, limited by the spare room in its row and always
			// between 1.2 and 2 times.
			lift[k]=Math.Clamp(MathF.Min(1f+2.4f*font/wide, 1f+room/(wide+0.6f*font)), 1.2f, 2f);
			open[k]=MathF.Round(0.73f*font*(lift[k]-1f)/2f);
		}

		// rows are drawn in slabs of a few rows, keyed by the rows they hold
		int slabs=(built.Length+Rows-1)/Rows;
		string[] slabKeys=new string[slabs];
		string[] haloKeys=new string[slabs];
		StringBuilder joinedKeys=new StringBuilder();
		for(int s=0; s<slabs; s++)
		{
			joinedKeys.Clear();
			for(int r=s*Rows; r<Math.Min((s+1)*Rows, built.Length); r++)
				joinedKeys.Append('\n').Append(built[r].Key);
			string keys=joinedKeys.ToString();
			slabKeys[s]="walls"+keys;
			haloKeys[s]="wallh"+keys;
		}

		return new LyricsEngine.WallPlan
		{
			Words=words, W=w, H=h, Font=font, Pitch=pitch, Box=box, Left=left, Column=column, Slash=slashPx,
			Rows=built, Real=real, Rtl=rtl, RowOf=rowOf, ItemOf=itemOf, Target=target, Lift=lift, Open=open,
			LineFirst=lineFirst, LineNext=lineNext, LinePrev=linePrev, SlabKeys=slabKeys, SlabHaloKeys=haloKeys
		};

		// A line's last word is followed by a slash; neighbours without spaces are drawn joined; the
		// rows break the song's copies where the column fills most evenly.
		bool WallSlashAfter(int k)=>LineEnds(k, ref breaking);
		bool WallJoined(int k)=>Joined(k, ref breaking);
		List<(int From, int To, int End)> WallRows(int first, int count)=>BreakColumn(first, count, ref breaking);
	}

	/// <summary>The glyph of slab <paramref name="slab"/> of <paramref name="plan"/>, or of its
	/// halo, made when it is not cached yet.</summary>
	private LyricsEngine.Glyph? WallSlabGlyph(LyricsEngine.WallPlan plan, int slab, bool halo)
	{
		if(slab<0||slab>=plan.SlabKeys.Length)
			return null;
		string key=(halo ? plan.SlabHaloKeys : plan.SlabKeys)[slab];
		// If the slab is not cached, it is made; otherwise Cached is given a factory that returns
		// null, since the key is already known to be present.
		if(!glyphs.ContainsKey(key))
			return WallSlabMake(plan, slab, halo, key);
		return Cached(key, ()=>null);
	}
}
