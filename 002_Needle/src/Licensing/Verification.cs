namespace Needle.Licensing;

internal enum IntegrityResult { NoManifest, Ok, BadSignature, Mismatch, Unreadable }

/// <summary>The public keys release manifests and the helper are checked against.</summary>
internal static class ReleaseKeys
{
    /// <summary>
    /// Base64 public keys, kept as given; changing one rejects everything signed with the other
    /// key.
    /// </summary>
    internal const string ReleasePublicKey = "YSEd/l7o+EZRaw2y3ZPrmLM4THYKkhlGKb0flD5N+yk=";
    internal const string HelperPublicKey = "OIOX0Kpx6mNkrGVxr6K/ZWerRZW/QK43LtNyjWn9x8g=";
}

/// <summary>Whether the key chained to a real payment — "21 uses left" on a lapsed copy has to mean that.</summary>
public enum SignatureVerdict { Signed, Unchained, NotSigned, Unknown }

/// <summary>
/// Which trial banner to show, if any.
/// </summary>
public enum TrialBannerKind { None, Trial, Over }

/// <summary>Change 11 — what the streak ledger offers to say this launch.</summary>
public enum TrialNoticeKind { None, Offer, Over, Sale }
