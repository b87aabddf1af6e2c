/*
 * Static constants and pure functions that turn a notch size, an island mode, a big-tab choice and
 * a user scale into the island's size, corner radius and flare. Size handles each mode and calls
 * BigSize for the big tab. Largest runs Size and BigSize at the top scale to find the largest
 * bounding box. TabHold covers tab switches, and ClampScale limits every scale before use. Size
 * and Corner throw ArgumentOutOfRangeException for any mode they do not list.
 */
using System;
using System.Linq;
using Needle.Animation;

namespace Needle.Island;

/// <summary>The island's sizes, corners, springs and timings, per mode.</summary>
public static class Island
{
	public const double Wing = 38;
	public const double CaptionPad = 16;
	public const double OpenWidth = 345;
	public const double PlayerHeight = 141;
	public const double PageScale = 1.15;
	public const double PageInset = 17.25;
	public const double PeekGrowth = 7;
	public const double HudGrowth = 14;
	public const double HudLine = 30;
	public const double LevelHeight = 42;
	public const double LevelInset = 24;
	public const double LevelIcon = 16;
	public const double LevelGap = 19;
	public const double LevelRight = 18;
	public const double LevelBar = 10;
	public const double NoticeHeight = 107;
	public const double NotificationHeight = 76;
	public const double NotificationHeightNoText = 62;
	public const double NotificationIcon = 36;
	public const double HeadphonesHeight = 128;
	public const double WeatherHeight = 136;
	public const double TimerHeight = 150;
	public const double NotesHeight = 136;
	public const double DeviceRow = 18.5;

	public static readonly TimeSpan TimerSeconds = TimeSpan.FromSeconds(10);
	public static readonly TimeSpan DeviceSeconds = TimeSpan.FromSeconds(4);
	public static readonly TimeSpan HudSeconds = TimeSpan.FromSeconds(1.6);
	public static readonly Spring LevelStep = new(0.25, 0.9);
	public static readonly TimeSpan PeekDelay = TimeSpan.FromSeconds(0.05);
	public static readonly TimeSpan CloseDelay = TimeSpan.FromSeconds(0.2);
	public static readonly TimeSpan OpenCloseDelay = TimeSpan.FromSeconds(2.5);
	public static readonly Spring Peek = new(0.3, 0.68);
	public static readonly Spring Open = new(0.55, 0.84);
	public static readonly Spring Close = new(0.42, 0.9);
	public static readonly Spring Ease = new(0.45, 0.86);
	public static readonly TimeSpan FadeDuration = TimeSpan.FromSeconds(0.35);
	public static readonly TimeSpan UnlockSwing = TimeSpan.FromSeconds(0.24);
	public static readonly TimeSpan UnlockHold = TimeSpan.FromSeconds(1.45);
	public static readonly TimeSpan UnlockFade = TimeSpan.FromSeconds(0.5);
	/// <summary>
	/// The big tabs' content sizes are fixed pixels and are not multiplied by the scale; BigSize
	/// adds the notch height to them.
	/// </summary>
	public static readonly Size NeedSize = new(680, 152);
	public static readonly Size LeySize = new(450, 176);
	public static readonly Size WindowRoom = new(760, 240);
	public static readonly TimeSpan ContentInDelay = TimeSpan.FromSeconds(0.14);
	public static readonly TimeSpan ContentIn = TimeSpan.FromSeconds(0.25);
	public static readonly TimeSpan ContentOut = TimeSpan.FromSeconds(0.06);

	/// <summary>The caption island's width: wide enough for its row, no
	/// wider than the open island.</summary>
	public static double CaptionIslandWidth(double notchWidth, double row)
		=> Math.Max(notchWidth + 76, Math.Min(row + 32, OpenWidth));

	/// <summary>How long the island waits before closing, longer once open.</summary>
	public static TimeSpan CloseAfter(bool open) => open ? OpenCloseDelay : CloseDelay;

	public static double PickerExtraHeight(int pickerRows) => 0;

	/// <summary>The scale within 0.85..1.2, or 1 when it is not a number.</summary>
	public static double ClampScale(double scale)
		=> double.IsFinite(scale) ? Math.Clamp(scale, 0.85, 1.2) : 1;

	/// <summary>The island's size for a mode, grown from the notch.</summary>
	public static Size Size(Size notch, IslandMode mode, int pickerRows = 0, BigTab bigTab = BigTab.Need,
		bool bare = false, double scale = 1, double captionRow = 0, bool notificationText = true)
	{
		var w = notch.Width;
		var h = notch.Height;
		var s = ClampScale(scale);
		// The open width is the larger of the notch plus wings and icon (w + 112) and the scaled
		// open width. A 200-wide notch at scale 1 gives max(312, 345) = 345; a 250-wide notch
		// gives 362.
		var open = Math.Max(w + 76 + NotificationIcon, OpenWidth * s);
		// The bare cases come first because switch arms match in order, and a bare Closed or Peek
		// would otherwise fall into the general arms. Open modes add their scaled content height
		// to the notch height, while Level, Notice and Notification take the larger of the two
		// instead.
		return mode switch
		{
			IslandMode.Closed when bare => notch,
			IslandMode.Peek when bare => new Size(w + 26, h + 3.5),
			IslandMode.Closed or IslandMode.Lock or IslandMode.Headphones or IslandMode.Weather
				=> new Size(w + 76, h),
			IslandMode.Peek or IslandMode.HeadphonesPeek or IslandMode.WeatherPeek => new Size(w + 90, h + 3.5),
			IslandMode.Big => BigSize(notch, bigTab),
			IslandMode.HeadphonesOpen => new Size(open, h + HeadphonesHeight * s),
			IslandMode.WeatherOpen => new Size(open, h + WeatherHeight * s),
			IslandMode.TimerOpen => new Size(open, h + TimerHeight * s),
			IslandMode.NotesOpen => new Size(open, h + NotesHeight * s),
			IslandMode.Device or IslandMode.Hud => new Size(w + 104, h),
			IslandMode.Level => new Size(open, Math.Max(h, LevelHeight * s) + 6 * s),
			IslandMode.Notice => new Size(open, Math.Max(h, NoticeHeight * s)),
			IslandMode.Notification => new Size(open,
				Math.Max(h, (notificationText ? NotificationHeight : NotificationHeightNoText) * s)),
			IslandMode.Caption => new Size(CaptionIslandWidth(w, captionRow), h),
			IslandMode.Player => new Size(open, h + (PlayerHeight + PickerExtraHeight(pickerRows)) * s),
			_ => throw new ArgumentOutOfRangeException(nameof(mode)),
		};
	}

