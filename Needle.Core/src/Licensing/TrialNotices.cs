using Needle.Ipc;

namespace Needle.Licensing;

/// <summary>
/// Which one-time trial notice is due, and when.
/// </summary>
public sealed class TrialNotices
{
    public const int OfferPercent = 15;

    public static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(2);

    public static readonly TimeSpan ShownFor = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Time left in the trial at which each repetition of the offer is due.
    /// </summary>
    public static readonly TimeSpan[] OfferLeft = { TimeSpan.FromHours(40), TimeSpan.FromDays(1), TimeSpan.FromHours(3) };

    // The highest offer repetition already handled.
    private int offerHeld = -1;

    /// <summary>The trial just turned over; unless already handled, its notice is due.</summary>
    public void TurnedOver()
    {
        // Once the over notice is done, later turnovers raise nothing, so it shows at most once
        // per instance.
        if (!overDone) overTold = true;
    }

    private bool overTold;
    private bool overDone;

    /// <summary>Records that a notice has been handled.</summary>
    public void Done(TrialNoticeKind kind, int offer = -1)
    {
        // Offer progress only rises; recording a lower repetition after a higher one changes
        // nothing.
        if (kind == TrialNoticeKind.Offer) offerHeld = Math.Max(offerHeld, offer);
        else if (kind == TrialNoticeKind.Over) { overDone = true; overTold = false; }
    }

    /// <summary>
    /// Which notice is due for the account state as it now is.
    /// </summary>
    public TrialNoticeKind Due(LicenceStatus status, int daysLeft, DateTimeOffset? trialEnds,
                               DateTimeOffset now, int shown)
        => status switch
        {
            LicenceStatus.Trial when trialEnds is { } end && OfferDue(end, daysLeft, now, shown) is >= 0
              and var n && n > offerHeld => TrialNoticeKind.Offer,
            LicenceStatus.TrialOver when overTold => TrialNoticeKind.Over,
            _ => TrialNoticeKind.None,
        };

    /// <summary>
    /// The repetition due right now, at most one: the last threshold the trial
    /// has reached, or -1 when that one was already shown. The one-day mark also
    /// counts as reached once at most one day is left.
    /// </summary>
    public static int OfferDue(DateTimeOffset trialEnds, int daysLeft, DateTimeOffset now, int shown)
    {
        var left = trialEnds - now;
        // Runs from the smallest threshold so only the latest reached repetition is offered and
        // earlier missed ones are skipped.
        for (var i = OfferLeft.Length - 1; i >= 0; i--)
            if (left <= OfferLeft[i] || (OfferLeft[i] == TimeSpan.FromDays(1) && daysLeft <= 1))
                return (shown & (1 << i)) == 0 ? i : -1;
        return -1;
    }

    /// <summary>The repetitions up to and including <paramref name="offer"/> have been shown.</summary>
    public static int Shown(int shown, int offer) => shown | ((1 << (offer + 1)) - 1);

    /// <summary>
    /// The trial end in Unix milliseconds.
    /// </summary>
    public static long Key(DateTimeOffset trialEnds) => trialEnds.ToUnixTimeMilliseconds();

    /// <summary>
    /// How long until the next repetition not yet shown is due, so the caller can
    /// sleep until then instead of polling. Null outside a trial or when none is ahead.
    /// </summary>
    public static TimeSpan? UntilNextOffer(LicenceStatus status, DateTimeOffset? trialEnds,
                                           DateTimeOffset now, int shown)
    {
        if (status != LicenceStatus.Trial || trialEnds is not { } end) return null;

        TimeSpan? next = null;
        for (var i = 0; i < OfferLeft.Length; i++)
        {
            if ((shown & (1 << i)) != 0) continue;
            // The moment a threshold is crossed; thresholds already passed are ignored here and
            // left to OfferDue.
            var dist = end - OfferLeft[i] - now;
            if (dist <= TimeSpan.Zero) continue;
            if (next is null || dist < next) next = dist;
        }
        return next;
    }
}
