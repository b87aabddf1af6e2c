using System.Text.Json.Serialization;

namespace Needle.Licensing;

/// <summary>A licence grant: the code, the device it is bound to, and when it was issued.</summary>
public sealed record Grant(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("device")] string Device,
    [property: JsonPropertyName("issued")] string Issued);

/// <summary>
/// A <see cref="Grant"/> as it travels: the payload and its signature, kept
/// nested rather than flattened so the signed bytes are carried exactly as
/// they were signed.
/// </summary>
public sealed record SignedGrant(
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("signature")] string Signature);
