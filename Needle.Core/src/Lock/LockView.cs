// The things the lock can show, said in one place so the keeper and the lock call it by one name
// instead of a number each.
using Needle.Desktop;
namespace Needle.Lock;

/// <summary>What the keeper wants the lock to show.</summary>
public readonly record struct LockView(LockMode Mode, DesktopStyle? Scene = null)
{
    public override string ToString()
    {
        // A scene, when set, takes precedence over the mode in the text.
        return Scene is { } scene ? $"desktop {DesktopStyles.Raw(scene)}" : Mode.ToString();
    }
}
