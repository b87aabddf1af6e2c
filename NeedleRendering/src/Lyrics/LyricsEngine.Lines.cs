using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Needle.Lyrics;

namespace Needle.Rendering.Lyrics;

/// <summary>
/// Lines view: every line is laid out once and scrolled past the middle,
/// the sung verses lifting and filling. Wrapping, the arrival lead and the
/// pop are LinesKaraoke's own functions. The backdrop's Past ink colours a
/// line once the scroll has moved off it; the Now and Next inks colour the
/// fill.
/// </summary>
public sealed partial class LyricsEngine
{
	// Lines view: every line one textbook line, moving in one direction.
	List<Draw> Lines( LyricsScene scene, float width, float height )
	{
		var draws = new List<Draw>();
		var words = scene.Words;
		if ( words.Count == 0 || width <= 1 || height <= 1 ) return draws;
		if ( !ReferenceEquals( words, linesWords ) )
		{
			// A new song: the cache's word ids are per-song, so a kept
			// glyph under a reused id would draw the wrong verse.
			linesWords = words;
			linesSet.Clear();
		}

		var song = Needle.Lyrics.LinesKaraoke.Of( words );
		bool column = scene.LinesColumn;
		var time = scene.Position;
		float font = column
			? width * 0.0671875f
			: MathF.Min( height * 0.084f, width * 0.066f );
		float lead = column ? font * 0.05f : 0f;

		// The width a line wraps in.
		var wrap = column ? width - 2 * lead : MathF.Min( width * 0.84f, font * 22f );
		float gap = column ? LinesColumnGap : 0.5f;
		float lift = column ? height / 2f : height * ( (float)scene.Centre - 0.08f );
		var sizePx = font * 1.09f;

		// Rows kept past each side of the live line.
		var reach = column ? 6.0 : 4.0;
		var behind = column ? -5.0 : -3.0;

		// Column: inks are palette-free.
		Vector3 Now = column ? Vector3.One : Rgb( scene.Inks.Now );
		Vector3 Past = column ? Vector3.One : Rgb( scene.Inks.Past );
		Vector3 Next = column ? Vector3.One : Rgb( scene.Inks.Next );
		bool dark = scene.Backdrop == LyricsBackdrop.Black;
		float shadow = column ? 0f : WordShadow( scene.Backdrop ) * 0.8f;
		float glow = dark ? 0f : LinesGlow;
		float bucket = Bucket( LinesBuckets, sizePx );
		var Look = column ? new Func<double, Needle.Lyrics.LinesKaraoke.Look>( Needle.Lyrics.LinesKaraoke.Column ) : Needle.Lyrics.LinesKaraoke.Stage;

		int count = song.Lines.Count;
		LinesSet Set( int line ) => LinesLaidOut( song, line, wrap / font, column, bucket );
		float Block( int line ) => Set( line ).Height * Set( line ).Fit;

		// Distance between two lines' centres: half of each end line,
		// every line between and a gap per step, each scaled by its look.
		float Offset( int hr, int a )
		{
			if ( hr == a ) return 0f;
			var step = hr > a ? 1 : -1;
			var s = Look( 0 ).Scale;
			var z = Block( a ) * s / 2 * font;
			for ( int i = a + step; ; i += step )
			{
				var t = Look( i - a ).Scale;
				z += gap * font * t;
				// Every step adds a gap and the whole of the lines passed through, but only half
				// of the end line, each scaled by its look offset from a.
				if ( i == hr ) return step * ( z + Block( i ) * t / 2 * font );
				z += Block( i ) * t * font;
			}
		}

		// Between two neighbour offsets by the scroll's fraction.
		float Place( int kv, double scroll )
		{
			if ( count < 2 ) return 0;
			// The base index is clamped to count - 2 so lk + 1 stays valid; a scroll past the last
			// line extrapolates instead of stopping.
			var lk = Math.Clamp( (int)Math.Floor( scroll ), 0, count - 2 );
			var lo = (float)( scroll - lk );
			var lp = Offset( kv, lk );
			var lq = Offset( kv, lk + 1 );
			return lp + ( lq - lp ) * lo;
		}

		static float Smooth( float x ) => x <= 0f ? 0f : x >= 1f ? 1f : x * x * ( 3f - 2f * x );

		int line = Math.Clamp( (int)Math.Round( song.Scroll( time ) ), 0, count - 1 );

		// Drawn nearest the middle line first.
		StyleBudgetStart();
		int current = new WordClock( words, time ).Index;

		// Even steps go forward and odd steps back from the middle line, so i = 0, 1, 2 visit
		// line, line - 1, line + 1.
		for ( int i = 0; i < 2 * (int)( reach - behind ) + 2; i++ )
		{
			var kv = line + ( i % 2 == 0 ? i / 2 : -( i + 1 ) / 2 );
			if ( kv < 0 || kv >= count ) continue;
			var scroll = song.ScrollFor( kv, time );
			var know = kv - scroll;
			if ( know <= behind || know >= reach ) continue;
			var look = Look( know );
			if ( MathF.Max( look.Lit, look.Dim ) <= 0.002f ) continue;

			var set = Set( kv );
			var sizey = font * look.Scale * set.Fit;
			var pos = lift + Place( kv, scroll );
			float vis = 1f;
			if ( !column )
			{
				var fadeh = height * 0.17f;
				vis = Smooth( ( pos - height * 0.02f ) / fadeh )
					* Smooth( ( height * 0.98f - pos ) / fadeh );
				if ( vis <= 0.002f ) continue;
			}

			var cool = Vector3.Lerp( Now, Past, look.Past );
			var (first, limit) = song.Lines[ kv ];
			var verses = limit - first;
			// The scratch buffers are doubled in size past the largest line yet and then reused
			// across lines and frames.
			if ( linesGrow.Length < verses )
			{
				var grown = verses * 2;
				linesGrow = new float[ grown ];
				linesShift = new float[ grown ];
				linesLift = new (double, double)[ grown ];
			}
			for ( int n = 0; n < verses; n++ )
			{
				var (hit, scan) = Needle.Lyrics.LinesKaraoke.Lift( words[ first + n ], time );
				linesLift[ n ] = (hit, scan);
				linesGrow[ n ] = 0.055f * (float)hit + 0.035f * (float)scan;
			}
			Needle.Lyrics.LinesKaraoke.Part( set.Line, linesGrow.AsSpan( 0, verses ), column, column ? wrap / sizey : float.PositiveInfinity, linesShift.AsSpan( 0, verses ) );

			// Verses outward from the live one: the session budget is
			// per frame, so it lands on the live verse before the rest.
			int around = Math.Clamp( current, first, limit - 1 );
			// Stepping outward alternately reaches each verse of the line once; indexes outside it
			// are skipped.
			for ( int step = 0; step < 2 * verses; step++ )
			{
				var ci = around + ( step % 2 == 0 ? step / 2 : -( step + 1 ) / 2 );
				if ( ci < first || ci >= limit ) continue;
				var word = words[ ci ];
				var n = ci - first;
				StyleBudgetCount( word.Text, Face.Lines, sizePx );
				if ( !StyleBudgetTake( 64 ) ) continue;
				var glyph = LinesGlyph( set.Keys[ n ], set.Line.Text[ n ], bucket );
				if ( glyph == null ) continue;

				var (hit, scan) = linesLift[ n ];
				var size = sizey * ( 1f + linesGrow[ n ] );
				var fill = (float)Needle.Lyrics.LinesKaraoke.Fill( word, time );
				var extent = set.Width[ n ] * size;
				var mark = 0.2f * size;
				var x = ( column ? lead : width / 2 ) + ( set.At[ n ].X + linesShift[ n ] ) * sizey;

				// Everything between lit and unlit is a soft edge.
				var wash = 0.045f * font * (float)( hit + 0.5 * scan );
				// Outside the fill, the edge is pushed far off the glyph so the whole word reads
				// fully lit or fully unlit.
				var lit = fill <= 0 ? -100000f : fill >= 1 ? 100000f : -mark + fill * ( extent + 2 * mark );
				draws.Add( new Draw
				{
					Glyph = glyph,
					Center = new Vector2( x, pos + set.At[ n ].Y * sizey - wash ),
					Size = size,
					Ink = cool,
					BarInk = Next,
					BarText = cool,
					Shadow = shadow,
					Alpha = vis,
					Glow = glow * (float)Math.Min( hit + 0.6 * scan, 1.2 ),
					Effect = 21f,
					Fx = new Vector4( lit, set.Line.Backward[ n ] ? -mark : mark, look.Dim, look.Lit ),
				} );
			}
		}
		return draws;
	}

