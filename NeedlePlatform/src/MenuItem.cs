namespace Needle.Platform;

// The tray's menu entry — plain data; each backend renders its own
// popup. An entry without text is a separator.
public sealed record MenuItem (string? Text, Action? Action = null, bool Checked = false, bool Dot = false, bool Emphasized = false) {
  /// <summary>
  /// The cast picks the record constructor with a null Text, giving an entry with no text.
  /// </summary>
  public static readonly MenuItem Separator = new ((string?)null);
}
