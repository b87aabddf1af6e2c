using System.Text.Json.Serialization;

namespace Needle.ScreenSaver;

/// <summary>Windows' four screen saver values, as strings, null where a value is absent.</summary>
public sealed record ScreenSaverValues(
	[property: JsonPropertyName("exe")] string? Exe,
	[property: JsonPropertyName("active")] string? Active,
	[property: JsonPropertyName("timeOut")] string? TimeOut,
	[property: JsonPropertyName("secure")] string? Secure);

/// <summary>The saver as Windows has it now, for the settings window to show what is set.</summary>
/// <param name="Active">Whether the screen saver is enabled.</param>
/// <param name="TimeOutSeconds">The input idle period in seconds.</param>
/// <param name="Secure">Whether a password is required on resume.</param>
public sealed record ScreenSaverLive(
	[property: JsonPropertyName("active")] bool Active,
	[property: JsonPropertyName("timeOut")] int TimeOutSeconds,
	[property: JsonPropertyName("secure")] bool Secure);
