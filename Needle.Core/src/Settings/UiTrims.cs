namespace Needle.Settings;

/// <summary>
/// Which trim the settings process asks of itself once a window is closed.
/// </summary>
public static class UiTrims
{
	/// <summary>The trim to ask for, given the count of windows expected open after the closing and the count open now.</summary>
	public static UiTrim For(int openAfterClosing, int openNow)
		=> openNow <= openAfterClosing ? openNow <= 0 ? UiTrim.Full : UiTrim.Heap : UiTrim.Skip;
}
