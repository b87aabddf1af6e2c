namespace Needle.Lock;

/// Where the lock screen places its card, vinyl, cover and lyrics, and how visible each is.
public sealed record LockPlacement(
    bool Bare,
    double CardCenterX, double CardTop, double CardWidth, double CardHeight,
    double CardScale, double CardGrowth, double CardOpacity,
    LockPoint VinylCenter, double VinylSize, double VinylOpacity,
    LockPoint CoverCenter, double CoverSize, double CoverRadius,
    bool CoverShadow, double CoverOpacity,
    double LyricsOpacity);
