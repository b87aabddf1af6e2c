/*
 * Renders previews of the lock screen, a desktop screen and the wallpaper effect into byte arrays
 * of BGRA pixels, with no window. LockScreen and DesktopScreen fit a view rectangle in scene units
 * around the requested part, while WallpaperFx works directly in preview pixels. Each passes Draw
 * a callback, and Draw runs it under a transform that maps the view onto the pw by ph output.
 * Helpers move ctx.Transform through At for each piece, so each callback sets it back to the scene
 * transform at the end. Faded wraps the faint clock or player in an opacity layer.
 */
using System.Drawing;
using System.Numerics;
using Needle.App;
using Needle.App.Desktop;
using Needle.App.Lock;
using Needle.Audio;
using Needle.Desktop;
using Needle.Lock;
using Needle.Rendering;
using Needle.Rendering.WallpaperFx;
using Needle.Settings;
using Needle.Weather;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Needle.App.Preview;

/// <summary>
/// Renders one scene into memory, with no window: draws it through a device
/// context onto a target bitmap and reads the pixels back.
/// </summary>
internal static class PreviewPainter
{
    /// <summary>
    /// Corner radius, in layout units before scaling by u, for the cover on the bare card.
    /// </summary>
    private const float CoverCorner = 6f;
    /// <summary>
    /// Opacity used for a clock or player that the desktop look marks as faint.
    /// </summary>
    public const double FaintOpacity = 0.4;

    /// <summary>
    /// Returns pw * ph * 4 bytes, top row first, with premultiplied alpha. The scale comes from the
    /// view's width alone, so the view should already have the pw:ph aspect, as PreviewViews.Fit
    /// gives it.
    /// </summary>
    public static byte[] Draw(Graphics g, int pw, int ph, SceneRect view, Action<ID2D1DeviceContext, Matrix3x2> draw)
    {
        using ID2D1DeviceContext ctx = g.D2D.CreateDeviceContext(DeviceContextOptions.None);
        // The target bitmap is GPU-only and cannot be read. Its contents are copied into a second
        // bitmap that has the same format and can be read by the CPU.
        Vortice.DCommon.PixelFormat px = new(Vortice.DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);
        using ID2D1Bitmap1 target = ctx.CreateBitmap(new SizeI(pw, ph), IntPtr.Zero, 0,
            new BitmapProperties1(px, 96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw));
        using ID2D1Bitmap1 copy = ctx.CreateBitmap(new SizeI(pw, ph), IntPtr.Zero, 0,
            new BitmapProperties1(px, 96, 96, BitmapOptions.CannotDraw | BitmapOptions.CpuRead));

        ctx.Target = target;
        ctx.TextAntialiasMode = TextAntialiasMode.Grayscale;
        ctx.BeginDraw();
        // Clearing to transparent leaves every pixel the callback does not touch at zero alpha.
        ctx.Clear(new Color4(0, 0, 0, 0));

        // Example: a view 800 units wide drawn 400 pixels wide gives s = 0.5. The view's origin is
        // moved to zero first, then scaled, so a point at view.X + 100 lands at pixel x 50.
        float s = (float)(pw / view.Width);
        Matrix3x2 mat = Matrix3x2.CreateTranslation((float)-view.X, (float)-view.Y) * Matrix3x2.CreateScale(s);
        ctx.Transform = mat;
        // The callback also receives the matrix, so it can build local offsets on it with At and
        // restore it afterwards.
        draw(ctx, mat);

        var r = ctx.EndDraw();
        // A failed EndDraw is reported with its HRESULT as eight hex digits.
        if (r.Failure) throw new InvalidOperationException($"Direct2D couldn't draw the example: 0x{r.Code:X8}");

        copy.CopyFromBitmap(target);
        var map = copy.Map(Vortice.Direct2D1.MapOptions.Read);
        try
        {
            var pixels = new byte[pw * ph * 4];
            for (int y = 0; y < ph; y++)
                System.Runtime.InteropServices.Marshal.Copy(map.Bits + (nint)(y * (long)map.Pitch), pixels, y * pw * 4, pw * 4);
            return pixels;
        }
        finally { copy.Unmap(); }
    }

