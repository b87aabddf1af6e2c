namespace Needle.Desktop;

using Needle.Animation;

/// <summary>
/// A point of a face path.
/// </summary>
public readonly record struct FacePoint(double X, double Y);

/// <summary>
/// One step of a path: a straight line to <see cref="To"/>, or an arc of <see cref="Radius"/>
/// when the radius is positive.
/// </summary>
public readonly record struct FaceStep(FacePoint To, double Radius = 0, bool Clockwise = true)
{
    /// <summary>
    /// A zero or negative radius makes the step a straight line.
    /// </summary>
    public bool Arc => Radius > 0;
}
