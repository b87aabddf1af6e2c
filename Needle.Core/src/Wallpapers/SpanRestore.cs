namespace Needle.Wallpapers;

/// <summary>
/// How the remembered state set up before the pass, for the event the run writes.
/// </summary>
public enum SpanRestore
{
    /// <summary>There was nothing remembered to put back.</summary>
    NothingKept,

    /// <summary>It was put back.</summary>
    Restored,

    /// <summary>We would not, because the system had been changed since we placed those pictures.</summary>
    LeftAsIs,

    /// <summary>Putting it back was refused.</summary>
    Failed,
}
