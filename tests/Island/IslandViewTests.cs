using Needle.App;
using Needle.Localization;

namespace Needle.Tests.Island;

public class IslandViewTests
{
	[Fact]
	public void TheOfferCountsDownInDaysFromTwentyHoursThenHoursThenAtLeastAMinute()
	{
		// No known time left gives the "soon" title.
		Assert.Equal(Strings.Get("Notice.Offer.TitleSoon"), IslandView.OfferTitle(null));
		// 20 hours already reads as a day and 25 rounds up to 2 days, 70 minutes to 2 hours.
		// Seconds left, or time past due, still show 1 minute.
		Assert.Equal(Strings.Get("Notice.Offer.TitleDay"), IslandView.OfferTitle(TimeSpan.FromHours(20)));
		Assert.Equal(string.Format(Strings.Get("Notice.Offer.TitleDays"), 2), IslandView.OfferTitle(TimeSpan.FromHours(25)));
		Assert.Equal(string.Format(Strings.Get("Notice.Offer.TitleHours"), 2), IslandView.OfferTitle(TimeSpan.FromMinutes(70)));
		Assert.Equal(Strings.Get("Notice.Offer.TitleHour"), IslandView.OfferTitle(TimeSpan.FromHours(1)));
		Assert.Equal(string.Format(Strings.Get("Notice.Offer.TitleMinutes"), 1), IslandView.OfferTitle(TimeSpan.FromSeconds(10)));
		Assert.Equal(string.Format(Strings.Get("Notice.Offer.TitleMinutes"), 1), IslandView.OfferTitle(TimeSpan.FromMinutes(-5)));
	}
}
