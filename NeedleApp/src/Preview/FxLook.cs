using System.Collections.Generic;
using Needle.Desktop;
using Needle.Rendering;
using Needle.Weather;

namespace Needle.App.Preview;

/// <summary>What the effects panels draw over one display: its rect, scale, whether it is the primary monitor, and the
/// picture it shows (the spanned or that display's own copy).</summary>
internal sealed record FxMonitor(FxRect Bounds, double Scale, bool Main, Artwork? Picture, bool Covered = true);

/// <summary>One frame of the desktop wallpaper as the Effects tab sees it.</summary>
internal sealed record FxLook(IReadOnlyList<FxMonitor> Monitors, Artwork? SpanPicture, bool Span, bool Parallax, double Amount, Precip? Weather = null);
