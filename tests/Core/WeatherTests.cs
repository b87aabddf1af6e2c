using Needle.Weather;

namespace Needle.Tests.Core;

public class WeatherTests
{
	/// <summary>
	/// Three entries: the second has no precipitation_amount, and the third, at midnight the next
	/// day, no next_1_hours.
	/// </summary>
	private const string Compact = """
	{ "properties": { "timeseries": [
	  { "time": "2026-03-01T10:00:00Z", "data": { "instant": { "details": { "air_temperature": 4.5 } },
	    "next_1_hours": { "summary": { "symbol_code": "lightrain" }, "details": { "precipitation_amount": 0.3 } } } },
	  { "time": "2026-03-01T11:00:00Z", "data": { "instant": { "details": { "air_temperature": 2.0 } },
	    "next_1_hours": { "summary": { "symbol_code": "heavysnowandthunder" } } } },
	  { "time": "2026-03-02T00:00:00Z", "data": { "instant": { "details": { "air_temperature": 1.0 } } } }
	] } }
	""";

	[Fact]
	public void ReadsMetNoHourByHour()
	{
		var at = DateTimeOffset.Parse("2026-03-01T09:00:00Z");
		var f = Forecast.Parse(Compact, "Oslo", at);
		Assert.NotNull(f);
		// Three entries give two hours; the third is not among them.
		Assert.Equal(2, f.Hours.Count);
		Assert.Equal(4.5, f.Hours[0].Temp);
		Assert.Equal(0.3, f.Hours[0].Rain);
		// A missing precipitation_amount reads as 0.
		Assert.Equal(0, f.Hours[1].Rain);
		Assert.Equal("Oslo", f.Place);
		// A broken forecast is no forecast.
		Assert.Null(Forecast.Parse("{ \"properties\": {} }", "Oslo", at));
	}

	[Fact]
	public void PrecipitationFollowsTheHourNow()
	{
		var f = Forecast.Parse(Compact, "Oslo", DateTimeOffset.Parse("2026-03-01T09:00:00Z"));
		// 10:30 falls in the 10:00 hour, light rain; 11:10 in the 11:00 hour, heavy snow with
		// thunder.
		Assert.Equal(new Precip(PrecipKind.Rain, Precipitation.Light, false), Precipitation.Now(f, DateTimeOffset.Parse("2026-03-01T10:30:00Z")));
		Assert.Equal(new Precip(PrecipKind.Snow, Precipitation.Heavy, true), Precipitation.Now(f, DateTimeOffset.Parse("2026-03-01T11:10:00Z")));
		// Two hours past the last hour the forecast holds is stale: dry.
		Assert.Equal(Precip.Dry, Precipitation.Now(f, DateTimeOffset.Parse("2026-03-01T13:30:00Z")));
	}

	[Fact]
	public void SymbolsGiveKindAndStrength()
	{
		// The _night or _day ending changes nothing, thunder alone is rain with thunder, and a
		// clear sky is dry.
		Assert.Equal(new Precip(PrecipKind.Sleet, Precipitation.Plain, false), Precipitation.Of("sleet_night"));
		Assert.Equal(new Precip(PrecipKind.Rain, Precipitation.Plain, true), Precipitation.Of("thunder"));
		Assert.Equal(Precip.Dry, Precipitation.Of("clearsky_day"));
	}
}
