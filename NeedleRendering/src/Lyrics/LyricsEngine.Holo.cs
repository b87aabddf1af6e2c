using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Needle.Lyrics;

namespace Needle.Rendering.Lyrics;

public sealed partial class LyricsEngine
{
	List<Draw> LayoutHologram(LyricsScene scene, float w, float h, int samples)
	{
		var draws = new List<Draw>();
		var words = scene.Words;
		if (words.Count == 0) return draws;
		var pos = scene.Position;
		var t = scene.Time;
		var clock = new WordClock(words, pos);
		int cur = clock.Index;
		var dark = scene.Backdrop == LyricsBackdrop.Black;
		var Now = HoloInk(scene.Inks.Now, dark);
		float shadow = WordShadow(scene.Backdrop) * 0.8f;

		// Two overlapping blocks while one takes over from the other:
		// the next line joins once its lead-in has begun.
		(int Start, int End)? backLine = cur >= 0 ? HoloLine( words, cur ) : null;
		int next = backLine.HasValue ? backLine.Value.End : 0;
		var frontLine = backLine;
		// Without a current word the back line is null and next stays 0, so the first line can
		// still arrive during its lead-in.
		if ( next < words.Count && pos >= words[ next ].Start - HoloLead )
			frontLine = HoloLine( words, next );
		var scope = new WaveScope { words = words, pos = pos };
		double Start( int j ) => WaveStart( j, ref scope );
		float Space( int start ) => WaveRise( start, ref scope );
		float SpaceAfter( int end ) => WaveFall( end, ref scope );
		void AtNudged( ( int, int ) line, float slot, float presence ) => AddWaveLine( line, slot, presence, ref scope );
		Vector2 PlatesAt( float depth ) => WaveCamera( depth, ref scope );
		float blend = frontLine.HasValue
			? HoloSmooth( HoloClamp( (float)( ( pos - ( Start( frontLine.Value.Start ) - HoloLead ) ) / 0.62 ) ) ) : 0f;
		var lines = new List<(( int Start, int End ) Line, float Slot, float Vis, int Plan0, int Plan1)>();
		scope.lines = lines;
		if ( frontLine.HasValue )
		{
			var front = frontLine.Value;
			var slopeF = SpaceAfter( front.End );
			// Slots count from the front line: it eases from 1 to 0, the two earlier lines move on
			// to negative slots and the line after it waits at 2 minus blend.
			AtNudged( front, 1f - blend, Space( front.Start ) * slopeF );
			if ( front.Start > 0 )
			{
				var previous = HoloLine( words, front.Start - 1 );
				AtNudged( previous, -blend, Space( previous.Start ) * SpaceAfter( previous.End ) * slopeF );
				if ( previous.Start > 0 )
				{
					var auras = HoloLine( words, previous.Start - 1 );
					AtNudged( auras, -1f - blend, Space( auras.Start ) * SpaceAfter( auras.End ) * slopeF );
				}
			}
			if ( front.End < words.Count )
			{
				var below = HoloLine( words, front.End );
				AtNudged( below, 2f - blend, Space( below.Start ) );
			}
		}
		else
			AtNudged( HoloLine( words, 0 ), 1f, Space( 0 ) );
		// Blocks that have faded out, or sit two or more slots from the centre, are dropped before
		// ordering and planning, so they neither take draw budget nor get a set.
		lines.RemoveAll( l => l.Vis <= 0.003f || MathF.Abs( l.Slot ) >= 1.999f );

		// Draw order: the current line, then the arriving one, then the
		// rest by their distance from the centre slot.
		int oldIndex = backLine.HasValue ? backLine.Value.Start : -1;
		int newIndex = frontLine.HasValue ? frontLine.Value.Start : -1;
		// An insertion sort keeps equal-ranked blocks in their insertion order, which is what
		// HoloBefore relies on when rank and distance tie.
		for ( int i = 1; i < lines.Count; i++ )
			for ( int j = i; j > 0 &&
				HoloBefore( lines[j].Line.Start, lines[j].Slot, lines[j - 1].Line.Start, lines[j - 1].Slot,
					oldIndex, newIndex ); j-- )
				( lines[j], lines[j - 1] ) = (lines[j - 1], lines[j]);

		// One set per block in view; the frame's word budget decides
		// which of its verses are drawn this frame.
		var planned = new Dictionary<int, HoloSet>();
		StyleBudgetStart();

		// While two blocks overlap, the arriving one only counts the
		// verses its lead-in has reached so far.
		int before = lines.Count > 0 ? lines[ 0 ].Line.Start : -1;
		// Two blocks share the stage only when the first block in draw order is the current line
		// and a different line is arriving.
		bool twoBlocks = oldIndex >= 0 && before == oldIndex && newIndex >= 0 && newIndex != oldIndex;
		int span0 = -1, span1 = 0;
		for ( int k = 0; twoBlocks && k < lines.Count; k++ )
		{
			var take = lines[ k ];
			int a = take.Line.Start, b = take.Line.End;
			if ( a != newIndex ) continue;
			planned[ a ] = HoloSetOf( scene, a, b, w, h );
			var arrival = HoloClamp( (float)( ( pos - ( Start( a ) - HoloLead ) ) / HoloLead ) );
			// With arrival at 0.5 on a six-verse line starting at index 10, showTo is 10 plus 3,
			// so verses 10 to 12 are counted.
			var showTo = a + (int)MathF.Ceiling( arrival * ( b - a ) );
			for ( int j = a; j < showTo; j++ ) HoloCount( scene, planned[ a ], a, j );
			// If the budget still has room, every verse reached so far is drawn; otherwise only
			// the run that fits.
			int to = StyleBudgetTake( 64 ) ? showTo : HoloFit( scene, planned[ a ], a, a, showTo, false ).To;
			lines[ k ] = (take.Line, take.Slot, take.Vis, a, to);
			// A partly planned arriving block is remembered by its position and its end, so its
			// remaining verses are counted after the blocks drawn before it.
			if ( to >= b ) continue;
			span0 = k;
			span1 = to;
			break;
		}
		for ( int k = 0; k < lines.Count; k++ )
		{
			var take = lines[ k ];
			int a = take.Line.Start, b = take.Line.End;
			// The remainder of the arriving block is counted once the loop passes beyond it, so
			// blocks ahead of it keep priority in the budget.
			if ( span0 >= 0 && a > newIndex ) { HoloRest( scene, lines, planned, span0, span1 ); span0 = -1; }
			if ( twoBlocks && a == newIndex ) continue;
			planned[ a ] = HoloSetOf( scene, a, b, w, h );
			for ( int j = a; j < b; j++ ) HoloCount( scene, planned[ a ], a, j );
			if ( StyleBudgetTake( 64 ) ) continue;
			// The first block in draw order takes a window around the current word; the others fit
			// a run, counted from their end when they lie above it.
			var plan = k == 0 ? HoloWindow( scene, planned[ a ], a, b, cur ) : HoloFit( scene, planned[ a ], a, a, b, a < before );
			lines[ k ] = (take.Line, take.Slot, take.Vis, plan.From, plan.To);
		}
		if ( span0 >= 0 ) HoloRest( scene, lines, planned, span0, span1 );

		// Measure the stack as laid out, weighted by how near each block
		// is to the centre slot.
		float above = 0f, between = 0f;
		foreach ( var item in lines )
		{
			var near = 1f - MathF.Min( MathF.Abs( item.Slot ), 1f );
			above += planned[ item.Line.Start ].HalfHeight * near;
			between += planned[ item.Line.Start ].HalfWidth * near;
		}
		var target = h * (float)scene.Centre;
		var span = 0.6f + 0.8f * scene.Scatter;
		var camera = new Vector2( w * 0.008f * HoloWave( t, 27, 0f ), h * 0.006f * HoloWave( t, 35, 0.2f ) ) * span;
		scope.camera = camera;
		var flicker = HoloFlicker( t );
		var shimmer = HoloPhase( t, 2.6 );
		var impact = ( HoloPhase( t, 7.5 ) * 1.5f - 0.25f ) * h;
		var tear = HoloTear( t );

		// The split follows the blocks in view and dips mid-transition.
		float split = 0f;
		foreach ( var item in lines ) { var v = item.Vis; split += v * ( 1f - MathF.Min( MathF.Abs( item.Slot ), 1f ) ); }
		// The sine factor is 0 at both ends of a transition and peaks at blend 0.5, where the
		// hairline drops to 40% of its strength.
		split *= 1f - 0.6f * MathF.Sin( MathF.PI * blend );

		// The hairline under the stack.
		float midY = target + above + h * 0.05f;
		var fly = PlatesAt( 0f );
		if ( split > 0.01f && between > 1f )
		{
			var halfSpan = between * 1.12f + h * 0.03f;
			var stroke = MathF.Max( h * 0.0009f, 0.8f );
			var p0 = new Vector2( w / 2f - halfSpan, midY ) + fly;
			var p1 = new Vector2( w / 2f + halfSpan, midY ) + fly;
			const float tip = 2.4f;
			if ( !dark )
			{
				var start = above * 2f + h * 0.1f; // cut from above the top block into the one below
				draws.Add( new Draw
				{
					Glyph = lineGlyph,
					Center = new Vector2( w / 2f, midY - start / 2f ) + fly,
					Size = 1,
					Ink = Now,
					BarInk = new Vector3( 1, 0, 0 ),
					BarText = new Vector3( 0, 0, impact ),
					Alpha = split,
					Stretch = new Vector2( halfSpan * 1.05f, start / 2f ),
					Effect = 8f,
					Fx = new Vector4( shimmer, flicker, 0, -1 ),
				} );
			}
			// The outer end flares wide and fades.
			draws.Add( new Draw
			{
				Glyph = lineGlyph,
				Center = ( p0 + p1 ) / 2f,
				Size = 1,
				Ink = Now,
				BarInk = Now,
				BarText = Now,
				Alpha = split * flicker * ( dark ? 0.45f : 0.75f ),
				Stretch = new Vector2( halfSpan, stroke + stroke * 5 * tip + 2 ),
				Glow = stroke * 5,
				Shape = Shape.Line,
				Stroke = stroke,
				Taper = true,
			} );
		}

		// Boldest farthest: the active block is always the crispest.
		lines.Sort( (x, y) => MathF.Abs( y.Slot ).CompareTo( MathF.Abs( x.Slot ) ) );
		foreach ( var item in lines )
		{
			var (range, slot, vis, planStart, planEnd) = item;
			if ( vis <= 0.003f ) continue;
			var set = planned[ range.Start ];
			var abs = MathF.Abs( slot );
			var smooth = MathF.Min( abs, 1f );
			var reach = 1f - 0.5f * smooth;

			float dim = slot < 0f ? 0.42f : 0.3f;
			// Inside one slot, fade slides linearly from 1 towards dim; from there it falls to
			// zero by slot 2. At slot -1.5 it is 0.42 times 0.5, so 0.21.
			var fade = ( abs <= 1f ? 1f + ( dim - 1f ) * abs : dim * MathF.Max( 2f - abs, 0f ) ) * vis;
			if ( fade <= 0.003f ) continue;
			var pitch = above + h * ( slot < 0f ? 0.075f : 0.13f ) + set.HalfHeight * 0.5f;
			var block = target + slot * pitch;
			var age = PlatesAt( smooth ) + new Vector2( 0f, h * 0.0024f * span * HoloWave( t, 5.2 + 2.4 * Seeded( words[ range.Start ].Id, 821 ), Seeded( words[ range.Start ].Id, 822 ) ) );
			var size = set.Size * reach;

			// A block near the centre slot is uniform.
			var uniform = smooth < 0.5f;

			for ( int i = 0; i < range.End - range.Start; i++ )
			{
				int j = range.Start + i;
				// Verses outside the planned range are skipped for this frame but keep their
				// positions, so the layout stays put while they wait.
				if ( j < planStart || j >= planEnd ) continue; // not drawn this frame — queued
				var word = words[ j ];
				var arriveAt = (float)( pos - word.Start );
				var revealedT = j < cur ? 1f : j == cur ? HoloClamp( arriveAt / 0.26f ) : 0f;
				var freshT = j == cur;
				// The previous word's glow decays over 0.30 seconds after the current word begins.
				var recedingT = j == cur ? 1f : j == cur - 1 ? 1f - HoloClamp( (float)clock.SinceStart / 0.30f ) : 0f;
				var p = new Vector2( w / 2, block ) + set.At[ i ] * reach + age;
				var stale = fade * ( revealedT > 0 ? 0.74f + 0.26f * recedingT : 1f );
				var popLift = 0.25f + 0.85f * recedingT;
				// Uniform is the state of the whole block, not of one
				// slot: graphics AND verse both follow.
				var aura = uniform ? 0.2f : 0.34f;
				float shiftPx = 0f, tearY = 0f, tearSize = 0f;
				if ( uniform && tear.Band != 0 )
				{
					shiftPx = tear.Band * set.Size;
					tearY = block + age.Y + ( tear.At - 0.5f ) * set.HalfHeight * 2 * reach;
					tearSize = tear.Reach * set.Size;
				}

				// The live word, during its reveal, flickers on quantized
				// ticks: on ~55% of ticks it snaps sideways and tears.
				if ( freshT && revealedT < 1f )
				{
					var tick = (int)MathF.Floor( arriveAt * 24 );
					// Seeding by word id and tick makes each tick's flicker repeat identically on
					// every redraw within it.
					if ( Seeded( word.Id * 31 + tick, 831 ) < 0.55f )
					{
						shiftPx = ( Seeded( word.Id * 31 + tick, 832 ) - 0.5f ) * 0.16f * size * ( 1f - revealedT );
						tearY = p.Y + ( Seeded( word.Id * 31 + tick, 833 ) - 0.5f ) * size * 0.8f;
						tearSize = size * ( 0.05f + 0.1f * Seeded( word.Id * 31 + tick, 834 ) );
					}
				}
				var glyph = TextGlyph( word.Text, Face.W700, set.Size );
				if ( glyph != null )
					draws.Add( new Draw
					{
						Glyph = glyph,
						Center = p,
						Size = size,
						Ink = Now,
						BarInk = new Vector3( dark ? 0 : 1, revealedT, aura ),
						BarText = new Vector3( tearY, tearSize, impact ),
						Shadow = shadow,
						Alpha = stale,
						Glow = popLift * ( 1f - 0.6f * smooth ),
						Effect = 8f,
						Fx = new Vector4( shimmer, flicker, shiftPx, smooth ),
					} );

				// The verse's symbol, at its own place in the set.
				var symbol = set.Symbols[ i ];
				if ( symbol == null ) continue;
				var mark = SymbolGlyph( symbol, set.Size * 0.62f );
				if ( mark == null ) continue;
				var gp = new Vector2( w / 2, block ) + set.SymbolAt[ i ] * reach + age
					+ new Vector2( 0f, h * 0.003f * span * HoloWave( t, 3.9 + 1.7 * Seeded( words[ range.Start + i ].Id, 823 ), Seeded( words[ range.Start + i ].Id, 824 ) ) );
				draws.Add( new Draw
				{
					Glyph = mark,
					Center = gp,
					Size = size * 0.62f,
					Ink = Now,
					BarInk = new Vector3( dark ? 0 : 1, revealedT, aura ),
					BarText = new Vector3( tearY, tearSize, impact ),
					Shadow = shadow,
					Alpha = stale * 0.9f,
					Glow = popLift * ( 1f - 0.6f * smooth ),
					Effect = 8f,
					Fx = new Vector4( shimmer, flicker, shiftPx, smooth ),
				} );
			}
		}
		return draws;
	}

