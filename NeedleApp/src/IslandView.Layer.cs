using System.Numerics;
using Needle.Island;
using Needle.Localization;
using Needle.Rendering;
using Needle.Rendering.M9;
using Vortice.Direct2D1;
using Windows.UI.Composition;
using Rect = Needle.Island.Rect;
using Size = Needle.Island.Size;

namespace Needle.App;

/// <summary>The layer each mode shows, and the named numbers the art, the wave and the
/// app icon are bound to in it.</summary>
public sealed partial class IslandView
{
    /// <summary>The open player's width, at the island's scale.</summary>
    float PlayerWidth => (float)Needle.Island.Island.Size(geometry.NotchSize, IslandMode.Player,
        state.PickerRows, state.BigTab, state.Bare, state.Scale).Width;

    /// <summary>Where the player's art starts: under the notch, a small gap down.</summary>
    float ArtTop => (float)geometry.Notch.Height + 6 * K;

    /// <summary>What the island's shape and its bound pieces are set to in a mode of this size:
    /// the art box (ax, ay, aw, ah, ar and its opacities vo, co, ao), the wave (wx, wy, wo)
    /// and the app icon (io, bi).</summary>
    public IReadOnlyDictionary<string, double> Targets(IslandMode mode, Size size)
    {
        var targets = IslandVisual.Shape(size, Needle.Island.Island.Flare(mode, geometry.HasNotch),
            Needle.Island.Island.Corner(mode, geometry.HasNotch, size.Height, state.Scale));
        double k = K, h = size.Height, wing = (size.Width - geometry.Notch.Width) / 2;
        double aw = 0, ah = 0, ax = 0, ay = 0, ar = 0, wx = 0, wy = 0, bi = 0, vo = 0, ao = 0, wo = 0, io = 0;
        var music = state.HasMusic && track is not null;
        if (mode == IslandMode.Player)
        {
            (aw, ah) = Video ? (VideoArt.X * k, VideoArt.Y * k) : (Art * k, Art * k);
            ax = Inset * k + aw / 2; ay = ArtTop + ah / 2; ar = 12 * k;
            wx = Inset * k + 10; wy = ArtTop + 10;
            bi = 18 * k;
            vo = Video || NotMusic ? 0 : 1; ao = 1;
            wo = hasAppIcon ? 0 : 1; io = hasAppIcon ? 1 : 0;
        }
        else if (music && mode is IslandMode.Closed or IslandMode.Peek)
        {
            // The wings: the art in the left one, the wave (or the app's icon) in the right.
            ah = Math.Min(h - 10, wing - 12); aw = Video ? ah * VideoArt.X / VideoArt.Y : ah;
            ax = wing / 2; ay = h / 2; ar = ah * 0.25;
            wx = wing / 2; wy = h / 2;
            bi = Math.Min(ah, 18);
            ao = 1;
            wo = hasAppIcon ? 0 : 1; io = hasAppIcon ? 1 : 0;
        }
        targets["ax"] = ax; targets["ay"] = ay; targets["aw"] = aw; targets["ah"] = ah; targets["ar"] = ar;
        targets["vo"] = vo; targets["co"] = ao; targets["ao"] = ao;
        targets["wx"] = wx; targets["wy"] = wy; targets["wo"] = wo;
        targets["io"] = io; targets["bi"] = bi;
        return targets;
    }

    /// <summary>Builds the mode's layer into the island, with its own hit list.</summary>
    void BuildLayer(IslandMode mode)
    {
        hits = [];
        commonHits = bottomHits = 0;
        playerLayer = null; bottom = null; progressLayer = null; fill = null; timeLeft = null; timeLeftPlace = null;
        var size = Needle.Island.Island.Size(geometry.NotchSize, mode, state.PickerRows, state.BigTab, state.Bare,
            state.Scale, CaptionRow(), state.NotificationHasText);
        float w = (float)size.Width, h = (float)size.Height, nh = (float)geometry.Notch.Height;
        float top = nh + 6 * K, pw = w - 2 * PageX, ph = h - top - 6 * K;
        ContainerVisual l;
        switch (mode)
        {
            case IslandMode.Player: l = PlayerLayer(w); break;
            case IslandMode.Level: l = BuildLevel(size); break;
            case IslandMode.Notice: l = BuildNotice(size); break;
            case IslandMode.Notification: l = BuildNotification(size); break;
            case IslandMode.Hud when state.Hud is { Kind: LevelKind.Charging } charging:
                l = c.CreateContainerVisual();
                ChargingHud(l, charging, w, h);
                break;
            case IslandMode.Hud: l = BuildHud(size); break;
            default:
                l = c.CreateContainerVisual();
                switch (mode)
                {
                    case IslandMode.Lock:
                        Picture(l, 12, h / 2 - 10, new Vector2(17, 20), Padlock);
                        break;
                    case IslandMode.Caption:
                        Caption(l, w, h);
                        break;
                    case IslandMode.Headphones or IslandMode.HeadphonesPeek when state.IdleHeadphones is { } idle:
                        HeadphonesWings(l, idle, w, h, mode == IslandMode.HeadphonesPeek);
                        break;
                    case IslandMode.Device when state.Headphones is { } came:
                        HeadphonesToast(l, came, w, nh);
                        break;
                    case IslandMode.HeadphonesOpen when (state.IdleHeadphones ?? state.Headphones) is { } open:
                        HeadphonesPanel(l, open, w, nh);
                        break;
                    case IslandMode.Weather or IslandMode.WeatherPeek when state.Weather is { } sky:
                        WeatherWings(l, sky, w, h, mode == IslandMode.WeatherPeek);
                        break;
                    case IslandMode.WeatherOpen when state.Weather is { } forecast:
                        Picture(l, PageX, top, new Vector2(pw, WeatherPanelHeight), ctx => WeatherPanel(ctx, forecast, pw));
                        break;
                    case IslandMode.TimerOpen:
                        TimerPage(l, PageX, top, pw / PageU, ph / PageU, PageU);
                        break;
                    case IslandMode.NotesOpen:
                        NotesPage(l, PageX, top, pw, ph);
                        break;
                    case IslandMode.Big:
                        BigIsland(l, w, h, nh);
                        break;
                }
                break;
        }
        layer = l;
        island.Content.Children.InsertAtTop(l);
        if (mode == IslandMode.Player && !state.ShowDevices) UpdateProgress(null);
    }

