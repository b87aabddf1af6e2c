namespace Needle.Island;

/// <summary>The Island's single press idiom: down anywhere (or on the Island), then release over the Island.</summary>
public sealed class IslandPress
{
    /// <summary>
    /// Set by Pressed, cleared by Lost or by reading Released, so one press yields at most one
    /// click.
    /// </summary>
    bool down;

    public void Pressed() => down = true;
    public void Lost() => down = false;

    /// <summary>The click, if any — consumes the press either way.</summary>
    public bool Released()
    {
        var clicked = down;
        down = false;
        return clicked;
    }
}
