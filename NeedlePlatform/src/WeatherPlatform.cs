using System.Globalization;
using System.Text.Json;
using Needle.Storage;
using Needle.Weather;
using Windows.Devices.Geolocation;

namespace Needle.Platform;

/// <summary>
/// Weather's ties to Windows and the network: the machine's place from Windows location, a city's place
/// from the Open-Meteo geocoder, pages fetched with the caller's user agent, and the last forecast kept
/// in NeedleData so the next start shows it at once.
/// </summary>
public sealed class WeatherPlatform(HttpClient http) : IWeatherPlatform
{
	/// <summary>The forecast an earlier run kept, or null when none was kept or it can't be read.</summary>
	public static Forecast? LoadCache()
	{
		try { return File.Exists(NeedleData.WeatherFile) ? Forecast.FromJson(File.ReadAllText(NeedleData.WeatherFile)) : null; }
		catch (IOException) { return null; }
	}

	/// <summary>Keeps <paramref name="forecast"/> for the next start; written whole, then moved in place.</summary>
	public static void SaveCache(Forecast forecast)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(NeedleData.WeatherFile)!);
		var temporary = NeedleData.WeatherFile + ".tmp";
		File.WriteAllText(temporary, forecast.ToJson());
		File.Move(temporary, NeedleData.WeatherFile, true);
	}

	public async Task<Place> LocateAsync(CancellationToken cancel)
	{
		try
		{
			if (await Geolocator.RequestAccessAsync() != GeolocationAccessStatus.Allowed) return null!;
			var fix = await new Geolocator { DesiredAccuracy = PositionAccuracy.Default }.GetGeopositionAsync().AsTask(cancel);
			var at = fix.Coordinate.Point.Position;
			return new Place(at.Latitude, at.Longitude, fix.CivicAddress?.City ?? "");
		}
		catch (Exception e) when (e is not OperationCanceledException) { return null!; }
	}

	public async Task<Place> GeocodeAsync(string city, CancellationToken cancel)
	{
		var url = new Uri("https://geocoding-api.open-meteo.com/v1/search?count=1&format=json&name=" + Uri.EscapeDataString(city)
			+ "&language=" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
		if (await GetAsync(url, NeedleIdentity.UserAgent, cancel) is not { } body) return null!;
		using var doc = JsonDocument.Parse(body);
		if (!doc.RootElement.TryGetProperty("results", out var results) || results.GetArrayLength() == 0) return null!;
		var first = results[0];
		return new Place(first.GetProperty("latitude").GetDouble(), first.GetProperty("longitude").GetDouble(),
			first.TryGetProperty("name", out var name) ? name.GetString() ?? city : city);
	}

	public async Task<string> GetAsync(Uri url, string userAgent, CancellationToken cancel)
	{
		using var ask = new HttpRequestMessage(HttpMethod.Get, url);
		ask.Headers.TryAddWithoutValidation("User-Agent", userAgent);
		using var answer = await http.SendAsync(ask, cancel);
		return answer.IsSuccessStatusCode ? await answer.Content.ReadAsStringAsync(cancel) : null!;
	}
}
