namespace Needle.Licensing;

public static partial class GrantGate
{
    /// <summary>
    /// The device and issue time a stored grant names, when the blob is a grant the helper's key signed;
    /// null for anything else. The check is <see cref="GrantVerifier"/>'s own, signature first.
    /// </summary>
    static (string Device, string Issued)? Grant(byte[]? blob, byte[]? helperPublicKey)
        => blob is null || helperPublicKey is null || GrantVerifier.Parse(blob) is not { } signed
            || new GrantVerifier(helperPublicKey).VerifyAnyDevice(signed) is not { } grant
            ? null : (grant.Device, grant.Issued);
}
