using System.Text.Json;

namespace Needle.Licensing;

/// <summary>
/// Decides whether a stored grant covers this machine. Bytes that are not a signed grant
/// are answered with nothing, never with a grant; <see cref="HasValidGrant"/> and
/// <see cref="IsSignedGrant"/> share the one verification path.
/// </summary>
public static partial class GrantGate
{
    /// <summary>
    /// True when <paramref name="vaultBlob"/> is a signed grant naming this device — or, but
    /// only for a grant issued before <paramref name="oldDeviceUntil"/>, naming the previous
    /// device.
    /// </summary>
    public static bool HasValidGrant(
        byte[]? vaultBlob, byte[]? helperPublicKey,
        string? device, string? oldDevice, DateTimeOffset oldDeviceUntil)
    {
        // A blob that is not a signed grant ends here, so neither device is ever compared against
        // unverified bytes.
        if (Grant(vaultBlob, helperPublicKey) is not { } grant) return false;
        var (granted, issued) = grant;
        // An exact, case-sensitive match on the current device needs no date check; a null device
        // matches only a grant that names no device.
        if (granted == device) return true;

        // The previous device still counts, but only for a grant issued before the cut-off.
        return oldDevice is not null
            && granted == oldDevice
            && Licence.IssuedBefore(issued, until: oldDeviceUntil);
    }

    /// <summary>
    /// True when <paramref name="blob"/> opens as a grant the helper signed at all. What it
    /// names is not this check's to say — that needs the device present, and is
    /// <see cref="HasValidGrant"/>'s.
    /// </summary>
    public static bool IsSignedGrant(byte[]? blob, byte[]? helperPublicKey)
        => Grant(blob, helperPublicKey) is not null;
}

/// <summary>
/// Tags that bind a stored licence number to the account it is stored under, so that an
/// edited value can be detected.
/// </summary>
internal static class ProtectedNumber
{
    /// <summary>
    /// Where the tag for one account is stored, relative to the account itself.
    /// </summary>
    internal static string TagAccount(string account) => account + "#mac";

    /// <summary>
    /// The first six bytes of HMAC-SHA256 over <c>{account}={value:R}</c>, using the
    /// round-trip invariant form of the number, as a whole number.
    /// </summary>
    internal static double Tag(byte[] key, string account, double value)
    {
        // The value is written in round-trip invariant form, so 0.1 and a number that only prints
        // like 0.1 yield different tags.
        var digest = new System.Security.Cryptography.HMACSHA256(key)
            .ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                account + "=" + value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));

        // Six bytes fit exactly in a double, which holds any whole number under 2^53.
        long tag = 0;
        // Big-endian fold of the first six digest bytes, so the result is below 2^48, for example
        // bytes 01 00 00 00 00 02 give 2^40 + 2.
        for (var i = 0; i < 6; i++) tag = (tag << 8) | digest[i];
        return tag;
    }

    /// <summary>
    /// Whether <paramref name="tag"/> is the tag <paramref name="key"/> computes for
    /// <paramref name="account"/> and <paramref name="value"/>.
    /// </summary>
    internal static bool Matches(byte[] key, string account, double value, double tag)
        => Tag(key, account, value) == tag;
}
