/*
 * Holds two Base64 public keys as constants, one for releases and one for the helper.
 */
namespace Needle.Licensing;

internal static class ReleaseKeys
{
    internal const string ReleasePublicKey = "YSEd/l7o+EZRaw2y3ZPrmLM4THYKkhlGKb0flD5N+yk=";
    internal const string HelperPublicKey = "OIOX0Kpx6mNkrGVxr6K/ZWerRZW/QK43LtNyjWn9x8g=";
}
