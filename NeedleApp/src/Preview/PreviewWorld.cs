using Needle.Media;
using Needle.Rendering;
using Needle.Settings;
using Needle.Weather;

namespace Needle.App.Preview;

/// <summary>
/// One frame's worth of synthetic application state: settings and the "radio context"
/// (track / art / licence / forecast / live availability).
///
/// All reference members are nullable so a test can pass null for any input the composition
/// under test is expected to handle gracefully.
/// </summary>
internal sealed record PreviewWorld(
    NeedleSettings? Settings,
    Track? Track,
    Artwork? Art,
    string? Licence,
    Forecast? Forecast,
    bool LiveCan);
