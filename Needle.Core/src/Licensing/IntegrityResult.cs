namespace Needle.Licensing;

/// <summary>How the release's own integrity check turns out.</summary>
public enum IntegrityResult
{
    /// <summary>
    /// No manifest was found, distinct from one that is present but fails.
    /// </summary>
    NoManifest,
    Ok,
    BadSignature,
    Mismatch,
    Unreadable,
}
