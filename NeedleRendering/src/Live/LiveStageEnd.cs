namespace Needle.Rendering.Live;

/// <summary>
/// How a live stage ended; Lost and AdaptersChanged mean rebuild, the others mean stop.
/// </summary>
public enum LiveStageEnd
{
	/// <summary>Couldn't make a drawing surface on this machine — propose something else.</summary>
	Unsupported,
	/// <summary>Something an operator can act on went wrong — surface it, end cleanly.</summary>
	Failed,
	/// <summary>The drawing surface went away (sleep, driver reset); the stage rebuilds, carrying its state.</summary>
	Lost,
	/// <summary>A different display is now the best one; the stage rebuilds, carrying its state.</summary>
	AdaptersChanged,
}
