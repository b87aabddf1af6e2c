using System;
using System.Runtime.InteropServices;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Needle.Diagnostics;
using Needle.Live;
using Needle.Rendering;
using Needle.Rendering.Live;
using Needle.Settings;

namespace Needle.App.Lock;

/// <summary>
/// A still of a live scene, drawn on a device of its own: the scene is built, stepped fourteen
/// seconds through a made-up song, one frame is drawn and read back, and the device is gone.
/// <c>null</c>, not a throw, when it cannot be done.
/// </summary>
internal static class LockLiveStill {
    private const float Seconds = 14f;
    private const float Dt = 1f / 60f;

    /// <summary><paramref name="palette"/> is the pattern's own, and <paramref name="cover"/> the
    /// song's, carried into the built scene before the warm-up. BGRA, opaque,
    /// <paramref name="width"/> × <paramref name="height"/>; <c>null</c> when it will not
    /// be made.</summary>
    public static byte[]? Frame(
        LiveSceneKind kind, int width, int height, LivePalette palette,
        Artwork? cover = null) {
        try {
            using LiveGpu gpu = new();
            ID3D11Device d = gpu.Device;

            Texture2DDescription colour = new(Vortice.DXGI.Format.B8G8R8A8_UNorm, (uint)width, (uint)height,
                1, 1, BindFlags.RenderTarget | BindFlags.ShaderResource);
            using ID3D11Texture2D target = d.CreateTexture2D(colour);
            using ID3D11RenderTargetView view = gpu.Device.CreateRenderTargetView(target);

            Texture2DDescription readable = new(Vortice.DXGI.Format.B8G8R8A8_UNorm, (uint)width, (uint)height,
                1, 1, 0, ResourceUsage.Staging, CpuAccessFlags.Read);
            using ID3D11Texture2D copy = gpu.Device.CreateTexture2D(readable);

            using LiveScene scene = LiveScenes.Make(kind, gpu);
            using LiveFilm film = new(gpu);
            scene.SetPalette(palette);
            scene.SetCover(cover);

            LiveLevels levels = LiveLevels.Silent;
            // 14 seconds at 60 frames a second is 840 steps, each of Dt.
            const int frames = (int)(Seconds * 60);
            for (int frame = 0; frame < frames; frame++) {
                // Each step builds on the last levels so the beat count and strength carry over.
                levels = SongAt(frame / 60f, levels);
                scene.Step(levels, Dt);
            }

            (int kept, int keptHeight) = Performance.Best.LiveDrawSize(width, height,
                scene.Look.RenderScale);
            film.Frame(scene, view, width, height, kept, keptHeight, Performance.Best.LiveSamples);
            // The render target can't be read by the CPU, so it is copied into the staging texture
            // first.
            gpu.Context.CopyResource(copy, target);
            MappedSubresource map = gpu.Context.Map(copy, 0, MapMode.Read);
            try {
                // Rows are copied one by one because RowPitch can be wider than width × 4; for
                // example a width of 100 gives 400 bytes a row but the pitch may be padded to 512.
                byte[] bgra = new byte[width * height * 4];
                for (int row = 0; row < height; row++) {
                    Marshal.Copy(map.DataPointer + (nint)(row * (long)map.RowPitch), bgra, row * width * 4, width * 4);
                }
                for (int i = 3; i < bgra.Length; i += 4) bgra[i] = 255; // the pre-multiplied clear's zero alpha would read as a hole
                return bgra;
            } finally {
                // Unmapped in finally so a failing copy still releases the mapping before the
                // device goes.
                gpu.Context.Unmap(copy, 0);
            }
        } catch (Exception exception) {
            Log.Warn($"needle lock: a still of the live scene {LiveCatalog.Raw(kind)} couldn't be drawn ({exception.Message})");
            return null;
        }
    }

    /// <summary>The still of <see cref="Frame"/> as an <see cref="Artwork"/>; <c>null</c> when it
    /// will not be made.</summary>
    public static Artwork? Picture(
        LiveSceneKind kind, int width, int height, LivePalette palette,
        Artwork? cover = null) {
        byte[]? pixels = Frame(kind, width, height, palette, cover);
        return pixels == null ? null : new Artwork {
            Key = $"live-still:{LiveCatalog.Raw(kind)}:{width}x{height}",
            Width = width, Height = height, Pixels = pixels,
        };
    }

    /// <summary>Made-up levels at <paramref name="t"/> seconds: silence for the first second, then a
    /// beat every half second with a decaying swell, louder after ten seconds.</summary>
    private static LiveLevels SongAt(float t, LiveLevels levels) {
        float phase = t % 0.5f;
        bool leaping = t > 1f;
        // The swell falls off from 1.1 right after a beat and never drops below 0.15; at phase
        // 0.25 it is 1.1 × e^-2.25, about 0.12, so the floor holds.
        float swell = t > 1f ? MathF.Max(0.15f, 1.1f * MathF.Exp(-phase * 9f)) : 0f;
        float noise = leaping ? ((t > 10f ? 0.85f : 0.45f) + 0.1f * MathF.Sin(t * 3f)) : 0f;
        float showness = leaping ? (0.5f + 0.4f * MathF.Sin(t * 11f)) : 0f;
        int beats = levels.Beats;
        float strength = levels.BeatStrength;
        // A beat lands on the first step of each half second once past one second; phase under Dt
        // picks exactly that one step.
        if (leaping && phase < Dt) {
            beats++;
            strength = 0.8f;
        }
        return new LiveLevels(swell, noise, showness, beats, strength);
    }
}
