namespace Needle.Keys;

/// <summary>Which <see cref="KeyKind"/> a key sounds as.</summary>
public static class KeyKinds
{
    /// <summary>The kind a recording's file-name word names ("letter", "space", "wide"), or null for none.</summary>
    public static KeyKind? Named(string word)
        => Enum.GetNames<KeyKind>().FirstOrDefault(n => n.Equals(word, StringComparison.OrdinalIgnoreCase)) is { } name
            ? Enum.Parse<KeyKind>(name) : null;

    /// <summary>The kind of a virtual key: the space bar, a wide key (Enter, Backspace, Tab, Shift, Caps Lock), or a letter.</summary>
    public static KeyKind Of(int vk) => vk switch
    {
        0x20 => KeyKind.Space,
        0x0D or 0x08 or 0x09 or 0x10 or 0xA0 or 0xA1 or 0x14 => KeyKind.Wide,
        _ => KeyKind.Letter,
    };
}
