/*
 * Renders a fixed catalogue of notch island states to PNG files in a given folder, so each look
 * can be checked as a still picture. One method builds a shared set of fonts, tracks and artwork,
 * then walks a table of named poses. Each pose mutates a fresh state, picks its content and size,
 * builds a scene and saves it as an image. After the table it calls the other notch render passes,
 * and when a pose filter is set it stops after the first of those.
 */
using Needle.Audio;
using Needle.Island;
using Needle.Media;
using Needle.Rendering;
using Needle.Weather;
using System;
using System.IO;
using System.Numerics;
using System.Threading.Tasks;
using Windows.UI.Composition;

namespace Needle.App;

public static partial class RenderCli
{
    static async Task Notch(Graphics g, string folder, bool demo)
    {
        // The fonts are created once and shared by every scene below, and disposed only when the
        // method ends, after every awaited save has finished.
        using var fonts = new Fonts(g.DWrite);
        // Without demo mode the default music content is null for both track and artwork, so poses
        // that fall back to it render with nothing playing.
        Track? song = demo ? Track.Demo : null;
        Artwork? cover = demo ? DemoCover.Make(g, fonts) : null;
        // This video track is the fallback content for poses that ask for video. It is also the
        // base record for the tiled variant built two statements below.
        var video = new Track("Chrome", "Attempting to Buy a Wrecked Supercar", "Some Channel", true, 754, 1992, "video:demo", "", "", true, "YouTube", true, null, false);
        var still = Still();
        // Each tuple pairs a track with a tile image loaded from the output folder. A pose can
        // carry one as its Playing content, which then overrides the default music or video
        // choice.
        var voice = (new Track("TelegramDesktop", "сегодня в 0:36", "Anna", true, 12, 41, "tile:telegram", "", "", false, "", true, null, true),
                     await NotMusicTile(folder, "Telegram.TelegramDesktop", "TelegramDesktop"));
        // The with-expression copies the video track and changes only the artwork key and the
        // not-music flag. Both tracks therefore share every other field, such as title and
        // timings.
        var chrome = (video with { ArtworkKey = "tile:chrome", NotMusic = true },
                  await NotMusicTile(folder, "Chrome", "Chrome"));
        // Each pose couples a file-name suffix with a state mutator, layout flags, canvas width
        // and height, a glass flag, an optional hovered control name and optional fixed content.
        // The loop below reads these back as Name, Set, Video, Floating, Width, Height, Glass,
        // Hover and Playing.
        var poses = new[]
        {
            new Pose("telegram-voice", _ => {}, false, false, 560, 220, false, null, voice),
            new Pose("telegram-voice-peek", s => { s.Hovered = true; }, false, false, 560, 220, false, null, voice),
            new Pose("telegram-voice-player", s => { s.Hovered = true; s.Open = true; }, false, false, 560, 220, false, null, voice),
            new Pose("youtube-video", _ => {}, true, false, 780, 250, false, null, chrome),
            new Pose("youtube-video-player", s => { s.Hovered = true; s.Open = true; }, true, false, 780, 250, false, null, chrome),
            new Pose("youtube-video-big", s => { s.BigStyle = true; s.Hovered = true; s.Open = true; s.HasMusic = true;
                // CalendarDay and FixedToday are set to the same value so the big-style calendar
                // draws a fixed day rather than the machine's current date, keeping the image
                // repeatable.
                s.CalendarDay = new DateTime(2026, 11, 12); s.FixedToday = s.CalendarDay; }, true, false, 780, 250, false, null, chrome),
            new Pose("closed", _ => {}, false, true, 560, 220, false, null, null),
            new Pose("peek", s => { s.Hovered = true; }, false, true, 560, 220, false, null, null),
            new Pose("idle", s => { s.HasMusic = false; }, false, true, 560, 220, false, null, null),
            new Pose("idle-peek", s => { s.HasMusic = false; s.Hovered = true; }, false, false, 560, 220, false, null, null),
            new Pose("big-idle", s => { s.BigStyle = true; s.HasMusic = false; },
                false, true, 560, 220, false, null, null),
            new Pose("player", s => { s.Hovered = true; s.Open = true; }, false, true, 560, 220, false, null, null),
            new Pose("player-output", s => { s.Hovered = true; s.Open = true; s.ShowDevices = true;
                // A single output device is listed and made current, so the device picker draws
                // one selected entry at a fixed volume of 0.375.
                s.Outputs = [new OutputDevice("speakers", "Speakers", OutputKind.Speakers)]; s.CurrentOutput = "speakers";
                s.OutputVolume = 0.375; }, false, false, 560, 220, false, null, null),
            new Pose("player-output-none", s => { s.Hovered = true; s.Open = true; s.ShowDevices = true;
                // This pose covers the empty case: no devices and no current output, while the
                // device picker is still shown.
                s.Outputs = Array.Empty<OutputDevice>(); s.CurrentOutput = null; }, false, false, 560, 220, false, null, null),
            new Pose("timer-done", s => s.TimerNotice = TimeSpan.FromMinutes(5), false, true, 560, 220, false, null, null),
            new Pose("timer-done-3s", s => s.TimerNotice = TimeSpan.FromSeconds(3), false, true, 560, 120, false, null, null),
            new Pose("timer-done-long", s => s.TimerNotice = new TimeSpan(23, 59, 59), false, true, 560, 120, false, null, null),
            new Pose("timer-done-idle", s => { s.HasMusic = false; s.TimerNotice = TimeSpan.FromSeconds(3); }, false, true, 560, 120, false, null, null),
            new Pose("timer-done-scale-120", s => { s.TimerNotice = TimeSpan.FromSeconds(3); s.Scale = 1.2; }, false, false, 560, 120, false, null, null),
            new Pose("glass-timer-done", s => s.TimerNotice = TimeSpan.FromSeconds(3), false, true, 560, 120, true, null, null),
            new Pose("glass-timer-done-long-scale-120", s => { s.TimerNotice = new TimeSpan(23, 59, 59); s.Scale = 1.2; }, false, false, 560, 120, true, null, null),
            new Pose("player-timer-done", s => { s.Hovered = true; s.Open = true; s.TimerNotice = TimeSpan.FromSeconds(3); }, false, false, 560, 220, false, null, null),
            new Pose("video-closed", _ => { }, true, false, 780, 250, false, null, null),
            new Pose("video-peek", s => s.Hovered = true, true, false, 780, 250, false, null, null),
            new Pose("video-player", s => { s.Hovered = true; s.Open = true; }, true, false, 780, 250, false, null, null),
            new Pose("video-big", s => { s.BigStyle = true; s.Hovered = true; s.Open = true; s.HasMusic = true;
                s.CalendarDay = new DateTime(2026, 11, 12); s.FixedToday = s.CalendarDay; }, true, false, 780, 250, false, null, null),
            new Pose("hud-volume-0", s => s.Hud = Level(LevelKind.Volume, 0, true), false, false, 560, 120, false, null, null),
            new Pose("hud-volume-30", s => s.Hud = Level(LevelKind.Volume, 0.3, false), false, false, 560, 120, false, null, null),
            new Pose("hud-volume-70", s => s.Hud = Level(LevelKind.Volume, 0.7, false), false, true, 560, 120, false, null, null),
            new Pose("hud-volume-100", s => s.Hud = Level(LevelKind.Volume, 1, false), false, false, 560, 120, false, null, null),
            new Pose("hud-volume-70-scale-120", s => { s.Hud = Level(LevelKind.Volume, 0.7, false); s.Scale = 1.2; }, false, false, 560, 120, false, null, null),
            new Pose("glass-hud-volume-70", s => s.Hud = Level(LevelKind.Volume, 0.7, false), false, false, 560, 120, true, null, null),
            new Pose("glass-hud-volume-30-scale-120", s => { s.Hud = Level(LevelKind.Volume, 0.3, false); s.Scale = 1.2; }, false, false, 560, 120, true, null, null),
            new Pose("hud-volume-over-player", s => { s.Hovered = true; s.Open = true; s.Hud = Level(LevelKind.Volume, 0.55, false, true); }, false, false, 560, 120, false, null, null),
            new Pose("glass-closed", _ => { }, false, false, 560, 220, true, null, null),
            new Pose("glass-player", s => { s.Hovered = true; s.Open = true; }, false, false, 560, 220, true, null, null),
            new Pose("player-scale-085", s => { s.Hovered = true; s.Open = true; s.Scale = 0.85; }, false, true, 560, 220, false, null, null),
            new Pose("player-scale-120", s => { s.Hovered = true; s.Open = true; s.Scale = 1.2; }, false, true, 560, 220, false, null, null),
            new Pose("player-hover", s => { s.Hovered = true; s.Open = true; }, false, false, 560, 220, false, "playpause", null),
            new Pose("player-hover-next", s => { s.Hovered = true; s.Open = true; s.Scale = 1.2; }, false, false, 560, 220, false, "next", null),
            new Pose("glass-player-scale-120", s => { s.Hovered = true; s.Open = true; s.Scale = 1.2; }, false, false, 560, 240, true, null, null),
            new Pose("big-hover", s => { s.BigStyle = true; s.Hovered = true; s.Open = true; s.CalendarDay = new DateTime(2026, 11, 12); s.FixedToday = s.CalendarDay; }, false, false, 780, 250, false, "playpause", null),
            new Pose("locked", s => { s.HasMusic = false; s.Lock = LockIndicator.Locked; }, false, true, 560, 220, false, null, null),
            new Pose("hud-brightness", s => { s.BigStyle = true; s.HasMusic = false; s.Hud = Level(LevelKind.Brightness, 0.4, false); }, false, false, 560, 120, false, null, null),
            new Pose("hud-brightness-scale-120", s => { s.Hud = Level(LevelKind.Brightness, 0.8, false); s.Scale = 1.2; }, false, false, 560, 120, false, null, null),
            new Pose("glass-hud-brightness", s => s.Hud = Level(LevelKind.Brightness, 0.8, false), false, false, 560, 120, true, null, null),
        };
        foreach (var pose in poses)
        {
            // PoseWanted decides per name whether the pose is drawn in this run. Skipped poses
            // produce no file at all.
            if (!PoseWanted(pose.Name)) continue;
            // A pose marked Floating is rendered twice, first in the classic shape and then in the
            // floating shape. Any other pose is rendered once, classic only.
            foreach (bool fl in pose.Floating ? new[] { false, true } : new[] { false })
            {
                // A fresh state for every render keeps one pose's mutations, or the classic
                // pass's, from leaking into the next image.
                var state = NewState();
                pose.Set(state);
                var choice = fl ? IslandShapeChoice.Floating : IslandShapeChoice.Classic;
                // The floating shape always uses a height of 240 whatever the pose asks for. For
                // example, "timer-done-3s" is 560 by 120 as a notch but 560 by 240 as floating.
                var w = pose.Width; var h = fl ? 240 : pose.Height;
                // Fixed Playing content wins. Otherwise video poses get the video track and still
                // image, and the rest get the demo song and cover, which are null outside demo
                // mode.
                var (track, art) = pose.Playing ?? (pose.Video ? (video, still) : (song, cover));
                // The floating shape also gets a 24-unit bar. The made callback marks the pose's
                // Hover control, if any, as hovered once the view is built.
                var scene = Scene(g, fonts, w, h, NotchGeometry.For(w, choice, 0), state, track, art,
                    bar: fl ? 24 : 0, glass: pose.Glass, made: v => HoverOn(v, pose.Hover));
                // The file name is the shape prefix plus the pose name, so "player" yields
                // notch-player.png, and a floating pose also yields floating-player.png.
                await Save(g, scene, (int)w, (int)h, Path.Combine(folder, (fl ? "floating" : "notch") + "-" + pose.Name + ".png"));
            }
        }
        // This pass runs whether or not a pose filter is set.
        await NotchM9(g, fonts, folder, song, cover);

        // With a filter set, the method returns here, so the hardware, mirror and glass passes and
        // the closing message run only on an unfiltered render.
        if (PoseFilter != null) return;
        await NotchHardware(g, fonts, folder, song, cover);

        await NotchMirror(g, fonts, folder, song, cover);
        await GlassPictures(g, folder);
        // The message is printed only on the unfiltered path, after every other pass has been
        // saved.
        Console.WriteLine("not drawn yet (no view yet, or no Windows twin): " +
            "locked-quiet, unlocking, hud-focus-* (S10), glass-big, big-timer-lens, video-notice, nonotch-*, floating-notch-*, player-small-vinyl, player-weather-vinyl (the open player's cover is always big, DIFFERENCES 21.11.2026)");
    }
}