	// The half of Layout that takes a block's verses INTO the plan.
	void HoloCount( LyricsScene scene, HoloSet set, int start, int j )
	{
		StyleBudgetCount( scene.Words[ j ].Text, Face.W700, set.Size );
		var symbol = set.Symbols[ j - start ];
		if ( symbol != null ) StyleBudgetCountSymbol( symbol, set.Size * 0.62f );
	}

	// The window of a block's verses around a given word.
	(int From, int To) HoloWindow( LyricsScene scene, HoloSet set, int start, int end, int at )
		=> StyleBudgetWindow( start, end, at, j => HoloCount( scene, set, start, j ) );

	// The run of a block's verses that fits the frame's budget.
	(int From, int To) HoloFit( LyricsScene scene, HoloSet set, int start, int first, int end, bool before )
		=> StyleBudgetFit( first, end, before, j => HoloCount( scene, set, start, j ) );

	// Counts the rest of a partly planned block and moves its end.
	void HoloRest( LyricsScene scene, List<((int Start, int End) Line, float Slot, float Vis, int Plan0, int Plan1)> lines, Dictionary<int, HoloSet> sets, int at, int from )
	{
		// The tuple is copied, updated and written back because list elements are values and
		// cannot be changed in place.
		var (range, _, _, _, _) = lines[ at ];
		int start = range.Start, end = range.End;
		var set = sets[ start ];
		for ( int j = from; j < end; j++ ) HoloCount( scene, set, start, j );
		var to = StyleBudgetTake( 64 ) ? end : HoloFit( scene, set, start, from, end, false ).To;
		var loaded = lines[ at ];
		loaded.Plan1 = to;
		lines[ at ] = loaded;
	}

	// Draw-back order for two blocks: current, then the frontmost slot,
	// then by distance.
	static bool HoloBefore( int start, float slot, int otherStart, float otherSlot, int currentStart, int frontStart )
	{
		int rank;
		rank = start == currentStart ? 0 : start == frontStart ? 1 : 2;
		int other;
		other = otherStart == currentStart ? 0 : otherStart == frontStart ? 1 : 2;
		// Rank 0 is the current block, 1 the arriving block, 2 everything else; within the same
		// rank the nearer slot comes first.
		return rank != other ? rank < other : MathF.Abs( slot ) < MathF.Abs( otherSlot );
	}

	static float HoloClamp( float x ) => x < 0 ? 0 : x > 1 ? 1 : x;
	/// <summary>
	/// Smoothstep expects x between 0 and 1, so callers clamp first.
	/// </summary>
	static float HoloSmooth( float x ) => x * x * ( 3 - 2 * x );
}