	LinesSet LinesLaidOut( Needle.Lyrics.LinesKaraoke song, int line, float room, bool column, float bucket )
	{
		// Room is rounded to two decimals so tiny changes in width still reuse the same layout.
		var key = (line, MathF.Round( room, 2 ), column, bucket);
		if ( linesSet.TryGetValue( key, out var kept ) ) return kept;
		// Past 400 entries the whole cache is dropped instead of evicting single layouts.
		if ( linesSet.Count > 400 ) linesSet.Clear();

		var (first, limit) = song.Lines[ line ];
		var verses = limit - first;
		var
			texts = new string[ verses ];
		var provisional = new float[ verses ];
		for ( int i = 0; i < verses; i++ )
		{
			texts[ i ] = song.Words[ first + i ].Text;
			provisional[ i ] = LinesWidth( LinesKey( texts[ i ], bucket ), texts[ i ], bucket );
		}

		// The measured space width is passed in so wrapping matches the rendered gaps.
		var place = Needle.Lyrics.LinesKaraoke.SetLine( texts, provisional, LinesWidth( LinesKey( " ", bucket ), " ", bucket ), room, column );
		var keys = new string[ verses ];
		for ( int i = 0; i < verses; i++ ) keys[ i ] = LinesKey( place.Text[ i ], bucket );

		// Centred around the line's TEXT height, not the nominal two-row
		// window, so a one-row line sits on the same centre a two-row one does.
		var at = new Vector2[ verses ];
		for ( int i = 0; i < verses; i++ )
			at[ i ] = new Vector2( place.X[ i ], ( place.Row[ i ] - ( place.Rows - 1 ) / 2f ) * LinesRowPitch );
		var set = new LinesSet { Line = place, At = at, Keys = keys, Height = place.Rows * LinesRowPitch };
		linesSet[ key ] = set;
		return set;
	}

