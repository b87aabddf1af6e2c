using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Needle.Licensing;

/// <summary>checks what the shop wrote. the public half lives here on purpose.
/// there is nothing in it to steal. both helpers and the website run this code.</summary>
public sealed class GrantVerifier
{
    public const string HelperKey = "OIOX0Kpx6mNkrGVxr6K/ZWerRZW/QK43LtNyjWn9x8g=";

    public static readonly GrantVerifier Helper = new(Convert.FromBase64String(HelperKey));

    private readonly byte[] pub;
    public GrantVerifier(byte[] publicKey) => pub = publicKey; // 32 bytes

    /// <summary>the software knows this device's own id. signature, then code, then device.</summary>
    public Grant? Verify(SignedGrant signed, string device)
    {
        var grant = VerifyAnyDevice(signed);
        // The signature is checked before the device, so a changed device field cannot pass.
        return grant is not null && grant.Device == device ? grant : null;
    }

    /// <summary>a helper already checked the device before it sent this. only the signature counts here.</summary>
    public Grant? VerifyAnyDevice(SignedGrant signed)
    {
        try
        {
            var payload = Payload(signed);
            if (payload is null) return null;
            var grant = JsonSerializer.Deserialize(payload, LicenceJson.Default.Grant);
            // A grant missing its code, its device or its issue time is rejected, even when the
            // signature holds.
            return grant is { Code: { Length: > 0 }, Device: { Length: > 0 }, Issued: not null } ? grant : null;
        }                                                                                     // a date in the past is not a broken grant.
        catch (JsonException) { return null; }
    }

    /// <summary>a trial the shop counts. nothing else.</summary>
    public TrialAnswer? VerifyTrial(SignedGrant signed, string device)
    {
        try
        {
            var payload = Payload(signed);
            if (payload is null) return null;
            var answer = JsonSerializer.Deserialize(payload, LicenceJson.Default.TrialAnswer);
            // Both times must pass Licence.IsTime; a trial for another device is dropped like a
            // bad signature.
            return answer is { Kind: "trial" } && answer.Device == device && Licence.IsTime(answer.Start) && Licence.IsTime(answer.Now) ? answer : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>a reply to your own asking. its signature, its code, this device, the nonce you sent.</summary>
    public CheckAnswer? VerifyCheck(SignedGrant signed, string code, string device, string nonce)
    {
        try
        {
            var payload = Payload(signed);
            if (payload is null) return null;
            var answer = JsonSerializer.Deserialize(payload, LicenceJson.Default.CheckAnswer);
            return answer is { Kind: "check" } && answer.Code == code && answer.Device == device
                && string.Equals(answer.Nonce, nonce, StringComparison.Ordinal) && answer.Now > 0 && Licence.IsTime(answer.Now)
                ? answer : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>the exact bytes that were signed, back again.</summary>
    private byte[]? Payload(SignedGrant signed)
    {
        try
        {
            var msg = Convert.FromBase64String(signed.Payload);
            var sig = Convert.FromBase64String(signed.Signature);
            // Ed25519 keys are 32 bytes and signatures 64; any other length is treated as an
            // unsigned answer instead of reaching the signer.
            if (pub.Length != 32 || sig.Length != 64) return null;

            var v = new Ed25519Signer();
            v.Init(false, new Ed25519PublicKeyParameters(pub, 0));
            v.BlockUpdate(msg, 0, msg.Length);
            // Only bytes whose signature matches are returned, so every Deserialize above reads
            // signed content or nothing.
            return v.VerifySignature(sig) ? msg : null;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException) // base64, or key bytes that are not the key.
        {
            return null; // an answer we cannot read is no answer.
        }
    }

    /// <summary>the helper keeps the grant as it came and hands it on, never as an object, so no number is
    /// turned into another on the way through.</summary>
    public static SignedGrant? Parse(byte[] json)
    {
        // Malformed JSON gives null rather than throwing, matching the verifiers.
        try { return JsonSerializer.Deserialize(json, LicenceJson.Default.SignedGrant); }
        catch (JsonException) { return null; }
    }

    public static byte[] Serialize(SignedGrant signed) => JsonSerializer.SerializeToUtf8Bytes(signed, LicenceJson.Default.SignedGrant);
}
