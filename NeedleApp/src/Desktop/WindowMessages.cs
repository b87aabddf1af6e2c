namespace Needle.App.Desktop;

/// <summary>The virtual-key codes arrange mode reads from its window's key messages.</summary>
internal static class WindowMessages
{
    public const int VK_RETURN = 0x0D, VK_SHIFT = 0x10, VK_ESCAPE = 0x1B;
    public const int VK_LEFT = 0x25, VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28;
}