	static string LinesKey( string text, float bucket ) => "lines" + bucket + "|" + text;

	float LinesWidth( string key, string text, float bucket )
	{
		if ( widths.TryGetValue( key, out var kept ) ) return kept;
		if ( widths.Count > 400 ) widths.Clear();
		using var layout = Layout( text, bucket, Face.Lines );
		// The width is stored per unit of bucket size so callers can scale it to any font size.
		var w = Measure( layout ).X / bucket;
		widths[ key ] = w;
		return w;
	}

	Glyph LinesGlyph( string key, string text, float bucket )
		=> !glyphs.ContainsKey( key ) ? LinesMake( key, text, bucket ) : Cached( key, LinesKept );

	Glyph LinesMake( string key, string text, float bucket )
		=> Cached( key, () =>
		{
			using var layout = Layout( text, bucket, Face.Lines );
			return MakeGlyph( Measure( layout ), bucket, ( ctx, at, brush ) => ctx.DrawTextLayout( at, layout, brush, Vortice.Direct2D1.DrawTextOptions.None ) );
		} );

	// Whether the scroll is mid-settle.
	static bool LinesMoving( LyricsScene scene ) => LinesKaraoke.Of( scene.Words ).Moving( scene.Position );

	static float MetroFont( float w, float h ) => MathF.Max( MathF.Min( h * 0.06f, w * 0.05f ), 6f );

	// Hebrew, Arabic and their presentation forms.
	static bool MetroRightToLeft( string text )
		=> text.Any( c => ( c >= 0x0590 && c <= 0x08FF ) || ( c >= 0xFB1D && c <= 0xFDFF ) || ( c >= 0xFE70 && c <= 0xFEFF ) );
}