    /// <summary>
    /// The offset is applied in scene units before the scene transform, so (x, y) is a position in
    /// the same units the view uses.
    /// </summary>
    private static Matrix3x2 At(float x, float y, Matrix3x2 at) => Matrix3x2.CreateTranslation(x, y) * at;

    private static void Faded(ID2D1DeviceContext ctx, double opacity, Action draw)
    {
        // At full opacity no layer is pushed, which keeps plain drawing cheap.
        if (opacity >= 1) { draw(); return; }
        // The content bounds are huge so the layer never clips what it holds. Only its opacity
        // matters.
        ctx.PushLayer(new LayerParameters1 { ContentBounds = new RectangleF(-100000, -100000, 200000, 200000),
            MaskTransform = Matrix3x2.Identity, Opacity = (float)opacity }, null);
        draw();
        ctx.PopLayer();
    }

    public static byte[] LockScreen(Graphics g, LockPainter p, LockLook look, float screenW, float screenH, string part, int pw, int ph)
    {
        // The screen is reduced to layout units. For example, a 2560 by 1440 screen with a zoom of
        // 2 gives W 1280 and H 720.
        float u = (float)LockLayout.Zoom(screenW, screenH);
        float W = screenW / u, H = screenH / u;
        double clockSize = LockClockLook.Size(look.ClockSize);
        double size = Looks.Size(look.PlayerSize);
        var (unit, top) = LockPlayerFit.Sized(W, H, size, clockSize);
        var backdrop = new SceneRect(0, 0, W, H);
        var view = PreviewViews.Fit(PreviewViews.LockPart(part, W, H, size, clockSize, look.Record), pw / (double)ph, backdrop);
        // The backdrop is rendered at preview resolution but capped at about 1600 pixels on its
        // longer side. For W 1280 the cap is 1.25 units per pixel, so a wider preview gets no
        // sharper backdrop.
        float scale = MathF.Min((float)(pw / view.Width), 1600 / MathF.Max(W, H));
        using var picture = p.Backdrop(look.Picture, W, H, scale, LockBackdrops.BlurRadius(look.Blur),
            LockBackdrops.Saturation(look.Kind, false), 0.16, false);
        var cards = new CardPainter(p);
        return Draw(g, pw, ph, view, (ctx, at) =>
        {
            LockPainter.DrawBackdrop(ctx, picture, W, H, LockBackdrops.Darken(false));
            p.LockFace(ctx, W, look.Now, look.Font, look.GlassClock, false, 0, clockSize);
            LockPlayer(ctx, at, p, cards, look, W, (float)unit, (float)top);
            // The player helpers leave their own offsets on the context, so the scene transform is
            // put back before EndDraw.
            ctx.Transform = at;
        });
    }

    private static void LockPlayer(ID2D1DeviceContext ctx, Matrix3x2 at, LockPainter p, CardPainter cards,
        LockLook look, float W, float u, float top)
    {
        var place = LockLayout.Place(LockMode.Normal, look.Record, false, false);
        // The layout window is centered horizontally across the screen width. The card and vinyl
        // positions from Place are relative to that window and scaled by u.
        float left = (W - (float)LockLayout.Window.Width * u) / 2;
        float t = top;
        float cx = left + (float)place.CardCenterX * u, cy = t + (float)place.CardTop * u;
        // The preview invents a single speakers output at 60 percent volume, so the card shows a
        // device row without querying real audio.
        var content = new CardContent { Track = look.Track, Outputs = [new OutputDevice("speakers", "Speakers", OutputKind.Speakers)],
            CurrentOutput = "speakers", Volume = 0.6, Glass = look.Glass, Opacity = look.CardOpacity };
        if (place.Bare)
        {
            var bare = CardShape.Bare;
            // m is the bare card's width in scene units. The card's left edge is placed half of it
            // to the left of the layout's card center.
            float m = (float)(bare.Base.Width * u * bare.Zoom);
            BareCard(ctx, at, p, cards, cx - m / 2, cy, u, content, look.Art);
            return;
        }
        var sh = CardShape.Normal;
        float cu = (float)(u * sh.Zoom);
        // The body is drawn with a margin of 24 card units around it, so its origin is set that
        // far up and left of the card's corner.
        float pad = 24 * cu, cw = (float)sh.Base.Width * cu;
        ctx.Transform = At(cx - cw / 2 - pad, cy - pad, at);
        cards.Body(ctx, pad, cu, sh, content);
        Scrub(ctx, at, cards, sh, cu, cx - cw / 2, cy, content);

        // The vinyl sits first so the cover is drawn after and lies on top.
        float d = 120 * u;
        float vx = left + (float)place.VinylCenter.X * u - d / 2, vy = t + (float)place.VinylCenter.Y * u - d / 2;
        // The shadow is a disc 98 percent of the vinyl's size. It is moved down by 6.5 percent of
        // the diameter and blurred by 8 percent of it, so it peeks out below the disc.
        ctx.Transform = At(vx, vy + d * 0.065f, at);
        p.Blurred(ctx, d * 0.08, x =>
        {
            using var shadow = x.CreateSolidColorBrush(LockPainter.Black(0.45));
            x.FillEllipse(new Ellipse(new Vector2(d / 2, d / 2), d / 2 * 0.98f, d / 2 * 0.98f), shadow);
        });
        ctx.Transform = At(vx, vy, at);
        Painter.DrawVinylDisc(ctx, look.Art, d);
        Painter.DrawVinylSheen(ctx, d);

        float cover = (float)place.CoverSize * u;
        float ox = left + (float)place.CoverCenter.X * u - cover / 2, oy = t + (float)place.CoverCenter.Y * u - cover / 2;
        Cover(ctx, at, p, cards, ox, oy, cover, u, (float)place.CoverRadius * u, look.CardOpacity, look.Art);
    }

