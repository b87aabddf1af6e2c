namespace Needle.App.Desktop;

/// <summary>One word of a lettering montage: its text, its place in the row, and the share of the row's run, from and
/// to (0 to 1), that it takes.</summary>
internal sealed record MontageText(string Text, int Index, double From, double To);
