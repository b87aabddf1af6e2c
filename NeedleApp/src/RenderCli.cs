/*
 * Builds a Markdown report of a cover check from per-song rows and returns it as one string. The
 * rows are only read. A header comes first, then one section after another: confirmed counts per
 * group with an "all" total, confirmed covers banded by flatness, other artists' covers near each
 * confirmed one, name-only finds per source, how closely pairs of sources agree, and last the
 * songs not confirmed. Thresholds and differences are printed with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Needle;
using Needle.Media;

namespace Needle.App;

public static partial class RenderCli
{
	/// <summary>
	/// Needs at least one row, because both group tables call First() on the "all" grouping and
	/// that throws on an empty list. The elapsed time is used only as whole minutes.
	/// </summary>
	internal static string CheckReport(List<CheckRow> rows, string store, TimeSpan took)
	{
		var inv = CultureInfo.InvariantCulture;
		// Casts to float and prints three decimals, so 0.06 prints as "0.060".
		string Num(double value) => ((float)value).ToString("0.000", inv);
		// A zero total gives "0/0" instead of dividing by zero. Otherwise the rounded percentage
		// comes first, so 1 of 4 prints "25 %, 1/4".
		string Pct(int part, int total) => total == 0 ? ("0/" + total) : (((double)part / total).ToString("P0", inv) + ", " + part + "/" + total);

		// The confirmed subset is built once and reused by the flatness bands, the other-artists
		// list and the closing list of covers without a big copy.
		var confirmed = rows.Where(r => r.Confirmed).ToList();
		var text = new StringBuilder();
		text.AppendLine("# Cover check");
		text.AppendLine();
		// The date is local time. The duration is rounded to whole minutes.
		text.AppendLine($"`Needle.exe --cover-check` on {DateTime.Now:dd.MM.yyyy HH:mm}, {rows.Count} songs, Apple storefront `{store}` (and `us`), {took.TotalMinutes:0} min.");
		text.AppendLine();
		text.AppendLine("The player's thumbnail isn't here. **Confirmed**: two sources' covers, of each one's first three by name, look alike");
		text.AppendLine($"(≤ {Num(0.06)}) — the stand-in for the finder's picture check; that cover then stands in for the player's.");
		text.AppendLine("**Big**: the biggest big copy of a candidate that looks like it (the finder's own limit), checked against it again.");
		text.AppendLine("**Put forward by names** (further down) has no picture check: an upper bound, not a result.");
		text.AppendLine();
		text.AppendLine("## Confirmed");
		text.AppendLine();
		text.AppendLine($"| group | songs | confirmed | of them ≤ {Num(0.02)} (the same file) | confirmed and big ≥ {1000} px |");
		text.AppendLine("|---|---|---|---|---|");
		// Each group gets its own line, then one extra "all" group over every row; CoverCheck hands
		// over at least one row, so First() has its group.
		foreach (var part in rows.GroupBy(r => r.Song.Group).Append(rows.GroupBy(_ => "all").First()))
		{
			var total = part.Count();
			var ok = part.Count(r => r.Confirmed);
			// Same-file matches (≤ 0.02) and big copies are counted only among confirmed rows, but
			// each percentage divides by the group's total songs.
			text.AppendLine($"| {part.Key} | {total} | {ok} ({Pct(ok, total)}) | {part.Count(r => r.Confirmed && r.Closest <= 0.02)} " +
				$"| {part.Count(r => r.Confirmed && r.BigEnough)} ({Pct(part.Count(r => r.Confirmed && r.BigEnough), total)}) |");
		}
		// Rows with tops from two or more sources. The confirmed share on the next line is taken
		// over this count, not over all rows.
		var found = rows.Count(r => r.Tops.Count >= 2);
		text.AppendLine();
		text.AppendLine($"Found by two sources or more: {found} of {rows.Count}; of them confirmed {confirmed.Count} ({Pct(confirmed.Count, found)}).");
		// The per-source breakdown follows CheckSources order, and each source is counted once per
		// silent entry naming it.
		var gap = rows.Sum(r => r.Silent.Count);
		if (gap > 0)
		{
			text.AppendLine($"Asks that got no answer (error, limit, timeout): {gap} — {string.Join(", ", CheckSources.Select(source => $"{source}: {rows.Sum(r => r.Silent.Count(s => s == source))}"))}");
		}
		text.AppendLine();
		text.AppendLine("## Plain covers");
		text.AppendLine();
		text.AppendLine($"How far each confirmed cover is from a plain field of its colour (CoverMatch.Flatness). Up to {Num(0.18)} it counts");
		text.AppendLine("as plain: only candidates whose names agree are looked at. The last column: how many would pass were the same file");
		text.AppendLine($"(≤ {Num(0.02)}) asked of them too.");
		text.AppendLine();
		text.AppendLine($"| flatness | covers | two sources ≤ {Num(0.02)} |");
		text.AppendLine("|---|---|---|");
		// Bands are half-open, [from, to). The last band ends at 1.01 so a flatness of exactly 1
		// still lands in it, and Math.Min prints that bound as 1.000.
		foreach (var (from, to) in new[] { (0, 0.06), (0.06, 0.12), (0.12, 0.18), (0.18, 0.25), (0.25, 1.01) })
		{
			var part = confirmed.Where(r => r.Flatness >= from && r.Flatness < to).ToList();
			text.AppendLine($"| {Num(from)}–{Num(Math.Min(to, 1))} | {part.Count} | {part.Count(r => r.Closest <= 0.02)} |");
		}
		text.AppendLine();
		text.AppendLine("## Other artists' songs of the title");
		text.AppendLine();
		// Flattens every confirmed row's other-artist covers, keeping the row so its own artist
		// and title can be printed beside each match.
		var others = confirmed.SelectMany(r => r.Others.Select(o => (r, o.cover, o.difference))).ToList();
		var similar = others.Count(o => o.difference <= 0.06);
		var same = others.Count(o => o.difference <= 0.02);
		text.AppendLine($"{others.Count} small covers of other artists' songs of the title (the sources' answers and Deezer by the title alone),");
		text.AppendLine($"against the confirmed cover: {similar} within {Num(0.06)} (the first version took them), {same} within {Num(0.02)}");
		text.AppendLine($"(taken now, unless the cover is plain). Those within {Num(0.06)}, to look at by eye:");
		// Listed closest first, and only those within 0.06.
		foreach (var o in others.Where(o => o.difference <= 0.06).OrderBy(o => o.difference))
		{
			text.AppendLine($"- {o.r.Song.Artist} — {o.r.Song.Title}: {o.cover.Artist} — {o.cover.Title} ({o.cover.Album}, {o.cover.Source}) {o.difference.ToString("0.000", inv)}, flatness {o.r.Flatness.ToString("0.000", inv)}");
		}
		text.AppendLine();
		text.AppendLine("## Put forward by names (no picture check)");
		text.AppendLine();
		text.AppendLine("| group | songs | Deezer | Apple | MusicBrainz | any |");
		text.AppendLine("|---|---|---|---|---|---|");
		foreach (var part in rows.GroupBy(r => r.Song.Group).Append(rows.GroupBy(_ => "all").First()))
		{
			var n = part.Count();
			// The per-source columns follow CheckSources order. "any" counts rows with a top from
			// at least one source.
			text.AppendLine($"| {part.Key} | {n} | {string.Join(" | ", CheckSources.Select(source => Pct(part.Count(r => r.Tops.ContainsKey(source)), n)))} | {Pct(part.Count(r => r.Tops.Count > 0), n)} |");
		}
		text.AppendLine();
		text.AppendLine("## Two sources' covers");
		text.AppendLine();
		var shared = rows.SelectMany(r => r.Shared).ToList();
		var firsts = rows.SelectMany(r => r.Firsts).ToList();
		text.AppendLine("| sources | first three alike | first ones alike |");
		text.AppendLine("|---|---|---|");
		// Pairs are keyed by their "left/right" text, so two sources in swapped order form
		// separate rows. The first-ones column counts only firsts with the same key, and a pair
		// kind shows up only if it occurs in shared.
		foreach (var kind in shared.GroupBy(p => $"{p.left}/{p.right}"))
		{
			var firstPairs = firsts.Where(p => $"{p.left}/{p.right}" == kind.Key).ToList();
			text.AppendLine($"| {kind.Key} | {kind.Count(p => p.difference <= 0.06)} of {kind.Count()} | {firstPairs.Count(p => p.difference <= 0.06)} of {firstPairs.Count} |");
		}
		text.AppendLine();
		text.AppendLine("The closest of two sources' first three, per pair of sources:");
		text.AppendLine();
		(double from, double to)[] columns = [(0, 0.02), (0.02, 0.04), (0.04, 0.06), (0.06, 0.08), (0.08, 0.12), (0.12, 0.2), (0.2, 1.01)];
		text.AppendLine("| difference | Deezer/Apple | with MusicBrainz |");
		text.AppendLine("|---|---|---|");
		foreach (var (from, to) in columns)
		{
			text.AppendLine($"| {Num(from)}–{Num(Math.Min(to, 1))} | {shared.Count(p => p.difference >= from && p.difference < to && p.left != CoverSource.MusicBrainz && p.right != CoverSource.MusicBrainz)} " +
				$"| {shared.Count(p => p.difference >= from && p.difference < to && (p.left == CoverSource.MusicBrainz || p.right == CoverSource.MusicBrainz))} |");
		}
		text.AppendLine();
		text.AppendLine("## Not confirmed");
		text.AppendLine();
		foreach (var row in rows.Where(r => !r.Confirmed))
		{
			// No tops gives "no source", one top names that source, and two or more print the
			// closest difference between them.
			var result = row.Tops.Count == 0 ? "no source" : row.Tops.Count == 1 ? $"only {row.Tops.Keys.First()}" : "two sources differ (" + row.Closest.ToString("0.000", inv) + ")";
			text.AppendLine($"- [{row.Song.Group}] {row.Song.Artist} — {row.Song.Title}: {result}" + (row.Silent.Count > 0 ? "; no answer from " + string.Join(", ", row.Silent) : ""));
		}
		// This section is written only when some confirmed rows lack a big copy. For each one it
		// shows the best copy's size and source if Big is set, else "none".
		var withBigger = confirmed.Where(r => !r.BigEnough).ToList();
		if (withBigger.Count > 0)
		{
			text.AppendLine();
			text.AppendLine($"Confirmed, but no big copy of {1000} px or more that looks like it:");
			foreach (var row in withBigger)
			{
				text.AppendLine($"- [{row.Song.Group}] {row.Song.Artist} — {row.Song.Title} ({(row.Big is { } best ? $"{best.width}×{best.height} from {best.source}" : "none")})");
			}
		}
		return text.ToString();
	}
}
