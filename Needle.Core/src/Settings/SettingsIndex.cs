using System;
using System.Collections.Generic;
using System.Linq;

namespace Needle.Settings;

/// <summary>
/// The settings search box, pure and testable. It asks "how well do these words fit this place",
/// scoring a query's words against each place's title, its labels and its hidden terms.
/// </summary>
public sealed class SettingsIndex
{
	/// <summary>One searchable text: its normalized form, and what it points at.</summary>
	/// <param name="Text">The place's title, one label or one hidden phrase, normalized.</param>
	/// <param name="Compact">The Text without its spaces, so the query word "iconsize" finds "icon size".</param>
	/// <param name="Words">The Text's words, for the words check.</param>
	/// <param name="Row">The row's setting key, or null for the place's own title.</param>
	/// <param name="Title">Whether this is the place's title rather than one of its rows.</param>
	private sealed record Item(string Text, string Compact, string[] Words, string? Row, bool Title);

	private readonly (SettingsSearch.Place Place, Item[] Items)[] places;

	/// <summary>The index over one language.</summary>
	/// <param name="text">The translation lookup.</param>
	/// <param name="keys">Every translation key the assembly holds, so the scan finds the labels a place has.</param>
	public SettingsIndex(Func<string, string> text, IEnumerable<string> keys)
	{
		var all = keys.ToArray();
		places = [.. SettingsSearch.Places.Select(p =>
		{
			// The title must stay first: Find reads items[0] as the title, and it also keeps items
			// non-empty so Max below always has an element.
			var items = new List<Item> { Make(text(p.TitleKey), null, true) };
			foreach (var key in all)
			{
				// The title key is skipped here because it was added above; without this check a
				// title under its own prefix would be indexed twice.
				if (key == p.TitleKey || !p.Prefixes.Any(x => key.StartsWith(x, StringComparison.Ordinal)))
					continue;
				var t = text(key);
				if (SettingsSearch.IsLabel(key, t))
					items.Add(Make(t, key, false));
			}
			foreach (var hidden in p.Terms)
				items.Add(Make(hidden.Words, hidden.Row, false));
			return (p, items.ToArray());
		})];
	}

	private static Item Make(string text, string? row, bool title)
	{
		var n = SettingsSearch.Normalize(text);
		return new Item(n, n.Replace(" ", "", StringComparison.Ordinal), n.Split(' ', StringSplitOptions.RemoveEmptyEntries), row, title);
	}

	/// <summary>
	/// How well a word fits an item: 3 as a whole word, 2 as the start of a word,
	/// 1 anywhere in the text with its spaces removed, else 0.
	/// </summary>
	private static int Score(Item i, string w)
	{
		var best = 0;
		foreach (var x in i.Words)
		{
			if (x == w)
				return 3;
			if (x.StartsWith(w, StringComparison.Ordinal))
				best = 2;
		}
		return best > 0 ? best : i.Compact.Contains(w, StringComparison.Ordinal) ? 1 : 0;
	}

	/// <summary>The hits for a user's query: one per place whose texts fit every word, best first.</summary>
	public IReadOnlyList<SettingsSearch.Hit> Find(string query)
	{
		// Duplicate words are removed, so "size size" scores and matches like "size".
		var words = SettingsSearch.Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
		if (words.Length == 0)
			return [];
		var phrase = string.Join(' ', words);
		var scored = new List<(SettingsSearch.Hit Hit, int Exact, int Total, int Page)>();
		for (var p = 0; p < places.Length; p++)
		{
			var (place, items) = places[p];
			// A place is kept only if every word scores above zero in at least one of its texts.
			var best = words.Select(w => items.Max(i => Score(i, w))).ToArray();
			if (best.Any(b => b == 0))
				continue;
			var title = items[0];
			var inTitle = words.Select(w => Score(title, w) > 0).ToArray();
			string? row = null;
			if (!inTitle.All(x => x))
			{
				var fallback = words.Where((_, i) => !inTitle[i]).ToArray();
				// Tuples compare field by field: more fallback words matched, then a higher
				// fallback score, then a higher score over all words, then the row with fewer
				// words. Words starts at int.MinValue so any real row beats it.
				var beat = (Matched: 0, FitSum: 0, Sum: 0, Words: int.MinValue);
				foreach (var it in items)
				{
					if (it.Row is null || it.Title)
						continue;
					var hit = fallback.Select(w => Score(it, w)).ToArray();
					var rank = (Matched: hit.Count(x => x > 0), FitSum: hit.Sum(), Sum: words.Sum(w => Score(it, w)), Words: -it.Words.Length);
					// A row that matches none of the fallback words is never named, even if it is
					// the only row.
					if (rank.Matched > 0 && rank.CompareTo(beat) > 0)
					{
						beat = rank;
						row = it.Row;
					}
				}
			}
			// Band 0 means the title covers every word, band 1 means a row's text equals the query
			// phrase, band 2 means a row starts with it, and band 3 covers everything else. A
			// lower band sorts first.
			var band = inTitle.All(x => x)
				? 0
				: items.Any(it => !it.Title && it.Text == phrase) ? 1
				: items.Any(it => !it.Title && it.Text.StartsWith(phrase, StringComparison.Ordinal)) ? 2 : 3;
			scored.Add((new SettingsSearch.Hit(place.Id, row), band, best.Sum(), p));
		}
		// Ties on band go to the higher summed best scores, then to declaration order in
		// SettingsSearch.Places.
		return [.. scored.OrderBy(s => s.Exact).ThenByDescending(s => s.Total).ThenBy(s => s.Page).Select(s => s.Hit)];
	}
}
