/*
 * Reads DWM composition timing to get the display's refresh period, its rate and the QPC time of
 * the last vertical blank, and predicts vblanks from them. Read fills a packed native timing
 * struct through P/Invoke. It returns null when the call fails, when the period is zero or outside
 * 1–50 ms, or when the DLL or entry point is missing. Refresh.NextAfter then steps from LastVBlank
 * in whole periods.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Needle.Rendering;

public static class DisplayClock
{
    public static Refresh? Read()
    {
        try
        {
            // The API requires cbSize to be set to the struct's size before the call, so the
            // managed layout must match the native one exactly.
            var info = new DWM_TIMING_INFO { cbSize = (uint)Marshal.SizeOf<DWM_TIMING_INFO>() };
            // A negative HRESULT means failure, and hwnd 0 asks for the desktop composition
            // timing.
            if (DwmGetCompositionTimingInfo(0, ref info) < 0 || info.qpcRefreshPeriod == 0) return null;
            // Stopwatch.Frequency is the QPC frequency, so this converts QPC ticks to seconds.
            double period = (double)info.qpcRefreshPeriod / Stopwatch.Frequency;
            // Periods outside 1–50 ms, which is above 1000 Hz or below 20 Hz, are treated as
            // implausible and rejected.
            if (period <= 0.001 || period >= 0.05) return null;
            // Prefers the reported rational rate, for example 60000/1001 ≈ 59.94 Hz, and falls
            // back to 1/period when the denominator is zero.
            double hz = info.rateRefresh.Denominator != 0
                ? info.rateRefresh.Numerator / (double)info.rateRefresh.Denominator
                : 1.0 / period;
            return new Refresh(period, hz, (long)info.qpcVBlank);
        }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetCompositionTimingInfo(nint hwnd, ref DWM_TIMING_INFO info);

    /// <summary>
    /// Pack=1 mirrors the packed native layout, and any change to field order or types would
    /// corrupt the fields read after the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct UNSIGNED_RATIO
    {
        public uint Numerator;
        public uint Denominator;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct DWM_TIMING_INFO
    {
        public uint cbSize;
        public UNSIGNED_RATIO rateRefresh;
        public ulong qpcRefreshPeriod;
        public UNSIGNED_RATIO rateCompose;
        public ulong qpcVBlank;
        public ulong cRefresh;
        public uint cDXRefresh;
        public ulong qpcCompose, cFrame;
        public uint cDXPresent;
        public ulong cRefreshFrame;
        public ulong cFrameSubmitted;
        public uint cDXPresentSubmitted;
        public ulong cFrameConfirmed;
        public uint cDXPresentConfirmed;
        public ulong cRefreshConfirmed;
        public uint cDXRefreshConfirmed;
        public ulong cFramesLate;
        public uint cFramesOutstanding;
        public ulong cFrameDisplayed, qpcFrameDisplayed, cRefreshFrameDisplayed, cFrameComplete, qpcFrameComplete, cFramePending, qpcFramePending;
        public ulong cFramesDisplayed, cFramesComplete, cFramesPending, cFramesAvailable, cFramesDropped, cFramesMissed;
        public ulong cRefreshNextDisplayed, cRefreshNextPresented, cRefreshesDisplayed, cRefreshesPresented, cRefreshStarted;
        public ulong cPixelsReceived, cPixelsDrawn, cBuffersEmpty;
    }

    public readonly record struct Refresh(double Period, double Hz, long LastVBlank)
    {
        public long NextAfter(long timestamp)
        {
            // Converts the period to QPC ticks, with a minimum of 1 so the divisions below cannot
            // divide by zero.
            long period = Math.Max(1, (long)Math.Round(Period * Stopwatch.Frequency));
            long ticks = timestamp - LastVBlank;
            // With LastVBlank=1000 and period=100, a timestamp of 1250 gives 1300, and a timestamp
            // of exactly 1300 gives 1400, strictly later. For earlier timestamps the division
            // truncates toward the vblank, so 750 gives 800 and 700 gives 700 itself.
            return LastVBlank + (ticks < 0 ? -((-ticks) / period) : ticks / period + 1) * period;
        }
    }
}
