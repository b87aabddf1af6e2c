namespace Needle.ScreenSaver;

/// <summary>The names of the screen saver values Windows keeps, and of Needle's own keys for them.</summary>
public static class ScreenSaverNames
{
	/// <summary>The program launched when an input idle period runs out.</summary>
	public const string Exe = "SCRNSAVE.EXE";

	/// <summary>"1" while the screen saver is enabled.</summary>
	public const string Active = "ScreenSaveActive";

	/// <summary>The input idle period in seconds before Exe is launched.</summary>
	public const string TimeOut = "ScreenSaveTimeOut";

	/// <summary>"1" when a password is required on resume.</summary>
	public const string Secure = "ScreenSaverIsSecure";

	/// <summary>The name the file is installed under, so Windows' dialog lists it as "Needle".</summary>
	public const string FileName = "Needle.scr";

	/// <summary>The settings.json key where Windows' values are kept while Needle's stands in.</summary>
	public const string BeforeKey = "screenSaverBefore";

	/// <summary>The settings.json key of the pending restore note.</summary>
	public const string FuseKey = "screenSaverFuse";

	/// <summary>All four Windows values, for writing and reverting as one set.</summary>
	public static readonly string[] All = [Exe, Active, TimeOut, Secure];
}
