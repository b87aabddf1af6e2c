using Needle.Lyrics;

namespace Needle.Tests.Core;

public class LyricsTimingTests
{
	[Fact]
	public void ParsesLrcLinesInTimeOrder()
	{
		// The [ar:] tag gives no line, and the lines come out sorted by time rather than in file
		// order.
		var lines = Lrc.Parse("[ar:Someone]\n[00:05.50]Second line\n[00:01.00]First line\n");
		Assert.Equal(["First line", "Second line"], lines.Select(l => l.Text));
		Assert.Equal(1.0, lines[0].Time, 3);
		Assert.Equal(5.5, lines[1].Time, 3);
	}

	[Fact]
	public void WordsAreSpreadOverTheirLineInOrder()
	{
		var lines = Lrc.Parse("[00:01.00]hello there world\n[00:04.00]next\n");
		var words = WordTiming.Words(lines).Where(w => w.Line == lines[0].Id).ToList();
		Assert.Equal(["hello", "there", "world"], words.Select(w => w.Text.Trim()));
		Assert.True(words[0].Start >= 1.0);
		// The 1e-9 slack allows for floating-point rounding where one word ends exactly as the
		// next starts.
		Assert.All(words.Zip(words.Skip(1)), p => Assert.True(p.First.End <= p.Second.Start + 1e-9));
		// The last word must end no later than the next line's start at 4.0 s.
		Assert.True(words[^1].End <= 4.0 + 1e-9);
	}

	[Fact]
	public void WordTagsAreTakenOut()
	{
		Assert.Equal("hello world", Lrc.WithoutWordTags("<00:01.00>hello <00:01.50>world"));
	}
}
