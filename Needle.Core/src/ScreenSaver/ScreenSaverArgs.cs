using System.Globalization;

namespace Needle.ScreenSaver;

/// <summary>
/// What Windows asked one copy of Needle.scr to do.
/// </summary>
/// <param name="Kind">The mode; Unknown is a command line Windows is not supposed to send.</param>
/// <param name="Window">The window handle Windows passed along, or zero.</param>
public readonly record struct ScreenSaverAsk(ScreenSaverKind Kind, long Window);

/// <summary>
/// Windows' screen saver command line, cut apart and named.
/// /s shows the saver, /p or /l embeds it in the preview of the settings dialog, /c configures it
/// and /a changes its password. A handle may follow after a colon, an equals sign, a space or as
/// a second argument; a handle that does not parse is zero.
/// </summary>
public static class ScreenSaverArgs
{
	/// <summary>How Windows asks.</summary>
	/// <param name="args">The command line, without the program itself.</param>
	public static ScreenSaverAsk Parse(IReadOnlyList<string> args)
	{
		const ScreenSaverKind configure = ScreenSaverKind.Configure;
		// An empty command line counts as a configure request with no handle.
		if (args.Count == 0)
			return new(configure, 0);
		var first = args[0].Trim();
		if (first.Length < 2 || first[0] is not ('-' or '/'))
			return new(ScreenSaverKind.Unknown, 0);
		// This drops the switch and any separators, so "/p:1234", "/p=1234" and "/p 1234" as one
		// argument all leave "1234".
		var rest = first[2..].TrimStart(':', '=', ' ');
		// A bare switch such as "/p" takes its handle from the next argument.
		if (rest.Length == 0 && args.Count > 1)
			rest = args[1].Trim();
		// NumberStyles.None rejects signs, whitespace and separators, so "-5" or "1,234" gives
		// zero.
		var window = long.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out var handle) ? handle : 0;
		// Only the second character is read, so "/sXYZ" still shows the saver. Show always carries
		// zero, even when a handle was given.
		return char.ToLowerInvariant(first[1]) switch
		{
			's' => new(ScreenSaverKind.Show, 0),
			'l' or 'p' => new(ScreenSaverKind.Preview, window),
			'c' => new(configure, window),
			'a' => new(ScreenSaverKind.Password, window),
			_ => new(ScreenSaverKind.Unknown, 0),
		};
	}
}
