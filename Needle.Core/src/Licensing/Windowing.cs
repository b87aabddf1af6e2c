using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Needle.Licensing;

/// <summary>
/// Ed25519 signature verification via BouncyCastle. Verify only, with public keys only.
/// </summary>
internal static class Ed25519Check
{
    /// <returns>True for a 32-byte key and a valid 64-byte signature; false for everything else.</returns>
    internal static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        try
        {
            // Wrong sizes are rejected before BouncyCastle sees them, so they give false rather
            // than throwing.
            if (publicKey.Length != 32 || signature.Length != 64) return false;
            var v = new Ed25519Signer();
            v.Init(false, new Ed25519PublicKeyParameters(publicKey));
            v.BlockUpdate(message, 0, message.Length);
            return v.VerifySignature(signature);
        }
        catch (FormatException) { return false; }
        catch (ArgumentException) { return false; }
    }
}
