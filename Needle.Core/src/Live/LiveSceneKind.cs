/*
 * Lists thirty live scene kinds as one enum; Wall is first at zero, so an unset value reads as
 * Wall.
 */
namespace Needle.Live;

public enum LiveSceneKind
{
    Wall,
    Orb,
    Sea,
    Dream,
    Fall,
    Silk,
    Aurora,
    Shoal,
    Veil,
    Lane,
    Tide,
    City,
    MoonSea,
    BlackHole,
    Manhattan,
    Meadow,
    GlassHand,
    Eclipse,
    Rain,
    Fireflies,
    NeonAlley,
    Sakura,
    InkBloom,
    Snow,
    Koi,
    Storm,
    Vinyl,
    Orbit,
    Desert,
    Kaleidoscope
}
