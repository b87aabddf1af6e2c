using Needle.Media;
using Needle.Updates;

namespace Needle.Ipc;

// The current track, the position it holds, and when this reading was taken
public sealed record TrackState(Track Track, double Position, long AtUnixMs, string ArtworkKey);

// What an update check is doing, with download progress and the last check time
public sealed record UpdateState(
    string Phase,
    string Current,
    NeedleRelease? Release,
    long Received,
    long Total,
    string Problem,
    long? LastCheckedMs,
    bool AutoCheck);

// Where the user stands with the licence
public sealed record LicenceState(
    string Status,
    int DaysLeft,
    string Code = null,
    string Problem = null,
    bool Working = false,
    long? TrialEndsMs = null,
    string Grant = null);
