namespace Needle.Wallpapers;

/// <summary>
/// What the span pass did to the image application's state.
/// </summary>
public enum SpanOutcome
{
    /// <summary>Nothing needed doing.</summary>
    Nothing,

    /// <summary>The pictures were placed and the application switched to span.</summary>
    Spanned,

    /// <summary>The remembered state was put back.</summary>
    Restored,

    /// <summary>A picture could not be produced.</summary>
    Tripped,

    /// <summary>The application knocked us over.</summary>
    ChangedOutside,

    /// <summary>The system has not settled; try again shortly.</summary>
    NotYet,
}
