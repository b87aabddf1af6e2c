using System.Net;

namespace Needle.Updates;

/// <summary>
/// How a download that failed is tried again: which failures are worth it, how long to wait, and
/// what a server's answer to a resumed request means for the part file in hand.
/// </summary>
public static class DownloadRetry
{
    /// <summary>What to do with the answer.</summary>
    public enum Step { Whole, Resume, Complete, Restart, Stop }

    /// <summary>No data for this long ends the request.</summary>
    public static readonly TimeSpan Stall = TimeSpan.FromSeconds(30);

    /// <summary>2 s before the second try, doubling after, at most a minute.</summary>
    public static TimeSpan Wait(int attempt) => TimeSpan.FromSeconds(Math.Min(60, 2 * Math.Pow(2, Math.Max(attempt, 1) - 1)));

    /// <summary>Whether the failure may pass: the connection, a stall, or a server that is busy or failing.</summary>
    public static bool Again(Exception error) => error switch
    {
        HttpRequestException { StatusCode: null } => true,
        HttpRequestException { StatusCode: { } status } => (int)status >= 500 || status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests,
        TimeoutException or IOException => true,
        _ => false,
    };

    /// <summary>The step for an answer, given where the range sent starts, the whole length, and the bytes in hand.</summary>
    public static Step Answer(int status, long? from, long? length, long have) => status switch
    {
        200 => Step.Whole,
        206 => from == have ? Step.Resume : Step.Restart,
        416 => have > 0 && length == have ? Step.Complete : Step.Restart,
        _ => Step.Stop,
    };
}