    private static void BareCard(ID2D1DeviceContext ctx, Matrix3x2 at, LockPainter p, CardPainter cards,
        float left, float top, float u, CardContent content, Artwork? art)
    {
        var sh = CardShape.Bare;
        // Same padding rule as the normal card, using the bare shape's zoom.
        float cu = (float)(u * sh.Zoom), pad = 24 * cu;
        ctx.Transform = At(left - pad, top - pad, at);
        cards.Body(ctx, pad, cu, sh, content);
        Scrub(ctx, at, cards, sh, cu, left, top, content);
        var c = sh.Cover;
        float cover = (float)c.Width * cu;
        // The cover's rectangle comes from the bare shape in card units and is offset from the
        // card's left and top.
        Cover(ctx, at, p, cards, left + (float)c.X * cu, top + (float)c.Y * cu, cover, u, CoverCorner * u,
            content.Opacity, art);
    }

    /// <summary>
    /// The scrub row, fitted inside the card.
    /// </summary>
    private static void Scrub(ID2D1DeviceContext ctx, Matrix3x2 at, CardPainter cards, CardShape shape,
        float cu, float cardLeft, float cardTop, CardContent content)
    {
        var (sx, sy, sw, sh) = CardPainter.ScrubBox(shape, cu);
        float inner = CardPainter.ScrubRoom(cu, content.Opacity);
        // Without a track, the duration is 0. Both the clamp limit and the length passed on use at
        // least 1, so the scrub never divides by a zero-length range. For example, no track gives
        // position 0 over a length of 1.
        double dur = content.Track?.Duration ?? 0, pos = Math.Clamp(content.Track?.Position ?? 0, 0, Math.Max(dur, 1));
        // The scrub area extends inner units outside its box, so its origin is pulled back by that
        // amount.
        ctx.Transform = At(cardLeft + sx - inner, cardTop + sy - inner, at);
        cards.Scrub(ctx, sw, sh, inner, cu, shape, pos, Math.Max(dur, 1), held: false, content.Opacity);
    }

    private static void Cover(ID2D1DeviceContext ctx, Matrix3x2 at, LockPainter p, CardPainter cards,
        float x, float y, float side, float u, float corner, double opacity, Artwork? art)
    {
        // A translucent card gets a shadow ring twice as wide: 12 units instead of 6. The shadow
        // is drawn from a point ring units outside the cover and 2 units lower.
        float ring = (CardLook.Clamp(opacity) >= 1 ? 6 : 12) * u;
        ctx.Transform = At(x - ring, y - ring + 2 * u, at);
        cards.CoverShadow(ctx, side, ring, u, corner, opacity);
        ctx.Transform = At(x, y, at);
        var rect = new RectangleF(0, 0, side, side);
        using var rounded = p.Rounded(rect, corner);
        if (art == null)
        {
            // Without artwork, the cover is a gray placard in the same rounded shape.
            using var placard = ctx.CreateSolidColorBrush(LockPainter.Gray(0.3));
            ctx.FillGeometry(rounded, placard);
            return;
        }
        LockPainter.DrawFill(ctx, LockPainter.ArtBitmap(ctx, art), art.Width, art.Height, rect, rounded);
    }

