using System;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Needle.Ui;
using Needle.Ui.Mini;
using Windows.UI;
using static Needle.Ui.Mini.Kit;

namespace Needle.Ui;

// "Wallpaper Effects": the page with the wallpaper's motion, weather and display
// settings.
public sealed partial class MiniShell
{
	// The engine's own rule, for the UI: shown off Pro the effect is held, and the rows say so
	// instead of promising an effect the desktop will not draw.
	private static bool FxLocked => Desktop.WallpaperFxLock.Locked(App.EntitledStatus());

	// Span is on and the effects are not locked.
	private bool SpanKept => s.WallpaperSpan && !FxLocked;

	private StackPanel WallpaperEffectsPage()
	{
		var page = new StackPanel { Spacing = 14 };
		page.Children.Add(WallpaperFxExample());

		// MARK: Motion. Parallax moved here off the Desktop page's wallpaper group --
		// it is a motion setting, and Wallpaper Effects is where the other motion settings
		// live.
		var motion = SwitchRow(L("WallpaperFx.Parallax"), L("WallpaperFx.ParallaxDetail"), "cursorarrow.motionlines", () => s.WallpaperParallax, v => s.WallpaperParallax = v, locked: () => FxLocked);
		// The amount is kept to two decimals.
		var amount = SliderRow(L("WallpaperFx.Amount"), "arrow.up.left.and.arrow.down.right",
			() => Settings.Looks.ParallaxAmount(s),
			() => $"{Math.Round(Settings.Looks.ParallaxAmount(s) * 100)}%",
			t => Change(x => x.WallpaperParallaxAmount = Math.Round(Math.Clamp(t, 0, 1), 2)),
			L("WallpaperFx.Subtle"), L("WallpaperFx.Strong"));
		var motionGroup = Group(look, L("WallpaperFx.Motion"), L("WallpaperFx.MotionCaption"),
			motion,
			ShownWhen(Rows(
				Divider(look),
				amount), () => s.WallpaperParallax && !FxLocked));
		page.Children.Add(motionGroup);
		// The group is kept as a spot: when it leaves the tree, drop the spot with it.
		spots["wallpaperFx"] = motionGroup;
		// The spot is removed only if it still points at this group; a rebuilt page may already
		// have stored a newer group under the same key.
		motionGroup.Unloaded += (_, _) => { if (spots.TryGetValue("wallpaperFx", out var h) && ReferenceEquals(h, motionGroup)) spots.Remove("wallpaperFx"); };

		// MARK: Weather.
		var weather = SwitchRow(L("WallpaperFx.Weather"), L("WallpaperFx.WeatherDetail"), "cloud.rain.fill", () => s.WallpaperWeather, v => s.WallpaperWeather = v, locked: () => FxLocked);
		var weatherNote = Text("", 11, Regular, look.Secondary, true);
		weatherNote.Margin = new Thickness(12, 9, 12, 4);
		// The note names what is missing: weather is off, or it is unknown.
		binds.Add(() => weatherNote.Text = !s.Weather ? L("WallpaperFx.WeatherOff") : L("WallpaperFx.WeatherUnknown"));
		var weatherLink = LinkRow(look, L("WallpaperFx.WeatherLink"), null, "cloud.sun.fill", () =>
		{
			// Weather is set on the Island page, so the link opens that page and reveals the
			// weather row there.
			ShowPage(Page.Island, true);
			RevealRow(Page.Island, "Mini.Island.Weather", 0);
		});
		page.Children.Add(Group(look, L("WallpaperFx.WeatherGroup"), null,
			weather,
			ShownWhen(Rows(
				Divider(look),
				weatherNote,
				weatherLink), () => s.WallpaperWeather && WeatherMissing && !FxLocked)));

		// MARK: Displays. "Show on" is the effect's display LIST (the engine's
		// per-display restriction) -- shown once there is more than one display, since a single
		// monitor has nothing to pick. The group itself appears with more than one display, or
		// while Span is on and the effects are not locked.
		var span = SwitchRow(L("WallpaperFx.Span"), L("WallpaperFx.SpanDetail"), "display", () => s.WallpaperSpan, v => s.WallpaperSpan = v,
			liveDetail: () => Kit.NoLoneWord(!s.WallpaperSpan ? SpanFuse switch
			{
				"set" => L("WallpaperFx.SpanFuse"),
				"changed" => L("WallpaperFx.SpanChanged"),
				_ => L("WallpaperFx.SpanDetail"),
			} : L("WallpaperFx.SpanDetail")),
			locked: () => FxLocked);
		var displays = Group(look, L("WallpaperFx.Displays"), null,
			ShownWhen(Rows(
				FxShowOnRow(),
				Divider(look)), () => ManyDisplays),
			span);
		// The group is also shown on one display while Span is kept, so Span can still be turned
		// off.
		page.Children.Add(ShownWhen(displays, () => ManyDisplays || SpanKept));
		spots["wallpaperFxDisplays"] = displays;
		// Same guard as the motion spot: only this group's own entry is removed.
		displays.Unloaded += (_, _) => { if (spots.TryGetValue("wallpaperFxDisplays", out var h) && ReferenceEquals(h, displays)) spots.Remove("wallpaperFxDisplays"); };
		return page;
	}

	// "Show on": the displays the effect is drawn on, as a value pill with a padlock.
	private Grid FxShowOnRow()
	{
		var label = Text("", 11.5, Regular, look.Label, false);
		label.MaxWidth = 150;
		label.TextTrimming = TextTrimming.CharacterEllipsis;
		var pill = PopUp(label);
		var padlock = Padlock();
		var row = Row(look, L("WallpaperFx.ShowOn"), L("WallpaperFx.ShowOnDetail"), "display",
			new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 8,
				VerticalAlignment = VerticalAlignment.Center,
				Children = { padlock, pill }
			});
		binds.Add(Refresh);
		fxShowOn = pill;
		Tap(pill, () => FxDisplay());

		// MARK: Refreshes the pill's value; while FxLocked the pill dims and the padlock shows.
		void Refresh()
		{
			// One display shows its name, several show a count, and null or an empty list shows
			// all displays.
			label.Text = FxLocked ? L("Live.Locked") : GetDisplays()?.Length switch
			{
				1 => GetDisplays()[0],
				> 1 => Format(L("WallpaperFx.Count"), GetDisplays().Length),
				_ => L("WallpaperFx.AllDisplays"),
			};
			pill.Opacity = FxLocked ? 0.5 : 1;
			padlock.Visibility = FxLocked ? Visibility.Visible : Visibility.Collapsed;
		}
		return row;
	}

	// What the desktop said about the arrangement: "set", "changed", or nothing at all.
	private string SpanFuse => s.Other != null && s.Other.TryGetValue("wallpaperSpanFuse", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	// Weather off, no location, or a lookup that failed.
	private bool WeatherMissing => !s.Weather || App.State.Weather == "noLocation" || App.State.Weather == "failed";

	// The Desktop page's parallax rows only say this much and hand the page over: all of motion
	// lives on Wallpaper Effects.
	private Grid WallpaperFxLink() => LinkRow(look, L("Desktop.WallpaperFx"), L("Desktop.WallpaperFxDetail"), "photo.fill",
		() => ShowPage(Page.WallpaperEffects, true));

	private static string TB(string key) => Needle.Localization.Strings.Get("Taskbar." + key, null);
}
