using System;
using System.Globalization;

namespace Needle.Lock;

/// Counts refused attempts to change the lock screen picture; once a change took, refusals no longer count.
public sealed class LockPictureRefusal
{
    public const string Key = "lockScreenPictureRefused";

    public const string TookKey = "lockScreenPictureTook";

    /// The number of consecutive refusals that SaidNo reports.
    public const int Limit = 2;

    private int saidNo;
    private bool took;

    /// <summary>
    /// When a change took, here or earlier, the count stays put and false is returned. Otherwise
    /// the count goes up, and true comes back only on the Limit-th refusal, not on later ones.
    /// </summary>
    public bool SaidNo(bool tookHere = false) => took | tookHere ? false : ++saidNo == Limit;
    public void Took() { took = true; saidNo = 0; }

    public static string ValueFor(int build, string needle) => string.Create(CultureInfo.InvariantCulture, $"{build}/{needle}");

    public static string Here => ValueFor(Environment.OSVersion.Version.Build, NeedleIdentity.Version);

    /// <summary>
    /// A missing stored value never holds, even when compared against null.
    /// </summary>
    public static bool Holds(string kept, string here) => kept != null && kept == here;

    /// <summary>
    /// This accepts only these two result codes as refusals.
    /// </summary>
    public static bool IsRefusal(int hresult) => hresult == unchecked((int)0x80070005) || hresult == unchecked((int)0x80073D54);
}
