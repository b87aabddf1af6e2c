namespace Needle.Keys;

// Reading a keystroke as text.
public static class ShortcutTyping
{
	/// <summary>
	/// These are the MOD_ flag values RegisterHotKey takes, so a parsed pair can be passed on
	/// unchanged.
	/// </summary>
	public const uint Alt = 0x1, Ctrl = 0x2, Shift = 0x4, Win = 0x8;

	// Only Ctrl+Alt, the AltGr of a layout, without Win may type a character.
	public static bool MayType(uint modifiers) => (modifiers & (Alt | Ctrl)) == (Alt | Ctrl) && (modifiers & Win) == 0;

	// The key state ToUnicodeEx reads for a stroke that was never pressed. AltGr is set as both Ctrl and Alt.
	public static void KeyState(uint modifiers, uint vk, System.Span<byte> state)
	{
		state.Clear();
		// Ctrl and Alt are always held, both the generic and the right-hand keys, because MayType
		// admits only AltGr strokes.
		state[0x11] = state[0xA2] = state[0x12] = state[0xA5] = 0x80;
		if ((modifiers & Shift) != 0) state[0x10] = state[0xA0] = 0x80;
		// The mask keeps an out-of-range code inside the 256-byte state array.
		state[(int)vk & 0xFF] = 0x80;
	}

	// One decoded result, or the dead key it opened.
	public static string? Typed(int n, ReadOnlySpan<char> buffer)
	{
		if (n < 0)
			return buffer.Length > 0 && buffer[0] != 0 && !char.IsControl(buffer[0]) ? buffer[..1].ToString() : "´";
		if (n == 0)
			return null;
		var t = buffer[..Math.Min(n, buffer.Length)];
		foreach (char c in t)
			if (char.IsControl(c)) return null;
		return t.ToString();
	}

	// The layouts are asked in order, and the first of them to type something is the answer.
	public static string? FirstTyped<T>(uint modifiers, IEnumerable<T> layouts, System.Func<T, string?> typedOn)
	{
		if (!MayType(modifiers)) return null;
		foreach (var layout in layouts)
		{
			string? s = typedOn(layout);
			if (s is { Length: > 0 }) return s;
		}

		return null;
	}

	public static string Key(string name, string keys) => name + ':' + keys.Trim();
}