	/// <summary>The largest the island can get, at the largest scale.</summary>
	public static Size Largest(Size notch)
	{
		// 1.2 is the top of ClampScale's range, so these are the scaled sizes at their largest;
		// the big-tab sizes do not depend on scale.
		var scale = 1.2;
		Size[] sizes =
		[
			Size(notch, IslandMode.Player, pickerRows: 2, scale: scale),
			Size(notch, IslandMode.TimerOpen, scale: scale),
			BigSize(notch, BigTab.Need),
			BigSize(notch, BigTab.Ley),
		];
		// Width and height are maximised separately and may come from different modes, so the
		// result is a bounding box rather than any one mode's size.
		return new Size(sizes.Max(s => s.Width), sizes.Max(s => s.Height));
	}

	/// <summary>
	/// The big height is NeedSize's fixed 152, whatever the scale or tab; otherwise it is 141 times
	/// the clamped scale.
	/// </summary>
	public static double OpenHeight(bool big, double scale)
		=> big ? NeedSize.Height : PlayerHeight * ClampScale(scale);

	public static Size BigSize(Size notch, BigTab tab)
	{
		// With a 200×32 notch and the Need tab this gives (max(680, 460), 32 + 152) = 680×184; a
		// notch wider than 420 makes the notch decide the width instead.
		var tabSize = tab == BigTab.Need ? NeedSize : LeySize;
		return new Size(Math.Max(tabSize.Width, notch.Width + 260), notch.Height + tabSize.Height);
	}

	/// <summary>While switching tabs to a smaller one, the size to hold so
	/// neither shrinks first; null when nothing shrinks.</summary>
	public static Size? TabHold(Size before, Size after)
	{
		// Holding 680×184 before and 450×208 after gives 680×208. If neither dimension shrinks,
		// the new size can be used at once and null is returned.
		if (after.Width < before.Width || after.Height < before.Height)
			return new Size(Math.Max(before.Width, after.Width), Math.Max(before.Height, after.Height));
		return null;
	}

	/// <summary>The corner radius for a mode.  Without a notch the small
	/// modes are pills.</summary>
	public static double Corner(IslandMode mode, bool hasNotch, double height, double scale = 1)
	{
		if (!hasNotch)
		{
			// Without a notch, the single-row modes take a radius of half their height, which
			// makes their ends fully round; every other mode gets 26.
			var pill = mode is IslandMode.Closed or IslandMode.Peek or IslandMode.Caption or IslandMode.Lock
				or IslandMode.Device or IslandMode.Headphones or IslandMode.HeadphonesPeek
				or IslandMode.Weather or IslandMode.WeatherPeek or IslandMode.Hud;
			return pill ? height / 2 : 26;
		}
		// For the open modes, 24 times the clamped scale is kept within 20..28. Scale 1 gives 24,
		// 0.85 gives 20.4, and 1.2 would give 28.8 but is capped at 28.
		return mode switch
		{
			IslandMode.Closed or IslandMode.Caption or IslandMode.Lock or IslandMode.Headphones
				or IslandMode.Weather => 12,
			IslandMode.Peek or IslandMode.HeadphonesPeek or IslandMode.WeatherPeek => 13,
			IslandMode.Player or IslandMode.HeadphonesOpen or IslandMode.WeatherOpen or IslandMode.TimerOpen
				or IslandMode.NotesOpen or IslandMode.Level or IslandMode.Notice or IslandMode.Notification
				=> Math.Min(28, Math.Max(20, 24 * ClampScale(scale))),
			IslandMode.Big => 26,
			IslandMode.Device or IslandMode.Hud => 12,
			_ => throw new ArgumentOutOfRangeException(nameof(mode)),
		};
	}

	/// <summary>How far the shape flares out where it meets the notch.</summary>
	public static double Flare(IslandMode mode, bool hasNotch)
	{
		// A shape that does not meet a notch has nothing to flare into. With a notch, Lock gets 0,
		// and the default of 8 covers Closed, Caption, Headphones and Weather.
		if (!hasNotch) return 0;
		return mode switch
		{
			IslandMode.Big => 12,
			IslandMode.Player or IslandMode.HeadphonesOpen or IslandMode.WeatherOpen or IslandMode.TimerOpen
				or IslandMode.NotesOpen or IslandMode.Level or IslandMode.Notice or IslandMode.Notification => 10,
			IslandMode.Peek or IslandMode.Device or IslandMode.HeadphonesPeek or IslandMode.WeatherPeek
				or IslandMode.Hud => 9,
			IslandMode.Lock => 0,
			_ => 8,
		};
	}
}
