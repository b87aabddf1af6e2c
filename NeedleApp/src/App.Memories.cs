/*
 * Part of the App class that holds fixed keys and timings, small callbacks linking hotkeys, the
 * buddy, notifications and the screen saver to app state, and helpers that read typed values from
 * the settings' free-form Other JSON bag. The nested memory classes keep earlier system state
 * (screen saver, taskbar auto-hide, wallpaper span) under fixed keys in that same bag. Every write
 * goes through store.Replace(settings, true). The Kept variants wrap a given settings object and
 * ignore writes, so they only read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Needle.Diagnostics;
using Needle.Media;
using Needle.Weather;
using Needle.Keys;
using Needle.Island;
using Needle.Lyrics;
using Needle.Platform;
using Needle.Platform.M9;
using Needle.Licensing;
using Needle.Headphones;
using Needle.Platform.Input;
using Needle.Audio;
using Needle.ScreenSaver;
using Needle.Rendering;
using Needle.Settings;
using Needle.Wallpapers;
using Needle.Taskbar;
using VelopackApp = Velopack.VelopackApp;
using VelopackAsset = Velopack.VelopackAsset;

namespace Needle.App;

internal sealed partial class App
{
	/// <summary>
	/// Decoded once when the type initializes, so a malformed string would fail there rather than
	/// at first use.
	/// </summary>
	internal static readonly byte[] ReleasePublicKey = Convert.FromBase64String("YSEd/l7o+EZRaw2y3ZPrmLM4THYKkhlGKb0flD5N+yk=");

	internal static readonly byte[] HelperPublicKey = Convert.FromBase64String("OIOX0Kpx6mNkrGVxr6K/ZWerRZW/QK43LtNyjWn9x8g=");

	/// <summary>
	/// Offsets are seconds from the start of the preview: six letter presses between 0.00 and 0.69,
	/// then a space at 0.95.
	/// </summary>
	private static readonly (double Seconds, KeyKind Kind)[] PreviewKeys =
	{
		(0.00, KeyKind.Letter), (0.13, KeyKind.Letter), (0.24, KeyKind.Letter),
		(0.42, KeyKind.Letter),
		(0.58, KeyKind.Letter), (0.69, KeyKind.Letter),
		(0.95, KeyKind.Space),
	};

	private static readonly TimeSpan OwnFilesAfter = TimeSpan.FromSeconds(45);

	private static readonly TimeSpan OwnFilesAgain = TimeSpan.FromSeconds(60);

	private static readonly Sale sale = Sale.Current;
	/// <summary>
	/// One shared client with a 20-second timeout, reused across calls rather than created per
	/// request.
	/// </summary>
	private static readonly HttpClient saleHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

	private static readonly string ScrPath = Path.Combine(AppContext.BaseDirectory, "Needle.scr");

	/// <summary>
	/// Three delays that grow from 3 to 8 to 20 seconds.
	/// </summary>
	private static readonly TimeSpan[] TrayLooks = { TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(20) };

	private static readonly TimeSpan SheetShrinks = TimeSpan.FromSeconds(0.45);

	private static readonly HttpClient http = new();

	private static readonly TimeSpan LyricsShadersAfter = TimeSpan.FromSeconds(10);

	private void RetryHotkeys()
	{
		hotkey?.Recheck();
		needleLock?.RetryHotkey();
	}

	private void HotkeyChanged()
	{
		Guard.Run("hotkey: to the ui", () => ui?.Publish());
	}

	/// <summary>
	/// The field is copied to a local first, so the null check and the reads use the same object.
	/// Returns null rather than an empty array when neither hotkey is taken.
	/// </summary>
	private string[] HotkeysTaken()
	{
		var taken = new List<string>(2);
		var mixerHotkey = hotkey;
		if (mixerHotkey != null && mixerHotkey.Taken)
			taken.Add("mixer:" + mixerHotkey.Current);
		// The lock entry uses the trimmed setting text, so " Ctrl+L " is reported as
		// "lock:Ctrl+L".
		if (needleLock?.HotkeyTaken ?? false)
			taken.Add("lock:" + settings.NeedleLockHotkey.Trim());
		return taken.Count > 0 ? taken.ToArray() : null;
	}

	/// <summary>
	/// Returns null instead of an empty dictionary when neither hotkey has typing text. Entries are
	/// keyed through ShortcutTyping.Key with "mixer" or "lock".
	/// </summary>
	private Dictionary<string, string> HotkeysTyping()
	{
		var typing = new Dictionary<string, string>(2);
		var mixerTyping = hotkey?.Typing;
		if (mixerTyping != null)
			typing[ShortcutTyping.Key("mixer", hotkey.Current)] = mixerTyping;
		var lockTyping = needleLock?.HotkeyTyping;
		if (lockTyping != null)
			typing[ShortcutTyping.Key("lock", settings.NeedleLockHotkey)] = lockTyping;
		return typing.Count > 0 ? typing : null;
	}

	private void OpenWallpapers()
	{
		// Refreshed first so that EffectiveAllowed reflects the current licence. When it is not
		// allowed, the "code" sheet opens at the island's anchor instead of the wallpapers.
		licence.Refresh();
		if (!EffectiveAllowed)
		{
			ui.Show("code", island.SheetAnchor(), null);
			return;
		}
		ui.Show("wallpapers", null, null);
	}

	/// <summary>
	/// A speaker name overrides the kind: a Bluetooth device named "Car Speaker" gives null. A
	/// Bluetooth device with no symbol for its name falls back to "headphones", while a wired
	/// Headphones device with no symbol gives null.
	/// </summary>
	internal static string HeadphoneSymbol(Needle.Audio.OutputDevice d)
	{
		if (d.Kind is not (Needle.Audio.OutputKind.Headphones or Needle.Audio.OutputKind.Bluetooth) || d.Name.Contains("speaker", StringComparison.OrdinalIgnoreCase))
			return null;
		var symbol = AppleProximity.SymbolForName(d.Name);
		if (symbol != null)
			return symbol;
		if (d.Kind == Needle.Audio.OutputKind.Bluetooth)
			return "headphones";
		return null;
	}

	private double KeyClockSeconds() => keyClock.Elapsed.TotalSeconds;

	private void BuddyMoved(double[] xy)
	{
		settings.BuddyOrigin = xy;
		Persist();
	}

	private void BuddyDozedOff()
	{
		speed.Sleepy = true;
		buddy?.Redraw(false);
	}

	private void BuddyBestSeen()
	{
		speed.NewBest = false;
		buddy?.Redraw(false);
	}

	private void RedrawBuddy()
	{
		buddy?.Redraw(false);
	}

	private void NotificationCame(WindowsNotification w)
	{
		// The handler is queued rather than run inline, and Guard wraps it so a failure in
		// NotificationArrived is contained.
		queue.TryEnqueue(() => Guard.Run("notifications: one came", () => NotificationArrived(w)));
	}

	private void ScreenSaverMaybeChanged()
	{
		// Only a Replaced result marks the screen saver off; other restore results leave it as is.
		if (saver?.Restore(false) == ScreenSaverRestore.Replaced)
			MarkScreenSaverOff("changed");
	}

	private static bool OtherFlag(string key, NeedleSettings s)
	{
		// True only when the key exists and its value is the JSON literal true. A missing Other
		// bag, a missing key, or a string "true" all give false.
		JsonElement value = default;
		return (s.Other?.TryGetValue(key, out value) ?? false) && value.ValueKind == JsonValueKind.True;
	}

	private static int? OtherInt(string key, NeedleSettings s)
	{
		JsonElement value = default;
		// Gives null when the key is absent or the number does not fit an int, for example 3.5.
		if (!(s.Other?.TryGetValue(key, out value) ?? false) || !value.TryGetInt32(out var number))
			return null;
		return number;
	}

	private static string OtherString(string key, NeedleSettings s)
	{
		JsonElement value = default;
		if (!(s.Other?.TryGetValue(key, out value) ?? false) || value.ValueKind != JsonValueKind.String)
			return null;
		return value.GetString();
	}

	private sealed record OwnFiles(bool Exe, bool Hooks, IReadOnlyList<string> Bad, IReadOnlyList<string> Unreadable)
	{
		/// <summary>
		/// Unreadable files do not count toward Tampered; only the exe flag, the hooks flag or a
		/// non-empty Bad list do.
		/// </summary>
		public bool Tampered => Exe || Hooks || Bad.Count > 0;
	}

	private sealed class SettingsMemory(App app) : IScreenSaverMemory
	{
		public ScreenSaverBefore Before
		{
			get => Kept(app.settings);
			set
			{
				app.settings.Other ??= new Dictionary<string, JsonElement>();
				// Clearing a key that is already absent returns early, so no save happens.
				if (value == null)
				{
					if (!app.settings.Other.Remove("screenSaverBefore"))
						return;
				}
				else
				{
					app.settings.Other["screenSaverBefore"] = value.ToJson();
				}
				app.store.Replace(app.settings, true);
			}
		}
	}

	private sealed class KeptMemory(NeedleSettings s) : IScreenSaverMemory
	{
		public ScreenSaverBefore Before
		{
			get => Kept(s);
			// Writes are dropped; this memory only reads the settings it was given.
			set { }
		}
	}

	private sealed class TaskbarHideMemory(App app) : IAutoHideMemory
	{
		public int? Before
		{
			get => TaskbarHide.Kept(app.settings.Other);
			set
			{
				app.settings.Other ??= new Dictionary<string, JsonElement>();
				if (value.HasValue)
				{
					app.settings.Other["taskbarHideBefore"] = TaskbarHide.ToJson(value.Value);
				}
				else if (!app.settings.Other.Remove("taskbarHideBefore"))
				{
					return;
				}
				app.store.Replace(app.settings, true);
			}
		}

		public bool Vanished
		{
			// Stored only as the key's presence; the value under the key is never read.
			get => app.settings.Other?.ContainsKey("taskbarVanished") ?? false;
			set
			{
				// Leaving the setting unchanged skips the save.
				if (value == Vanished)
					return;
				app.settings.Other ??= new Dictionary<string, JsonElement>();
				if (value)
					app.settings.Other["taskbarVanished"] = JsonSerializer.SerializeToElement(true);
				else
					app.settings.Other.Remove("taskbarVanished");
				app.store.Replace(app.settings, true);
			}
		}
	}

	private sealed class SpanMemory(App app) : ISpanMemory
	{
		public WallpaperPosition? Before
		{
			get => WallpaperSpanKeeper.Kept(app.settings.Other);
			// A null position becomes an empty JsonElement?, which makes Keep remove the key.
			set => Keep("wallpaperSpanBefore", value.HasValue ? WallpaperSpanKeeper.ToJson(value.Value) : default(JsonElement?));
		}

		public SpanPictures Pictures
		{
			get => WallpaperSpanKeeper.KeptPictures(app.settings.Other);
			set => Keep("wallpaperSpanPictures", value != null ? WallpaperSpanKeeper.ToJson(value) : default(JsonElement?));
		}

		/// <summary>
		/// Shared write path for both properties. It stores a value, or removes the key and saves
		/// only when something was actually removed.
		/// </summary>
		private void Keep(string key, JsonElement? value)
		{
			app.settings.Other ??= new Dictionary<string, JsonElement>();
			if (value.HasValue)
			{
				app.settings.Other[key] = value.Value;
			}
			else if (!app.settings.Other.Remove(key))
			{
				return;
			}
			app.store.Replace(app.settings, true);
		}
	}

	private sealed class KeptSpanMemory(NeedleSettings s) : ISpanMemory
	{
		public WallpaperPosition? Before
		{
			get => WallpaperSpanKeeper.Kept(s.Other);
			set { }
		}

		public SpanPictures Pictures
		{
			get => WallpaperSpanKeeper.KeptPictures(s.Other);
			set { }
		}
	}
}