    public static byte[] DesktopScreen(Graphics g, LockPainter p, DeskLook look, PreviewMonitor monitor, string part, int pw, int ph)
    {
        double width = monitor.Width, height = monitor.Height;
        ClockFrame? frame = null;
        if (look.ClockShown)
            frame = ClockPieces.For(new ClockState
            {
                Look = look.Clock with { On = true }, Width = width, Height = height,
                Work = monitor.Work, Now = look.Now, Region = look.Region, Art = look.Art,
                Place = look.ClockAt, Wallpaper = look.Sample,
            }, p);
        // A faint clock is not passed to the player layout, so it does not push the player aside.
        // A solid clock is passed as the block to avoid.
        ClockBlock? face = frame == null || look.ClockFaint ? null
            : new ClockBlock(frame.Left, frame.Top, frame.Right, frame.Bottom, frame.Cap);
        var (left, top, unit) = DesktopPlayerLayout.Place(width, height, monitor.Work,
            look.PlayerUnderClock, look.PlayerAt, face, look.PlayerSize);
        var backdrop = new SceneRect(0, 0, width, height);
        // The player part zooms to the player's area; any other part shows the whole screen.
        var view = part == "player"
            ? PreviewViews.Fit(PreviewViews.DesktopPlayerPart(left, top, unit, look.PlayerSize), pw / (double)ph, backdrop)
            : PreviewViews.Fit(backdrop, pw / (double)ph, backdrop);
        var cards = new CardPainter(p);
        var content = new CardContent { Track = look.Track, Output = false, Opacity = CardLook.Clamp(look.PlayerOpacity) };
        return Draw(g, pw, ph, view, (ctx, at) =>
        {
            // The wallpaper fills the screen; with none, a plain gray ground.
            if (look.Wallpaper is { } wallpaper) WallpaperPicture.Fill(ctx, wallpaper, new RectangleF(0, 0, (float)width, (float)height));
            else
            {
                using var ground = ctx.CreateSolidColorBrush(LockPainter.Gray(0.2));
                ctx.FillRectangle(new RectangleF(0, 0, (float)width, (float)height), ground);
            }
            if (frame != null)
                Faded(ctx, look.ClockFaint ? FaintOpacity : 1, () => ClockPieces.Still(ctx, frame.Pieces));
            if (look.PlayerShown)
                Faded(ctx, look.PlayerFaint ? FaintOpacity : 1, () => BareCard(ctx, at, p, cards, (float)left, (float)top, (float)unit, content, look.Art));
            ctx.Transform = at;
        });
    }

