namespace Needle.Ui;

/// <summary>The Lyrics page's live preview, drawn by the lyrics engine (NeedleRendering's LyricsStage).</summary>
public sealed partial class MiniShell
{
	Mini.LyricsPreview lyricsPreview;

	partial void AddLyricsPreview(Microsoft.UI.Xaml.Controls.StackPanel page)
	{
		lyricsPreview = new Mini.LyricsPreview(s);
		lyricsPreviewView = lyricsPreview;
		page.Children.Add(lyricsPreview);
		binds.Add(() => lyricsPreview.Update(s));
	}

	partial void LyricsPreviewSeen(bool shown) => lyricsPreview?.Seen(shown);
}
