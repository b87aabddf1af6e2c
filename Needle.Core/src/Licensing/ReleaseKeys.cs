namespace Needle.Licensing;

/// <summary>The two parts' public keys - the release's identity and the helper's
/// own.</summary>
internal static class ReleaseKeys
{
    /// <summary>
    /// Base64 public keys; changing either breaks checks against what they verify.
    /// </summary>
    internal const string ReleasePublicKey = "YSEd/l7o+EZRaw2y3ZPrmLM4THYKkhlGKb0flD5N+yk=";
    internal const string HelperPublicKey = "OIOX0Kpx6mNkrGVxr6K/ZWerRZW/QK43LtNyjWn9x8g=";
}
