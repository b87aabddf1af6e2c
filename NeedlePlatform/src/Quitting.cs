using Needle.Diagnostics;

namespace Needle.Platform;

/// <summary>
/// Ending the program, with the reason on record.
/// </summary>
public static class Quitting
{
	/// <summary>The first reason given — kept for whoever asks why.</summary>
	public static string? Reason { get; private set; }

	/// <summary>PostQuitMessage, and the reason kept — for whoever asks why.</summary>
	public static void Now(string why)
	{
		Say(why);
		// The reason is recorded before the quit message is posted.
		Native.PostQuitMessage(0);
	}

	/// <summary>
	/// Naming the reason without posting the quit — for callers that post it themselves.
	/// </summary>
	public static void Say(string why)
	{
		Log.Info("quitting: " + why);
		// Only the first reason is kept. Later calls are logged but don't replace it.
		Reason ??= why;
	}
}
