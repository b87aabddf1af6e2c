using Needle.Keys;

namespace Needle.Platform;

/// <summary>
/// One global chord such as "Win+Alt+M" (RegisterHotKey on a hidden window). A chord that types a
/// character on one of the installed keyboard layouts (Ctrl+Alt is AltGr there) is not taken.
/// </summary>
public sealed class Hotkey : NativeWindow
{
	const uint WM_HOTKEY = 0x0312, MOD_NOREPEAT = 0x4000;
	const int Id = 1;

	public Hotkey() => Create("Needle.Hotkey", 0, 0, 0, 0, 0, 0);

	public Action? Pressed { get; set; }

	/// <summary>Raised when the chord, or whether it is held, changes.</summary>
	public Action? Changed { get; set; }

	public string Current { get; private set; } = "";

	public bool Registered { get; private set; }

	/// <summary>Another program holds the chord.</summary>
	public bool Taken { get; private set; }

	/// <summary>What the chord types on a keyboard layout here, when it does; it is then left alone.</summary>
	public string? Typing { get; private set; }

	/// <summary>The chord's modifiers (RegisterHotKey's MOD_ bits) and virtual key, or null when it isn't a hotkey.</summary>
	public static (uint mod, uint vk)? Parse(string chord) => ShortcutKeys.Parse(chord);

	/// <summary>Takes <paramref name="chord"/> in place of the current one; an empty chord releases it. False when it couldn't be held.</summary>
	public bool Set(string chord)
	{
		if (Registered) Native.UnregisterHotKey(Handle, Id);
		Current = chord?.Trim() ?? "";
		Registered = Taken = false;
		Typing = null;
		if (Current.Length > 0 && Parse(Current) is { } keys)
		{
			Typing = ShortcutTyping.FirstTyped(keys.mod, Layouts(), layout => TypedOn(layout, keys.mod, keys.vk));
			if (Typing is null)
			{
				Registered = Native.RegisterHotKey(Handle, Id, keys.mod | MOD_NOREPEAT, keys.vk);
				Taken = !Registered;
			}
		}
		Changed?.Invoke();
		return Current.Length == 0 || Registered;
	}

	/// <summary>Tries again for a chord another program held, which it may have let go of since.</summary>
	public void Recheck()
	{
		if (Current.Length > 0 && !Registered) Set(Current);
	}

	protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
	{
		if (msg != WM_HOTKEY || wParam != Id) return null;
		Pressed?.Invoke();
		return 0;
	}

	public override void Dispose()
	{
		if (Registered && Handle != 0) Native.UnregisterHotKey(Handle, Id);
		Registered = false;
		base.Dispose();
	}

	static nint[] Layouts()
	{
		int n = Native.GetKeyboardLayoutList(0, null);
		var list = new nint[n];
		return Native.GetKeyboardLayoutList(n, list) > 0 ? list : [];
	}

	static unsafe string? TypedOn(nint layout, uint mod, uint vk)
	{
		byte* state = stackalloc byte[256];
		ShortcutTyping.KeyState(mod, vk, new Span<byte>(state, 256));
		char* buffer = stackalloc char[8];
		// Flag 4: the call leaves the keyboard's dead-key state as it was.
		int n = Native.ToUnicodeEx(vk, Native.MapVirtualKeyEx(vk, 0, layout), state, buffer, 8, 4, layout);
		return ShortcutTyping.Typed(n, new ReadOnlySpan<char>(buffer, 8));
	}
}
