/*
 * Two enums: kinds of keystroke and kinds of key.
 */
namespace Needle.Keys;

public enum StrokeKind { Char, Space, Back }

public enum KeyKind { Letter, Space, Wide }