    public static byte[] WallpaperFx(Graphics g, FxLook look, int pw, int ph)
    {
        // Spanning draws one effect over every screen; unspanned, or with one
        // screen, only the main screen is shown.
        var monitors = look.Monitors;
        // With fewer than two screens, or without spanning, the main screen is used, falling back
        // to the first one.
        if (!look.Span || look.Monitors.Count <= 1)
            monitors = [look.Monitors.FirstOrDefault(m => m.Main) ?? look.Monitors[0]];
        bool many = monitors.Count > 1;
        // The screens' bounds are fitted into the picture, with a margin when
        // there are several.
        var fit = DeskLayout.Fit([.. monitors.Select(m => new SceneRect(m.Bounds.X, m.Bounds.Y, m.Bounds.Width, m.Bounds.Height))],
            many ? pw - 12 : pw, many ? ph - 12 : ph);
        float ox = (float)((pw - fit.Width) / 2);
        float oy = (float)((ph - fit.Height) / 2);

        // The effect's focus follows the pointer across the home rectangle.
        var homes = monitors.Select(m => m.Bounds).ToList();
        var box = FxRect.Around(homes);
        var home = look.Span && many ? box : homes[0];
        // The pointer value moves the focus across the home rectangle. A value of 0 lands at its
        // center and -1 at its left or top edge.
        double fx = home.X + home.Width / 2 * (1 + FxPreview.Pointer.X), fy = home.Y + home.Height / 2 * (1 + FxPreview.Pointer.Y);
        // Spanned, every screen slides its slice of the one picture; alone, one.
        var slices = FxMonitors.Desk(homes, [.. monitors.Select(m => m.Covered)], look.Span && many,
            look.Parallax, look.Amount, fx, fy).Select(d => d.Bounds).ToList();
        // The view equals the pixel size, so the scene transform has a scale of 1 and everything
        // here is in preview pixels.
        return Draw(g, pw, ph, new SceneRect(0, 0, pw, ph), (ctx, at) =>
        {
            float k = (float)fit.Scale;
            for (int i = 0; i < monitors.Count; i++)
            {
                var m = monitors[i];
                var place = fit.Places[i];
                // With several screens, each cell is inset by 1.5 pixels and rounded by 4, which
                // leaves a visible gap and outline between screens.
                float inset = many ? 1.5f : 0;
                var r = new RectangleF(ox + (float)place.X + inset, oy + (float)place.Y + inset,
                    (float)place.Width - 2 * inset, (float)place.Height - 2 * inset);
                float rounding = many ? 4 : 0;
                // Clip to the rounded cell.
                using var clip = ctx.Factory.CreateRoundedRectangleGeometry(new RoundedRectangle { Rect = r, RadiusX = rounding, RadiusY = rounding });
                LockPainter.ClipTo(ctx, clip, () =>
                {
                    // Each screen shows its slice of its own picture, or of the
                    // spanned one.
                    var fill = look.Span && many ? look.SpanPicture : m.Picture;
                    var cell = slices[i];
                    RectangleF draw = new(ox + (float)(place.X + cell.X * k), oy + (float)(place.Y + cell.Y * k),
                        (float)(cell.Width * k), (float)(cell.Height * k));
                    if (fill is { } wallpaper) WallpaperPicture.Fill(ctx, wallpaper, draw);
                    else
                    {
                        using var ground = ctx.CreateSolidColorBrush(LockPainter.Gray(0.2));
                        // The gray ground fills the whole cell, not the moved slice.
                        ctx.FillRectangle(r, ground);
                    }
                    if (m.Covered && look.Weather is { Kind: not PrecipKind.None } drift)
                    {
                        // The weather is drawn at the screen's own scale, shrunk into the cell.
                        var precip = drift;
                        // The weather is laid out at the screen's logical width, capped at 1.6
                        // times the cell width, with a height that keeps the cell's aspect. It is
                        // then scaled down to fit the cell.
                        float sw = MathF.Min((float)(m.Bounds.Width / m.Scale), r.Width * 1.6f), sh = sw * r.Height / r.Width;
                        ctx.Transform = Matrix3x2.CreateScale(r.Width / sw, r.Height / sh) * At(r.X, r.Y, at);
                        // Each screen gets its own seed, i + 1.
                        WeatherPaint.Draw(ctx, precip, sw, sh, 3.2, seed: i + 1);
                        ctx.Transform = at;
                    }
                });
                if (many)
                {
                    // The main screen's outline is brighter and thicker than the others.
                    using var edge = ctx.CreateSolidColorBrush(LockPainter.White(m.Main ? 0.55 : 0.25));
                    ctx.DrawGeometry(clip, edge, m.Main ? 1.2f : 0.8f);
                }
            }
            // Mark the pointer's focus.
            if (look.Parallax && monitors.Any(m => m.Covered))
            {
                // The focus is placed by its offset from the corner of the box around all screens,
                // times the fit scale.
                var point = new Vector2(ox + (float)((fx - box.X) * k), oy + (float)((fy - box.Y) * k));
                // The marker radius is at least 5 pixels, otherwise 2.8 percent of the shorter
                // side. For example, a 400 by 300 preview gives a radius of 8.4.
                float r = MathF.Max(5, MathF.Min(pw, ph) * 0.028f);
                using var ink = ctx.CreateSolidColorBrush(LockPainter.Black(0.45));
                using var lit = ctx.CreateSolidColorBrush(LockPainter.White(0.92));
                // A wide dark ring under a thin light one keeps the marker visible on both light
                // and dark wallpaper.
                ctx.DrawEllipse(new Ellipse(point, r, r), ink, 3.5f);
                ctx.DrawEllipse(new Ellipse(point, r, r), lit, 1.6f);
            }
        });
    }
}
