/*
 * An immutable camera snapshot holding a double Z, a 2D position, roll, speed and focus, all set
 * once by the constructor.
 */
using System.Numerics;
using Needle.Lyrics;
namespace Needle.Rendering.Lyrics;
public sealed partial class LyricsEngine
{
    private readonly struct FlyCamera
    {
        public readonly double Z;
        public readonly Vector2 At;
        public readonly float Roll;
        public readonly float Speed;
        public readonly float Focus;

        public FlyCamera(double z, Vector2 at, float roll, float speed, float focus)
        {
            Z = z; At = at; Roll = roll; Speed = speed; Focus = focus;
        }
    }
}
