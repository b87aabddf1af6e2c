/*
 * Pairs a signature verdict with its signer, which may be absent.
 */
namespace Needle.Licensing;

public sealed record SignatureCheck( SignatureVerdict Verdict, SignedBuild.Signer? Signer = null );
