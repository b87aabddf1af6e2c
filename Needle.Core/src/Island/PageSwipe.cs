namespace Needle.Island;

public sealed class PageSwipe
{
	public static readonly TimeSpan Rest = TimeSpan.FromMilliseconds(280);

    // The accumulated travel that turns a page; a pause longer than Rest starts a new stroke.
    public const double Threshold = 120;

    DateTimeOffset last = DateTimeOffset.MinValue;
    double sum;
    bool turned;

    // The direction the swipe turns, at most once per stroke.
    public int Add(double delta, DateTimeOffset at)
    {
        // Also true on the first call, since last starts at the minimum value.
        if (at - last > Rest)
        {
            sum = 0;
            turned = false;
        }
        last = at;

        sum += delta;
        // Once turned, the rest of the stroke is swallowed however far it travels.
        if (turned || Math.Abs(sum) < Threshold)
        {
            return 0;
        }

        turned = true;
        // Positive travel turns to 1, negative to -1.
        return sum > 0 ? 1 : -1;
    }
}