    /// <summary>The player: the title and artist beside the art, then the controls or the
    /// output picker beneath it.</summary>
    ContainerVisual PlayerLayer(float w)
    {
        var l = c.CreateContainerVisual();
        playerLayer = l;
        float k = K, top = ArtTop, art = Video ? VideoArt.X * k : Art * k, artH = Video ? VideoArt.Y * k : art;
        float x = Inset * k + art + 12 * k, textW = MathF.Max(1, w - x - Inset * k - 26 * k);
        var title = paint.Text(track?.Title is { Length: > 0 } t ? t : Strings.Get("Player.NotPlaying"),
            13.5f * k, Weight.Semibold, Painter.White(1), textW);
        var artist = paint.Text(track?.Artist ?? "", 11.5f * k, Weight.Regular, Painter.White(0.55), textW);
        float y = top + artH / 2 - (title.Size.Y + artist.Size.Y) / 2;
        Put(l, title, x, y);
        Put(l, artist, x, y + title.Size.Y);
        hits.Add(new Hit("cover", new Rect(Inset * k, top, art, artH)));
        commonHits = hits.Count;
        bottom = BuildBottom(w, top);
        bottomHits = hits.Count;
        l.Children.InsertAtTop(bottom);
        return l;
    }

    /// <summary>The finished timer's caption: its icon and words, centred.</summary>
    void Caption(ContainerVisual l, float w, float h)
    {
        if (state.TimerNotice is not { } length) return;
        var (lead, tail) = CaptionWords(length);
        float row = (float)CaptionRow(), x = (w - row) / 2;
        var icon = paint.Glyph("timer", 12, Painter.White(1), CaptionIcon);
        Put(l, icon, x, h / 2 - CaptionIcon / 2);
        var words = paint.Text(lead + tail, CaptionSize, Weight.Semibold, Painter.White(1), row);
        Put(l, words, x + CaptionIcon + CaptionGap, h / 2 - words.Size.Y / 2);
        hits.Add(new Hit("caption", new Rect(0, 0, w, h), () => OnCaption?.Invoke()));
    }

    /// <summary>A shelf tile's remove mark: a dark disc with a cross.</summary>
    void DrawCross(ID2D1DeviceContext ctx)
    {
        using var disc = ctx.CreateSolidColorBrush(new Vortice.Mathematics.Color4(0.22f, 0.22f, 0.22f, 1));
        ctx.FillEllipse(new Ellipse(new Vector2(8, 8), 8, 8), disc);
        Sk.Glyph(ctx, "xmark", 7, new Vector2(8, 8), W(1));
    }

    /// <summary>The hardware face's ground: a faint disc of radius r.</summary>
    void DrawHardwareBackdrop(ID2D1DeviceContext ctx, float r)
    {
        using var ground = ctx.CreateSolidColorBrush(W(0.06f));
        ctx.FillEllipse(new Ellipse(new Vector2(r, r), r, r), ground);
    }

    /// <summary>The mirror face's ground, under the camera's picture: a faint disc d across.</summary>
    void DrawMirrorBackdrop(ID2D1DeviceContext ctx, float d) => DrawHardwareBackdrop(ctx, d / 2);

    /// <summary>The big widget switched: drawn again, and the island told.</summary>
    void Repaint()
    {
        RebuildLayer();
        Ask("widget");
    }

    void Reset() => Ask("timer.reset");

    void OpenPreferences() => Ask("timer.gear");

    void OneMinute() => Ask("timer.1");

    void FiveMinutes() => Ask("timer.5");

    void TogglePlay() => Ask("timer.play");

    /// <summary>The alarm's family picked by its initial.</summary>
    void Select(char family) =>
        Ask("alarm.family." + (family == AlarmSounds.Ring[0] ? AlarmSounds.Ring : AlarmSounds.Alarm));

    /// <summary>The notes tapped: the caret goes to the notes and editing starts.</summary>
    void Place(Windows.UI.Composition.Visual caret, float height) => Ask("notes.edit");

    /// <summary>A request about one item, named by its id.</summary>
    void Ask(string what, string id) => Ask(what + "." + id);
}
