/*
 * Lists the integrity check outcomes. NoManifest is zero, so it is the default value.
 */
namespace Needle.Licensing;

internal enum IntegrityResult
{
    NoManifest = 0,
    Ok = 1,
    BadSignature = 2,
    Mismatch = 3,
    Unreadable = 4,
}
