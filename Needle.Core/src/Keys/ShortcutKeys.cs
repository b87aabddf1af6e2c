namespace Needle.Keys;


// The one place the text of a hotkey becomes the pair a Win32 registration takes.
public static class ShortcutKeys
{
	/// <summary>
	/// Returns null for an unknown part, a second key, an empty part such as "Ctrl++", or no key at
	/// all. Modifiers may repeat and come in any order.
	/// </summary>
	public static (uint mod, uint vk)? Parse(string text)
	{
		uint mod = 0;
		uint? vk = null;
		foreach (var part in text.Split('+', StringSplitOptions.TrimEntries))
		{
			switch (part.ToLowerInvariant())
			{
				case "ctrl" or "control": mod |= ShortcutTyping.Ctrl; break;
				case "alt": mod |= ShortcutTyping.Alt; break;
				case "shift": mod |= ShortcutTyping.Shift; break;
				case "meta" or "windows" or "win": mod |= ShortcutTyping.Win; break;
				default:
					// The key does not get to arrive twice.
					if (vk != null || part.Length == 0) return null;
					vk = Key(part);
					if (vk == null) return null;
					break;
			}
		}
		// A key without a modifier is only taken when it is a function key.
		return vk is { } v && (mod != 0 || v is >= 0x70 and <= 0x87) ? (mod, v) : null; // F1–F24
	}

	static uint? Key(string name)
	{
		if (name.Length == 1)
		{
			char c = char.ToUpperInvariant(name[0]);
			// Letters and digits are their own virtual-key codes.
			if (c is >= 'A' and <= 'Z' || c is >= '0' and <= '9')
				return c;
			// The punctuation keys are not.
			return c switch
			{
				';' => 186, '=' => 187, ',' => 188, '-' => 189, '.' => 190, '/' => 191,
				'`' => 192, '[' => 219, '\\' => 220, ']' => 221, '\'' => 222,
				_ => null
			};
		}

		var n = name.ToLowerInvariant();
		// For example, "f5" gives 0x70 + 4 = 0x74. "f0" and "f25" fall through to the names below
		// and return null.
		if (n[0] == 'f' && int.TryParse(n.AsSpan(1), out int k) && k is >= 1 and <= 24) return (uint)(0x70 + k - 1);
		return n switch
		{
			"space" => 32, "enter" or "return" => 13, "tab" => 9, "escape" or "esc" => 27,
			"left" => 37, "up" => 38, "right" => 39, "down" => 40, "home" => 36, "end" => 35,
			"pageup" or "pgup" => 33, "pgdn" or "pagedown" => 34, "insert" or "ins" => 45,
			"delete" or "del" => 46, "backspace" => 8, "pause" => 19,
			"multiply" => 106, "add" => 107, "subtract" => 109, "decimal" => 110, "divide" => 111,
			_ when n.StartsWith("numberpad", StringComparison.Ordinal) && n.Length == 10 && n[9] is >= '0' and <= '9' => (uint)(0x60 + n[9] - '0'),
			_ => null
		};
	}
}
