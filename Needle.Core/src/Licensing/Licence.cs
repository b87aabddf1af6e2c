/*
 * Decides whether the app may run (free, in a timed trial, activated by a signed grant, or trial
 * over) and recomputes that state in Refresh. The inputs are numbers kept in several stores, a
 * grant saved in a vault, and a clock that won't run backwards. Trial start, last-seen time, last
 * check and the move flags are read from every store and filtered. The earliest start or the
 * latest time wins and is written back to each store. Server calls all go through Ask, which turns
 * exceptions into status 0. The host polls the ...DueIn methods and calls the matching
 * ...IfDueAsync when one returns zero; each ends by saving or clearing a grant and calling
 * Refresh.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Needle.Diagnostics;

namespace Needle.Licensing
{
    public sealed class Licence
    {
        /// <summary>
        /// Upper bound of the trial length: Days clamps options.TrialDays into 0..TrialDays, so
        /// options can shorten the trial but not lengthen it.
        /// </summary>
        public const int TrialDays = 2;
        public const string Store = "https://shop.example/?os=win#get";

        /// <summary>
        /// Every store the kept numbers live in. Reads take the minimum or maximum across all of
        /// them and writes go to each, so wiping one store doesn't move the trial start or the
        /// latest time seen.
        /// </summary>
        readonly IReadOnlyList<IKeptNumbers> places;
        readonly IGrantVault vault;
        readonly ILicenceServer server;
        readonly GrantVerifier verifier;
        readonly Func<DateTimeOffset> now;
        /// <summary>
        /// Monotonic millisecond counter; Clock uses it to move time on while the wall clock is
        /// behind.
        /// </summary>
        readonly Func<long> ticks;
        readonly LicenceOptions options;
        /// <summary>
        /// Makes TrialOver fire at most once; DistrustGrants and Forget set it beforehand so
        /// falling to trial-over there raises no event.
        /// </summary>
        bool toldTrialOver;
        /// <summary>
        /// Time of the last weekly check attempt, so a failed check waits RetryEvery before the
        /// next.
        /// </summary>
        DateTimeOffset? lastTry;
        bool offlineDegraded;
        /// <summary>
        /// When set, every kept number also gets a tag entry; Keep writes it and Kept drops values
        /// whose tag disagrees. When null, tags are neither read nor written.
        /// </summary>
        readonly byte[]? sealKey;
        /// <summary>
        /// Construction time from the injected clock; the test trial and the first-check delay
        /// count from it.
        /// </summary>
        readonly DateTimeOffset started;
        /// <summary>
        /// Device id inside the verified grant, which may be OldDevice; null when there is no
        /// verified grant.
        /// </summary>
        string? grantDevice;

        /// <summary>
        /// Shop address for the trial offer: the device is escaped for the query and the press time
        /// is sent as Unix seconds.
        /// </summary>
        public static string OfferStore(string device, DateTimeOffset pressed) =>
            $"https://shop.example/?os=win&offer=trial15&device={Uri.EscapeDataString(device)}&t={pressed.ToUnixTimeSeconds()}#get";

        /// <summary>
        /// Like OfferStore, but the offer comes from the sale and is escaped too.
        /// </summary>
        public static string SaleStore(Sale sale, string device, DateTimeOffset pressed) =>
            $"https://shop.example/?os=win&offer={Uri.EscapeDataString(sale.Offer)}&device={Uri.EscapeDataString(device)}&t={pressed.ToUnixTimeSeconds()}#get";

        /// <summary>
        /// Set only while Status is Trial; null otherwise.
        /// </summary>
        public DateTimeOffset? TrialEnds { get; private set; }

        /// <summary>
        /// Whole days rounded up while in the trial, 0 otherwise.
        /// </summary>
        public int DaysLeft { get; private set; }

        public LicenceStatus Status { get; private set; }
        /// <summary>The code activated here; null when there's no verified grant.</summary>
        public string? Code { get; private set; }
        /// <summary>This PC's id.</summary>
        public string Device { get; }

        /// <summary>The PC's earlier id, when one is known; null when it's the same as Device.</summary>
        public string? OldDevice { get; }
        /// <summary>A failed code, or a refund; null otherwise.</summary>
        public LicenceProblem? Problem { get; set; }
        /// <summary>One operation at a time.</summary>
        public bool Working { get; private set; }
        /// <summary>
        /// Only Trial, or Activated while the offline lifetime hasn't run out, counts as allowed;
        /// Free and TrialOver do not.
        /// </summary>
        public bool Allowed => Status == LicenceStatus.Trial
            || Status == LicenceStatus.Activated && !offlineDegraded;
        public bool MusicAllowed => Allowed;
        public bool WallpapersAllowed => Allowed;
        public bool OfflineDegraded => offlineDegraded;

        public event Action? Changed;
        /// <summary>Raised once, when the trial is over.</summary>
        public event Action? TrialOver;

        public Licence(string device,
            IReadOnlyList<IKeptNumbers> places, IGrantVault vault, ILicenceServer server,
            LicenceOptions? options = null, GrantVerifier? verifier = null,
            Func<DateTimeOffset>? clock = null, Func<long>? ticks = null,
            string? oldDevice = null, byte[]? sealKey = null)
        {
            Device = device;
            // Mapping an unchanged id to null keeps every OldDevice comparison below from treating
            // the current id as an old one.
            OldDevice = oldDevice == device ? null : oldDevice;
            this.places = places;
            this.vault = vault;
            this.server = server;
            this.options = options ?? new LicenceOptions(true, false, null, false, false);
            this.verifier = verifier ?? GrantVerifier.Helper;
            now = clock ?? (() => DateTimeOffset.UtcNow);
            this.ticks = ticks ?? (() => Environment.TickCount64);
            this.sealKey = sealKey;
            // Uses the raw injected clock, not Clock, so construction reads and writes no store.
            started = now();
        }

        /// <summary>Treats every kept grant as absent from here on; no code is taken in this run.</summary>
        public void DistrustGrants()
        {
            // Refresh then skips the vault, so status falls to the trial or trial-over.
            // ActivateAsync refuses, and toldTrialOver keeps this switch from raising TrialOver.
            distrusted = true;
            toldTrialOver = true;
            Refresh();
        }

        bool OnSale => options.Selling || options.Trying;

        /// <summary>
        /// Examples: options.TrialDays 5 gives 2, -1 gives 0, and null gives TrialDays.
        /// </summary>
        int Days => Math.Clamp(options.TrialDays ?? TrialDays, 0, TrialDays);

        /// <summary>
        /// Works out status, days left, code, end and degradation in locals first, then assigns
        /// them all together. Changed fires once, only when something differs.
        /// </summary>
        public void Refresh()
        {
            LicenceStatus status;
            var daysLeft = 0;
            string? code = null;
            DateTimeOffset? ends = null;
            var degraded = false;
            // rebind is re-derived on every refresh, so an unverified grant that has since become
            // verified or been removed stops being offered.
            rebind = null;
            // Not on sale wins over both test switches, and TestTrialOver wins over TestTrial.
            if (!OnSale) status = LicenceStatus.Free;
            else if (options.TestTrialOver) status = LicenceStatus.TrialOver;
            else if (options.TestTrial)
            {
                var end = TrialEnd();
                var left = end - Clock();
                if (left > TimeSpan.Zero)
                {
                    status = LicenceStatus.Trial;
                    // Rounding up: 1 day 3 hours left shows 2, and 5 minutes left shows 1.
                    daysLeft = (int)Math.Ceiling(left.TotalDays);
                    ends = end;
                }
                else status = LicenceStatus.TrialOver;
            }
            else
            {
                // Reading the vault only when grants are trusted; a distrusted run acts as if no
                // grant were saved.
                var kept = distrusted ? null : KeptGrant();
                if (kept is { Verified: true } held)
                {
                    status = LicenceStatus.Activated;
                    code = held.Grant.Code;
                    grantDevice = held.Grant.Device;
                    // An activated grant still reports Activated when degraded; Allowed reads
                    // offlineDegraded separately.
                    degraded = OfflineExpired();
                }
                else
                {
                    // A grant that verifies but belongs to another id is held as rebind for
                    // RebindIfDueAsync, while the trial clock decides status meanwhile.
                    rebind = kept?.Grant;
                    grantDevice = null;
                    var end = TrialEnd();
                    var left = end - Clock();
                    if (left > TimeSpan.Zero)
                    {
                        status = LicenceStatus.Trial; daysLeft = (int)Math.Ceiling(left.TotalDays); ends = end;
                    }
                    else status = LicenceStatus.TrialOver;
                }
            }
            var changed = status != Status || daysLeft != DaysLeft
                || code != Code || ends != TrialEnds || degraded != offlineDegraded;
            Status = status; DaysLeft = daysLeft; TrialEnds = ends; Code = code;
            offlineDegraded = degraded;
            if (changed) Changed?.Invoke();
            // With a rebind pending, TrialOver waits until a rebind attempt has been made and has
            // finished, so it isn't raised while the kept code may still come back.
            if (status == LicenceStatus.TrialOver && !toldTrialOver
                && (rebind == null || rebindTried != null && !rebinding))
            {
                toldTrialOver = true;
                TrialOver?.Invoke();
            }
        }

        /// <summary>The moment the trial ends.</summary>
        public DateTimeOffset TrialEnd() => (options.TestTrial ? started : TrialStart())
            .AddDays(Days);

        /// <summary>How long until the days-left count next changes; null outside the trial.</summary>
        public TimeSpan? NextChange()
        {
            if (Status != LicenceStatus.Trial) return null;
            var left = TrialEnd() - Clock();
            // Time to the next whole-day boundary: with 1.5 days left, Ceiling gives 2, so the
            // boundary is 1.5 - 1 = 0.5 days away.
            var boundary = left - TimeSpan.FromDays(Math.Ceiling(left.TotalDays) - 1);
            // One extra second lands past the boundary, so the count read then has already
            // dropped; a boundary already passed gives zero.
            return boundary < TimeSpan.Zero ? TimeSpan.Zero : boundary + TimeSpan.FromSeconds(1);
        }

        /// <summary>Shop offers don't share a trial window with the normal trial.</summary>
        string TrialAccount => !options.Trying || options.Selling
            ? "trial-start" : "trial-start-try";

        DateTimeOffset TrialStart()
        {
            var account = TrialAccount;
            var clock = Secs(Clock());
            var stored = Kept(account).ToList();
            // A start later than the latest time seen can't have happened and is dropped; the
            // warning is logged once per run.
            var plausible = stored.Where(v => v <= clock).ToList();
            if (plausible.Count < stored.Count && !toldDamagedStart)
            {
                toldDamagedStart = true;
                Log.Warn("licence: a start of the free days later than the latest time seen: damaged, dropped");
            }
            // The earliest surviving start wins; with none, the trial starts now, so the first
            // read begins it.
            var start = plausible.DefaultIfEmpty(Secs(now())).Min();
            // Writing it back restores stores that lost the value or held a later one.
            Keep(start, account);
            // Kept values are seconds with a fraction; scaling to milliseconds keeps sub-second
            // precision.
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(start * 1000));
        }

        static double Secs(DateTimeOffset t) => t.ToUnixTimeMilliseconds() / 1000.0;

        /// <summary>The time used for every comparison: the PC's clock, never behind the
        /// latest time seen, moved on by the monotonic counter while the clock is set back.</summary>
        DateTimeOffset Clock()
        {
            // The highest last-seen across stores, or 0 when none is kept.
            var floor = Kept("last-seen").DefaultIfEmpty(0d).Max();
            var wall = Secs(now());
            var ticks = this.ticks();
            // Time never goes below the wall clock, the stored floor, or the last value returned
            // in this run.
            var clock = Math.Max(wall, Math.Max(floor, lastClock?.wall ?? 0));
            // While the wall clock is behind, time moves on by the counter's elapsed milliseconds.
            // Example: last 1000 s at 50,000 ticks, now wall 900 at 80,000 ticks, gives 1000 + 30
            // = 1030. A counter that went backwards adds nothing.
            if (wall < clock && lastClock is { } last)
                clock = Math.Max(clock, last.wall + Math.Max(0L, ticks - last.ticks) / 1000.0);
            // Capped just under MaxKept so the value written to last-seen still passes IsTime when
            // read back.
            clock = Math.Min(clock, MaxKept - 1);
            lastClock = (clock, ticks);
            // Writes only when time has moved past the stored floor, which spares a store write on
            // every call.
            if (clock > floor) Keep(clock, "last-seen");
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(clock * 1000));
        }

        /// <summary>A kept value that is a finite, non-negative time before MaxKept.</summary>
        internal static bool IsTime(double value) => double.IsFinite(value) && value >= 0 && value < MaxKept;

        /// <summary>Every kept record of the account that is a time and, with a seal,
        /// doesn't contradict its tag.</summary>
        IEnumerable<double> Kept(string account)
        {
            // This is an iterator: every enumeration reads every place again, so callers that need
            // the values twice call ToList first.
            var tagAccount = ProtectedNumber.TagAccount(account);
            foreach (var place in places)
            {
                double? stored = null, tag = null;
                // A place that throws is logged and counts as having nothing; the other places
                // still answer.
                try
                {
                    stored = place.Get(account);
                    if (sealKey != null) tag = place.Get(tagAccount);
                }
                catch (Exception e)
                {
                    Log.Warn($"licence: a place didn't answer: {e.Message}");
                }
                if (stored is not { } value || !IsTime(value)) continue;
                // Only a value with a tag is checked; a value whose tag is absent is still
                // yielded.
                if (sealKey != null && tag is { } t && !ProtectedNumber.Matches(sealKey, account, value, t))
                {
                    // Head only, once per process: every refresh reading the kept
                    // value would repeat this otherwise.
                    if (toldForgedNumber) continue;
                    toldForgedNumber = true;
                    Log.Warn($"licence: a kept {account} doesn't match its tag: lowered by hand, dropped");
                    continue;
                }
                yield return value;
            }
        }

        /// <summary>Keeps the value in every place it can be kept in:
        /// re-written only where it is not already the same.</summary>
        void Keep(double value, string account)
        {
            // The tag is computed once for the value and written beside it in each place.
            var tagAccount = ProtectedNumber.TagAccount(account);
            var tag = sealKey == null ? null
                : (double?)ProtectedNumber.Tag(sealKey, account, value);
            foreach (var place in places)
                try
                {
                    // Comparing first skips redundant writes; a failure in one place is logged and
                    // the loop goes on to the others.
                    if (place.Get(account) != value) place.Set(account, value);
                    if (tag is double t && place.Get(tagAccount) != t)
                        place.Set(tagAccount, t);
                }
                catch (Exception e)
                {
                    Log.Warn($"licence: a place couldn't keep {account}: {e.Message}");
                }
        }

        /// <summary>The saved grant with whether it holds for this PC; null when there's
        /// none or it doesn't verify.</summary>
        (Grant Grant, bool Verified)? KeptGrant()
        {
            try
            {
                var stored = vault.Load();
                var signed = stored == null ? null : GrantVerifier.Parse(stored);
                if (signed == null) return null;
                // This verification takes no device; the match against this PC's ids is made
                // below.
                var grant = verifier.VerifyAnyDevice(signed);
                if (grant == null) return null;
                if (grant.Device == Device) return (grant, true);
                // A grant for the earlier id holds only if it was issued before OldDeviceUntil; a
                // later one, or an unreadable issue date, does not.
                if (grant.Device == OldDevice && IssuedBefore(grant.Issued, OldDeviceUntil))
                    return (grant, true);
                // Logged once per run, since Refresh reaches this often.
                if (!toldOldGrantRefused)
                {
                    toldOldGrantRefused = true;
                    Log.Warn(grant.Device == OldDevice
                        ? "licence: a grant for this PC's MachineGuid given after the firmware id came: not taken as it is; its code goes on the new id"
                        : "licence: a grant for another id than this PC's: not taken as it is; its code goes on this id");
                }
                // Returned unverified rather than null so Refresh can keep it as rebind and its
                // code can be moved to this id.
                return (grant, false);
            }
            catch (Exception e)
            {
                // A vault failure is treated like no saved grant.
                Log.Warn($"licence: the vault didn't answer: {e.Message}");
                return null;
            }
        }

        /// <summary>Whether an issued date (seconds, milliseconds or ISO-8601) is before until.</summary>
        internal static bool IssuedBefore(string? issued, DateTimeOffset until)
        {
            if (string.IsNullOrWhiteSpace(issued)) return false;
            var culture = CultureInfo.InvariantCulture;
            if (double.TryParse(issued, NumberStyles.Float, culture, out var milliseconds))
            {
                // Numbers above 1e11 are read as milliseconds: 1.7e12 becomes 1.7e9 seconds, while
                // 1.7e9 stays as seconds.
                var value = milliseconds > 1e11 ? milliseconds / 1000.0 : milliseconds;
                return IsTime(value) && value < until.ToUnixTimeSeconds();
            }
            // A date without an offset is read as UTC; anything unparsable returns false.
            return DateTimeOffset.TryParse(issued, culture, DateTimeStyles.AssumeUniversal, out var date)
                && date < until;
        }

        // ── The trial's word from the helper ──────────────────────────────

        bool AsksTrial => Status is LicenceStatus.Trial or LicenceStatus.TrialOver
            && TrialAccount == "trial-start" && !options.TestTrialOver && !options.TestTrial;

        /// <summary>
        /// Due 6 hours after the last confirmation, or at once if none, but never sooner than 5
        /// minutes after the last try. Example: confirmed at T, a failed try at T+6h+2m makes it
        /// due at T+6h+7m.
        /// </summary>
        public TimeSpan? TrialAskDueIn()
        {
            if (!AsksTrial || askingTrial) return null;
            var due = trialConfirmed is { } confirmed ? confirmed + TrialAskEvery : now();
            if (trialTried is { } tried && tried + RetryEvery > due)
                due = tried + RetryEvery;
            var left = due - now();
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }

        public async Task AskTrialIfDueAsync()
        {
            // Runs only when exactly due; null means not wanted or already asking.
            if (TrialAskDueIn() is not { } due || due != TimeSpan.Zero) return;
            // Set before the await so a second caller sees TrialAskDueIn return null and doesn't
            // ask twice.
            askingTrial = true;
            // Stamped before the call, so a failure backs off by RetryEvery.
            trialTried = now();
            var account = TrialAccount;
            try
            {
                // The earliest kept start, or null when none is kept.
                var start = Kept(account).Select(v => (double?)v).Min();
                var body = Array.Empty<byte>();
                var status = 0;
                try
                {
                    (status, body) = await Task.Run(() => server.AskTrialAsync(Device, start));
                }
                catch (Exception e)
                {
                    Log.Warn($"licence: trial: {e.Message}");
                }
                // A non-200 status or an answer not signed for this device leaves trialConfirmed
                // unchanged, so it is retried after RetryEvery.
                var parsed = status == 200 ? GrantVerifier.Parse(body) : null;
                var answer = parsed == null ? null : verifier.VerifyTrial(parsed, Device);
                if (answer == null)
                {
                    if (status == 200)
                        Log.Warn("licence: the helper's word on the free days isn't signed for this PC: ignored");
                    // Returning here still runs the finally block but skips Refresh.
                    return;
                }
                trialConfirmed = now();
                var kept = Kept(account).DefaultIfEmpty(answer.Start).Min();
                if (answer.Start < kept)
                    Log.Info("licence: the helper knows an earlier start of the free days: kept");
                // The start can only move earlier: local 1000 with the helper's start 900 and now
                // 5000 keeps 900. Taking the helper's now as well keeps the start from lying past
                // its time.
                Keep(Math.Min(Math.Min(answer.Start, answer.Now), kept), account);
                // Raising last-seen to the helper's time stops a wall clock set back from slowing
                // the trial.
                if (answer.Now > Kept("last-seen").DefaultIfEmpty(0d).Max())
                    Keep(answer.Now, "last-seen");
            }
            finally
            {
                askingTrial = false;
            }
            Refresh();
        }

        // ── Activating and deactivating ───────────────────────────────────

        public async Task ActivateAsync(string typed)
        {
            var code = LicenceCode.Normalized(typed);
            // Ignored while another operation or a move runs, or when normalizing leaves nothing.
            if (Working || moving || code.Length == 0) return;
            if (distrusted)
            {
                Log.Warn("licence: Needle's files aren't all signed as Needle.exe is: no code put in this run");
                Problem = LicenceProblem.Server;
                Changed?.Invoke();
                return;
            }
            Problem = null;
            Working = true;
            Changed?.Invoke();
            // When the pending unverified grant is for this code on the earlier id, the activation
            // asks to move that seat instead of taking a new one.
            var old = rebind is { } other && other.Code == code && other.Device == OldDevice ? OldDevice : null;
            var (status, body) = await ActivateHereAsync(code, old);
            Working = false;
            if (status == 200)
            {
                var parsed = GrantVerifier.Parse(body);
                // The answer counts only if it verifies for this device and carries the code
                // typed.
                if (parsed != null && verifier.Verify(parsed, Device)?.Code == code)
                {
                    try
                    {
                        vault.Save(GrantVerifier.Serialize(parsed));
                        // Marking it checked now makes the first weekly check come a week later.
                        SetChecked(now());
                        PendingCode = null;
                        rebindRefused = false;
                        Refresh();
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"licence: the answer couldn't be kept: {e.Message}");
                        // The grant wasn't saved, so status stays as it was and a server problem
                        // is shown.
                        Problem = LicenceProblem.Server;
                    }
                }
                else Problem = LicenceProblem.Server;
            }
            else Problem = ProblemFor(status, body);
            Changed?.Invoke();
        }

        public async Task DeactivateAsync()
        {
            // Needs an activated grant and no other work in progress.
            if (Working || moving || Status != LicenceStatus.Activated || Code is not { } code) return;
            Problem = null;
            Working = true;
            Changed?.Invoke();
            var old = OldDevice;
            // A seat still recorded as held on the earlier id is freed first. If that fails the
            // operation stops there with the problem and keeps the grant.
            if (old != null && grantDevice != old && OldSeatHeld)
            {
                var (oldStatus, oldBody) = await Ask("deactivate", code, old);
                // 404 and 410 mean the seat is already gone, which counts as freed.
                if (oldStatus is 200 or 404 or 410) Keep(0, OldSeatAccount);
                else
                {
                    Working = false;
                    Problem = ProblemFor(oldStatus, oldBody);
                    Changed?.Invoke();
                    return;
                }
            }
            // Deactivates the id the grant was issued to, which may be the earlier one.
            var (status, body) = await Ask("deactivate", code, grantDevice ?? Device);
            Working = false;
            if (status is 200 or 404 or 410)
            {
                if (grantDevice == OldDevice) Keep(0, OldSeatAccount);
                // Removes the grant and refreshes, with TrialOver suppressed.
                Forget();
            }
            else Problem = ProblemFor(status, body);
            Changed?.Invoke();
        }

        // ── The weekly contact ────────────────────────────────────────────

        public static readonly TimeSpan CheckEvery = TimeSpan.FromDays(7);
        /// <summary>How long a grant may run without a confirmed check.</summary>
        public static readonly TimeSpan OfflineLifetime = TimeSpan.FromDays(90);
        /// <summary>The wait between failed tries.</summary>
        public static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan TrialAskEvery = TimeSpan.FromHours(6);
        /// <summary>
        /// A grant for the earlier id counts only if it was issued before this moment.
        /// </summary>
        public static readonly DateTimeOffset OldDeviceUntil
            = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        /// <summary>
        /// Checks and moves wait this long after start-up.
        /// </summary>
        public static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(20);
        public static readonly TimeSpan MoveRetryEvery = TimeSpan.FromHours(1);

        /// <summary>
        /// A check time more than a day ahead is dropped as damaged and logged once; with nothing
        /// left the result is MinValue, which makes the check due.
        /// </summary>
        DateTimeOffset LastChecked()
        {
            var limit = Secs(now()) + TimeSpan.FromDays(1).TotalSeconds;
            var stored = Kept("license-checked").ToList();
            var plausible = stored.Where(v => v <= limit).ToList();
            if (plausible.Count < stored.Count && !toldFutureCheck)
            {
                toldFutureCheck = true;
                Log.Warn("licence: the last check is kept as later than tomorrow: dropped, the check is due");
            }
            var last = plausible.DefaultIfEmpty(0d).Max();
            // The negated comparison also catches NaN.
            if (!(last > 0)) return DateTimeOffset.MinValue;
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(last * 1000));
        }

        void SetChecked(DateTimeOffset at) => Keep(Secs(at), "license-checked");

        /// <summary>
        /// Never checked counts as not expired. Both the guarded clock and the raw clock must be
        /// more than 90 days past the check, so a last-seen kept far ahead can't expire a grant by
        /// itself.
        /// </summary>
        bool OfflineExpired()
        {
            var last = LastChecked();
            if (last == DateTimeOffset.MinValue) return false;
            return Clock() - last > OfflineLifetime && now() - last > OfflineLifetime;
        }

        /// <summary>The wait until the next check or move; null when there's none.</summary>
        public TimeSpan? CheckDueIn()
        {
            // Null unless activated; otherwise the sooner of the weekly check and a pending move.
            if (WeeklyDueIn() is not { } weekly) return null;
            if (MoveDueIn() is { } move && move < weekly) return move;
            return weekly;
        }

        TimeSpan? WeeklyDueIn()
        {
            if (Status != LicenceStatus.Activated) return null;
            var last = LastChecked();
            // Due a week after the last check, or at once if none, then pushed out by the retry
            // wait and the first-check delay.
            var since = last == DateTimeOffset.MinValue ? TimeSpan.Zero : last + CheckEvery - now();
            if (lastTry is { } tried && tried + RetryEvery - now() > since) since = tried + RetryEvery - now();
            var first = UntilFirstCheck();
            if (first > since) since = first;
            // After the helper stopped knowing the earlier id, the check waits for the move
            // instead of asking again about that id.
            if (checkLostOldId && grantDevice == OldDevice && MoveDueIn() is { } move && move > since)
                since = move;
            return since > TimeSpan.Zero ? since : TimeSpan.Zero;
        }

        /// <summary>
        /// Clamped to 0..FirstCheck, so a wall clock set back can't stretch the delay.
        /// </summary>
        TimeSpan UntilFirstCheck()
        {
            var left = started + FirstCheck - now();
            return left <= TimeSpan.Zero ? TimeSpan.Zero
                : left > FirstCheck ? FirstCheck : left;
        }

        public async Task CheckAgainIfDueAsync()
        {
            if (Status != LicenceStatus.Activated || Working || Code is not { } code) return;
            // The move runs first because it can change the grant's device or remove the grant.
            await MoveIfDueAsync(code);
            // Checked again because the move may have changed status or started work.
            if (Status != LicenceStatus.Activated || Working || WeeklyDueIn() is not { } f
                || f != TimeSpan.Zero) return;
            lastTry = now();
            var device = grantDevice ?? Device;
            // A fresh nonce per check must appear in the signed answer, so an old answer can't be
            // replayed.
            var nonce = RandomNumberGenerator.GetHexString(32, true);
            var (status, body) = await Ask("check", () => server.AskCheckAsync(code, device, nonce));
            if (status == 200)
            {
                var parsed = GrantVerifier.Parse(body);
                if (parsed != null && verifier.VerifyCheck(parsed, code, device, nonce) != null)
                    SetChecked(now());
                else
                    Log.Warn("licence: the check's answer isn't the helper's signed word for this question; taken as no answer");
            }
            else if (status == 404 && device == OldDevice)
            {
                // The helper no longer knows the earlier id, so the grant has to move.
                checkLostOldId = true;
                if (MoveWaitsUntil() != null)
                    Log.Info("licence: the check doesn't know the old id; the move was refused and waits its week, the check with it");
                else
                {
                    Log.Info("licence: the check doesn't know the old id; the move is asked again");
                    // Clearing the retry stamp and the stored wait makes the move due now.
                    moveTried = null;
                    Keep(0, MoveAfterAccount);
                    await MoveIfDueAsync(code);
                }
            }
            else if (status is 404 or 410)
                Forget();
        }

        // ── Moving a code to this PC's new id ─────────────────────────────

        bool OldSeatHeld => Kept(OldSeatAccount).Any(v => v > 0);

        /// <summary>
        /// A move is wanted while the grant is on the earlier id, or it is on this id but the
        /// earlier seat hasn't been freed.
        /// </summary>
        bool MoveWanted => Status == LicenceStatus.Activated && OldDevice != null && !distrusted
            && (grantDevice == OldDevice || grantDevice == Device && OldSeatHeld);

        public TimeSpan? MoveDueIn()
        {
            if (!MoveWanted || moving) return null;
            // Due after the first-check delay, an hour after the last try, and, while still on the
            // earlier id, not before the stored wait.
            var due = now() + UntilFirstCheck();
            if (moveTried is { } tried && tried + MoveRetryEvery > due)
                due = tried + MoveRetryEvery;
            if (grantDevice == OldDevice && MoveWaitsUntil() is { } waits && waits > due)
                due = waits;
            var left = due - now();
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }

        /// <summary>
        /// A stored wait counts only if it lies within the next week; one already past or further
        /// out is ignored.
        /// </summary>
        DateTimeOffset? MoveWaitsUntil()
        {
            var after = Kept(MoveAfterAccount).DefaultIfEmpty(0d).Max();
            if (after > 0)
            {
                var until = FromSecs(after);
                if (until > now() && until <= now() + CheckEvery) return until;
            }
            return null;
        }

        /// <summary>
        /// Phase one moves the grant to this id; phase two frees the earlier id's seat. Both can
        /// run in one call, because phase one's Refresh sets grantDevice to Device.
        /// </summary>
        async Task MoveIfDueAsync(string code)
        {
            if (MoveDueIn() is not { } due || due != TimeSpan.Zero || OldDevice is not { } old) return;
            // moving blocks activation, deactivation and rebinding while the move runs.
            moving = true;
            moveTried = now();
            try
            {
                if (grantDevice == old)
                {
                    var (status, body) = await ActivateHereAsync(code, old);
                    // The helper no longer has the code, so the grant and the old-seat mark are
                    // removed.
                    if (status is 404 or 410)
                    {
                        Log.Info($"licence: moving the code: the helper says {status}; the code is taken off");
                        Keep(0, OldSeatAccount);
                        Forget();
                        return;
                    }
                    if (status != 200)
                    {
                        // 409 (seats full) stores a one-week wait; other failures fall back to the
                        // hourly retry.
                        if (status == 409) Keep(Secs(now() + CheckEvery), MoveAfterAccount);
                        if (IsOtherApp(status, body))
                        {
                            Log.Info("licence: moving the code to this PC's new id: the helper says it's a code for Needle for Mac; the old id keeps it, tried again in a week");
                            return;
                        }
                        Log.Info("licence: moving the code to this PC's new id: " + Said(status)
                            + "; tried again " + (status == 409 ? "in a week" : "in an hour"));
                        return;
                    }
                    var parsed = GrantVerifier.Parse(body);
                    if (parsed == null || verifier.Verify(parsed, Device)?.Code != code)
                    {
                        Log.Warn("licence: moving the code: the answer isn't signed for this PC's new id; tried again later");
                        return;
                    }
                    // If saving fails the grant stays on the earlier id, and the move is retried
                    // an hour later.
                    try { vault.Save(GrantVerifier.Serialize(parsed)); }
                    catch (Exception e)
                    {
                        Log.Warn($"licence: moving the code: the answer couldn't be kept: {e.Message}");
                        return;
                    }
                    Keep(0, MoveAfterAccount);
                    SetChecked(now());
                    Log.Info("licence: the code moved to this PC's new id");
                    Refresh();
                }
                // Reached after a successful move in phase one or on a later call.
                if (grantDevice == Device && OldSeatHeld)
                {
                    var (status, _) = await Ask("deactivate", code, old);
                    if (status is 200 or 404 or 410)
                    {
                        Keep(0, OldSeatAccount);
                        // Clearing the stamp lets a later move check run without the hourly wait.
                        moveTried = null;
                        Log.Info("licence: the old id's seat is free");
                        return;
                    }
                    Log.Info("licence: freeing the old id's seat: " + Said(status) + "; tried again in an hour");
                }
            }
            finally
            {
                moving = false;
            }
        }

        /// <summary>
        /// A code whose rebind was refused, so the code window can offer it; cleared once a grant
        /// for it is saved.
        /// </summary>
        public string? PendingCode { get; private set; }

        bool distrusted;
        bool toldDamagedStart;
        bool toldFutureCheck;
        bool toldOldGrantRefused;
        (double wall, long ticks)? lastClock;
        /// <summary>
        /// Exclusive upper limit for kept times; larger values are treated as damaged.
        /// </summary>
        const double MaxKept = 3.250368e10;
        bool toldForgedNumber;
        DateTimeOffset? trialConfirmed;
        DateTimeOffset? trialTried;
        bool askingTrial;
        bool checkLostOldId;
        const string OldSeatAccount = "old-seat";
        /// <summary>
        /// Holds the time in seconds before which the move isn't retried; 0 means no wait.
        /// </summary>
        const string MoveAfterAccount = "move-after";

        DateTimeOffset? moveTried;
        bool moving;
        /// <summary>
        /// A saved grant for another id whose code may be re-activated here; null when there is
        /// none.
        /// </summary>
        Grant? rebind;
        DateTimeOffset? rebindTried;
        /// <summary>
        /// True during a rebind, which holds off TrialOver in Refresh.
        /// </summary>
        bool rebinding;
        /// <summary>
        /// Set on a 409, which stops further rebinds in this run.
        /// </summary>
        bool rebindRefused;

        /// <summary>
        /// With an earlier id: mark its seat held and ask to move it; a success clears the mark.
        /// Any answer but 404/405 is final. Otherwise activate here; on a plain 409, free the
        /// earlier seat and activate again. If that still fails, retake the earlier seat.
        /// </summary>
        async Task<(int Status, byte[] Body)> ActivateHereAsync(string code, string? old)
        {
            if (old != null)
            {
                Keep(1, OldSeatAccount);
                var moved = await Ask("move", () => server.AskMoveAsync(code, old, Device));
                if (moved.Status == 200) Keep(0, OldSeatAccount);
                // 404 or 405 from the move request falls through to a plain activation.
                if (moved.Status is not (404 or 405)) return moved;
            }
            var answer = await Ask("activate", code, Device);
            if (answer.Status != 409 || old == null || IsOtherApp(answer.Status, answer.Body)) return answer;
            var freed = (await Ask("deactivate", code, old)).Status;
            if (freed is not (200 or 404 or 410))
                return (freed == 409 ? 0 : freed, Array.Empty<byte>());
            Keep(0, OldSeatAccount);
            answer = await Ask("activate", code, Device);
            if (answer.Status is 200 or 404 or 410) return answer;
            // Marked held again before retaking the earlier seat, which keeps it freeable later.
            Keep(1, OldSeatAccount);
            var back = (await Ask("activate", code, old)).Status;
            if (back != 200)
                Log.Warn($"licence: the old id's seat couldn't be taken back ({Said(back)})");
            return answer;
        }

        /// <summary>
        /// Null with no rebind, after a refusal, during other work, or once activated; the first
        /// attempt is due at once and later ones hourly.
        /// </summary>
        public TimeSpan? RebindDueIn()
        {
            if (rebind == null || rebindRefused || moving || Working || distrusted
                || Status == LicenceStatus.Activated) return null;
            if (rebindTried is not { } tried) return TimeSpan.Zero;
            var left = tried + MoveRetryEvery - now();
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }

        public async Task RebindIfDueAsync()
        {
            if (RebindDueIn() is not { } due || due != TimeSpan.Zero || rebind is not { } other) return;
            // Setting moving too blocks activation, deactivation and moves; rebinding holds off
            // TrialOver.
            rebinding = moving = true;
            rebindTried = now();
            var code = other.Code;
            try
            {
                // The earlier id is passed only when the kept grant belongs to it, so its seat is
                // moved or freed.
                var (status, body) = await ActivateHereAsync(code, other.Device == OldDevice ? OldDevice : null);
                if (status == 200 && GrantVerifier.Parse(body) is { } parsed
                    && verifier.Verify(parsed, Device)?.Code == code)
                {
                    try
                    {
                        vault.Save(GrantVerifier.Serialize(parsed));
                        SetChecked(now());
                        PendingCode = null;
                        Log.Info("licence: the code kept for another id is on this PC's id now");
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"licence: the code kept for another id: the answer couldn't be kept: {e.Message}");
                    }
                }
                else if (status == 409)
                {
                    // All seats taken, or a code for another product: not retried this run; the
                    // code is kept for the window.
                    rebindRefused = true;
                    PendingCode = code;
                    Problem = ProblemFor(status, body);
                    Log.Info(Problem == LicenceProblem.MacCode
                        ? "licence: the code kept for another id: the helper says it's a code for Needle for Mac; kept, the code window says so"
                        : "licence: the code kept for another id: all its seats are taken; the code window offers it");
                }
                else if (status is 404 or 410)
                {
                    Log.Info($"licence: the code kept for another id: the helper says {status}; it's taken off");
                    // The helper no longer has the code, so the saved grant is dropped.
                    try { vault.Remove(); }
                    catch (Exception e)
                    {
                        Log.Warn($"licence: {e.Message}");
                    }
                    if (other.Device == OldDevice) Keep(0, OldSeatAccount);
                }
                else
                    Log.Info("licence: the code kept for another id: " + Said(status) + "; tried again in an hour");
            }
            finally
            {
                rebinding = moving = false;
            }
            // A saved grant now verifies and gives Activated; otherwise TrialOver can fire now,
            // since rebindTried is set.
            Refresh();
            Changed?.Invoke();
        }

        /// <summary>
        /// Status 0 stands for a request that threw.
        /// </summary>
        static string Said(int status) => status != 0
            ? status.ToString(CultureInfo.InvariantCulture) : "no answer";

        static DateTimeOffset FromSecs(double secs) => DateTimeOffset.FromUnixTimeMilliseconds((long)(secs * 1000));

        void Forget()
        {
            try { vault.Remove(); }
            catch (Exception e)
            {
                Log.Warn($"licence: {e.Message}");
            }
            toldTrialOver = true;
            Refresh();
        }

        Task<(int Status, byte[] Body)> Ask(string action, string code, string device) =>
            Ask(action, () => server.AskAsync(action, code, device));

        /// <summary>
        /// Runs on the thread pool; any exception is logged and returned as status 0, which
        /// ProblemFor maps to Offline.
        /// </summary>
        static async Task<(int Status, byte[] Body)> Ask(string action, Func<Task<(int Status, byte[] Body)>> question)
        {
            try
            {
                return await Task.Run(question);
            }
            catch (Exception e)
            {
                Log.Warn($"licence: {action}: {e.Message}");
                return (0, Array.Empty<byte>());
            }
        }

        /// <summary>
        /// Unlisted statuses map to a server problem.
        /// </summary>
        public static LicenceProblem ProblemFor(int status) => status switch
        {
            404 => LicenceProblem.WrongCode,
            409 => LicenceProblem.TooManyDevices,
            410 => LicenceProblem.Refunded,
            0 => LicenceProblem.Offline,
            _ => LicenceProblem.Server,
        };

        public static LicenceProblem ProblemFor(int status, byte[] body) =>
            IsOtherApp(status, body) ? LicenceProblem.MacCode : ProblemFor(status);

        public static bool IsOtherApp(int status, byte[]? body)
        {
            // Only a 409 with a non-empty JSON body whose error is "product" counts; a body that
            // doesn't deserialize returns false.
            if (status != 409 || body == null || body.Length <= 0) return false;
            try
            {
                var refusal = JsonSerializer.Deserialize(body, LicenceJson.Default.HelperRefusal);
                return refusal != null && refusal.Error == "product";
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
                return false;
            }
        }
    }
}
