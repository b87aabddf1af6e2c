// Seeking in Apple Music through plain UI Automation, called over the raw COM interfaces.
//
// The page has a control called "LCDScrubber" whose automation is a RangeValue in
// seconds: writing a value to it moves the song. What it reports as its bounds and whether
// it is read-only is checked before each write (AppleMusicSeek.Target); a song that doesn't
// fit them, or a scrubber that can't be found, goes to Windows' media controls instead.
namespace Needle.Platform;

using Needle.Media;
using Needle.Diagnostics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// The LCD scrubber of the app Windows calls "Apple Music", moved from one thread, waking
/// on a new request or, while a move is being followed, on the song being updated.
///
/// One request at a time: while one is being handled, newer ones overwrite the pending one
/// rather than queue, so a sweep over the bar only lands on its last ask.
///
/// What it can't move - no window, no scrubber, no automation, a value the scrubber
/// refuses or a song that doesn't fit its bounds - runs the request's fallback on this thread.
/// </summary>
public sealed partial class AppleMusicScrubber : IDisposable
{
    public AppleMusicScrubber() { }

    /// <summary>CUIAutomation and CUIAutomation8; the newer class is tried first.</summary>
    private static readonly Guid CUIAutomation  = new("ff48dba4-60ef-4201-aa87-54103eef594e");
    private static readonly Guid CUIAutomation8 = new("e22ad333-b25f-460c-83d0-0581107395c9");
    private static readonly Guid IUIAutomation2 = new("34723aff-0c9d-49d0-9896-7ab52df8cd8a");

    private const uint ConnectionTimeout = 2000u;
    private const uint TransactionTimeout = 3000u;

    /// <summary>UIA_AutomationIdPropertyId, 30011.</summary>
    private const int AutomationIdProperty = 30011;
    /// <summary>UIA_RangeValuePatternId, 10003.</summary>
    private const int RangeValuePattern = 10003;
    /// <summary>TreeScope_Descendants, 4 - the scrubber is inside the app's window.</summary>
    private const int TreeScopeDescendants = 4;

    /// <summary>CLSCTX_INPROC_SERVER, 1.</summary>
    private const uint ClsctxInprocServer = 1u;
    /// <summary>Gives back the HRESULT rather than throwing.</summary>
    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(
        in Guid clsid, IntPtr outer, uint context, in Guid iid, out IntPtr unknown);

    private readonly object gate = new();
    private readonly AutoResetEvent wake = new(false);
    private Request? pending;
    private Thread? worker;
    private bool disposed;
    /// <summary>Least time between two writes to the scrubber, in milliseconds.</summary>
    private const int Gap = 300;
    /// <summary>
    /// Half of long.MinValue makes the first gap check come out negative without overflowing. With
    /// long.MinValue itself, TickCount64 minus it would wrap.
    /// </summary>
    private long lastMove = long.MinValue / 2;
    /// <summary>Whether Follow is waiting on the song: only then does <see cref="Changed"/>
    /// wake the worker. Read and written under the gate.</summary>
    private bool following;

    private IUIAutomation? automation;
    private IntPtr condition;
    private IUIAutomationRangeValuePattern? scrubber;
    private IntPtr scrubberWindow;
    /// <summary>When the last write to the scrubber went out.</summary>
    private DateTimeOffset movedAt;
    /// <summary>Causes already logged, each once.</summary>
    private readonly HashSet<string> said = [];

    public void Seek(Request request)
    {
        lock (gate)
        {
            if (disposed) return;
            pending = request;
            if (worker is null)
            {
                worker = new Thread(Work) { IsBackground = true, Name = "Needle: Apple Music scrubber" };
                // The thread is MTA, and every UI Automation object here is created, used and
                // released on it alone.
                worker.SetApartmentState(ApartmentState.MTA);
                worker.Start();
            }
        }
        // The event is set outside the lock. If the worker is busy, it finds the request in
        // pending on its next Take.
        wake.Set();
    }

    /// <summary>The song was updated: wakes a follow waiting on it.</summary>
    public void Changed()
    {
        lock (gate)
        {
            // Outside a follow, Changed does nothing, so song updates cost only the lock.
            if (!following) return;
        }
        wake.Set();
    }

    private void Work()
    {
        try
        {
            while (!Disposed)
            {
                wake.WaitOne();
                for (;;)
                {
                    if (Disposed)
                        break;
                    if (Take() is not { } r)
                        break;
                    // Keep the gap since the last write; a request that arrives meanwhile
                    // replaces this one.
                    var wait = Gap - (Environment.TickCount64 - lastMove);
                    // WaitOne returns true when the event is set, which means a new request or
                    // Dispose. False means the gap ran out and this request goes ahead. Changed
                    // can't be the cause, since following is false outside Follow.
                    if (wait > 0 && wake.WaitOne((int)wait))
                    {
                        // The request is put back only if nothing newer took its place. The loop
                        // then takes the newest one, and stops first if disposed.
                        lock (gate) pending ??= r;
                        continue;
                    }
                    Handle(r);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Apple Music's scrubber", ex);
        }
        finally
        {
            // COM references are released here on the worker that made them, whether it stopped
            // through Dispose or an exception.
            Release();
        }
    }

    private void Handle(Request r)
    {
        try
        {
            if (Move(r) is not { } target)
            {
                r.Fallback();
                return;
            }
            Follow(r, target);
        }
        catch (Exception ex)
        {
            // What could not move goes to the fallback, and its cause is said once.
            Say("handle:" + ex.GetType().Name, $"Apple Music's scrubber: {ex.GetType().Name}: {ex.Message}");
            // An exception from the fallback itself is dropped, so it can't end the worker's loop.
            try { r.Fallback(); } catch (Exception) { }
        }
    }

    /// <summary>Whether the song has gone where it was put: waits until the write has settled,
    /// then until the song should have arrived, and writes again a limited number of times
    /// when it hasn't.</summary>
    private void Follow(Request r, double target)
    {
        var sent = 1;
        var again = target;
        // This is the time of the first write. The elapsed time from it decides whether a resend
        // still makes sense and where it goes.
        var first = movedAt;
                // Only from here does Changed set the wake event. Otherwise song updates would
                // wake Work with nothing to take.
                lock (gate) following = true;
        try
        {
        for (;;)
        {
            var now = DateTimeOffset.Now;
            var settle = movedAt + Needle.Media.AppleMusicSeek.Settle - now;
            var wait = settle > TimeSpan.Zero ? settle : movedAt + Needle.Media.AppleMusicSeek.ArrivalWait - now;
            // Changed can end this wait early. The Check below then says Waiting if it is too
            // soon, and the loop waits again for what is left.
            if (wait > TimeSpan.Zero) wake.WaitOne(wait);
            // A newer request is taken next by Work.
            if (Superseded()) return;

            // When there's no reading of the song, the follow stops and the move already made
            // stands.
            if (r.Probe() is not { } reading) return;

            switch (Needle.Media.AppleMusicSeek.Check(target, movedAt, reading.Position, reading.Updated,
                        reading.Playing, DateTimeOffset.Now))
            {
                case Needle.Media.SeekCheck.Arrived:
                    return;
                case Needle.Media.SeekCheck.Wait:
                    continue;
            }
            // sent counts writes, the first included, so a seek is made at most three times.
            if (sent >= 3)
            {
                // Said once; the move already made is left as it is.
                Say("missed", $"Apple Music didn't go where its scrubber was put ({sent} times): left as it is");
                return;
            }
            if (!Needle.Media.AppleMusicSeek.MayResend(again, r.Length, reading.Length, reading.Playing,
                    DateTimeOffset.Now - first))
            {
                Say("gone", "Apple Music's song changed, or would be over by now: a seek that didn't land isn't sent again");
                return;
            }
            ++sent;
            Say("again", $"Apple Music didn't go where its scrubber was put: moving it again");
            long left;
            // Each resend keeps the same gap as Work. Every wake in between may be a newer request
            // or Dispose, which ends the follow.
            while ((left = Gap - (Environment.TickCount64 - lastMove)) > 0)
            {
                wake.WaitOne((int)left);
                if (Superseded()) return;
            }
            var seconds = Needle.Media.AppleMusicSeek.Again(again, reading.Playing,
                DateTimeOffset.Now - first);
            // If the resend can't be written, Move has already said why. No fallback runs, since a
            // move was already made.
            if (Move(r with { Seconds = seconds }) is not { } moved)
                return;  // said once, by Move
            target = moved;
        }
        }
        finally
        {
                    lock (gate) following = false;
        }
    }

    /// <summary>Whether a newer request is waiting, or this is disposed.</summary>
    private bool Superseded()
    {
        // Work takes a pending request next. Follow returning here leaves the earlier move as it
        // is.
        lock (gate) return pending is not null || disposed;
    }

    /// <summary>The value written to the scrubber, or none (said once).</summary>
    private double? Move(Request r)
    {
        for (var tries = 0; tries < 2; ++tries)
        {
            if (Scrubber() is not { } s)
                return null;
            // A negative HRESULT is a refused call. Anything else returns sent, which is null when
            // the song didn't fit.
            if (Fit(s, r, out var sent) is var hr && hr >= 0)
                return sent;
            // A refused write: said once, then the scrubber is looked up again, once.
            var kind = $"hr:{hr:X8}";
            Say(kind, $"Apple Music's scrubber refused (0x{hr:X8}){(tries == 0 ? ": looking for it again" : "")}");
            // The cached pattern is let go, so the second try finds the scrubber afresh in the
            // current window.
            Drop();
        }
        return null;
    }

    /// <summary>Where the scrubber has to go for the song's position, in its own units, then
    /// written. None is sent if its bounds don't fit the song.</summary>
    private int Fit(IUIAutomationRangeValuePattern s, Request r, out double? sent)
    {
        sent = null;
        var hr = s.get_CurrentIsReadOnly(out var ro);
        if (hr < 0) return hr;
        if ((hr = s.get_CurrentMinimum(out var minimum)) < 0) return hr;
        if ((hr = s.get_CurrentMaximum(out var maximum)) < 0) return hr;
        var readOnly = ro != 0;
        var at = Needle.Media.AppleMusicSeek.Target(r.Seconds, minimum, maximum, readOnly, r.Length);
        if (at is not { } value)
        {
            Say("unfit",
                $"Apple Music's scrubber doesn't fit the song (read-only {readOnly}, {minimum}–{maximum} s, the song {r.Length.ToString("0.#")} s): " +
                "seeks go to Windows' media controls");
            // Returning 0 here, with sent still null, is a success HRESULT. So Move doesn't look
            // for the scrubber again, and returns null so the fallback runs.
            return 0;
        }

        // This is stamped before the write, so the settle and arrival waits in Follow count from
        // when the write went out.
        movedAt = DateTimeOffset.Now;
        if ((hr = s.SetValue(value)) < 0) return hr;
        // The gap only counts from a write the scrubber took; a refused one doesn't hold back the
        // next.
        lastMove = Environment.TickCount64;
        sent = value;
        return hr;
    }

    /// <summary>The scrubber, kept for as long as the app's window is the same one.</summary>
    private IUIAutomationRangeValuePattern? Scrubber()
    {
        var window = AppleMusicWindow();
        if (window == 0)
        {
            Say("no window", "Apple Music: no window to find its scrubber in (closed to the tray?): seeks go to Windows' media controls");
            return null;
        }
        // The cache is valid only for the window it was found in. A different handle means the
        // app's window was recreated.
        if (scrubber is not null && window == scrubberWindow)
            return scrubber;
        // Apple Music was reopened - a different window, and the old one's scrubber is not
        // its own.
        Drop();

        if (automation is null)
            automation = Create();
        if (automation is null)
        {
            Say("no automation", "UI Automation isn't there: Apple Music's seeks go to Windows' media controls");
            return null;
        }
        if (condition == 0)
        {
            var hr = automation.CreatePropertyCondition(AutomationIdProperty, "LCDScrubber", out condition);
            // condition is reset to 0 so a failed or empty result isn't kept and is created again
            // next time.
            if (hr < 0 || condition == 0) { condition = 0; Say("condition", $"UI Automation: no condition (0x{hr:X8})"); return null; }
        }
        if (automation.ElementFromHandle(window, out var root) < 0 || root is null)
        {
            Say("no root", "UI Automation: Apple Music's window can't be read");
            return null;
        }
        try
        {
            if (root.FindFirst(TreeScopeDescendants, condition, out var element) < 0 || element is null)
            {
                Say("no scrubber", "Apple Music: no \"LCDScrubber\" in its window (renamed?): seeks go to Windows' media controls");
                return null;
            }
            try
            {
                if (element.GetCurrentPattern(RangeValuePattern, out var unknown) < 0 || unknown == 0)
                {
                    Say("no range", "Apple Music: \"LCDScrubber\" can't be moved (no RangeValue): seeks go to Windows' media controls");
                    return null;
                }
                try
                {
                    scrubber = (IUIAutomationRangeValuePattern)Marshal.GetObjectForIUnknown(unknown);
                }
                finally
                {
                    // GetObjectForIUnknown holds its own reference, so the one from
                    // GetCurrentPattern is released here.
                    Marshal.Release(unknown);
                }
                scrubberWindow = window;
                Say("found", "Apple Music: seeks move its own scrubber (it takes none from Windows' media controls)");
                return scrubber;
            }
            finally
            {
                Marshal.ReleaseComObject(element);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(root);
        }
    }

    /// <summary>The main window of the app's process, or 0.</summary>
    private static IntPtr AppleMusicWindow()
    {
        IntPtr window = 0;
        foreach (var p in Process.GetProcessesByName("AppleMusic"))
        {
            using (p)
            {
                // The first process with a window wins, since processes without one give 0. A
                // process that exits meanwhile throws, and is skipped.
                try { if (window == 0) window = p.MainWindowHandle; }
                catch (Exception) { }
            }
        }
        return window;
    }

    /// <summary>UI Automation over the raw interface, through CoCreateInstance; the newer
    /// class first.</summary>
    private IUIAutomation? Create()
    {
        foreach (var clsid in new[] { CUIAutomation8, CUIAutomation })
        {
            var iid = typeof(IUIAutomation).GUID;
            if (CoCreateInstance(in clsid, 0, ClsctxInprocServer, in iid, out var unknown) < 0 || unknown == 0)
                continue;
            try
            {
                // Timeouts are set on the raw pointer before it is wrapped; a failure there moves
                // on to the next class.
                Timeouts(unknown);
                return (IUIAutomation)Marshal.GetObjectForIUnknown(unknown);
            }
            catch (Exception ex) when (ex is InvalidCastException or COMException)
            {
                // A version of the class without this interface: said, and the next is tried.
                Say("create", "UI Automation: " + ex.Message);
                continue;
            }
            finally
            {
                // This releases the reference CoCreateInstance gave. The wrapper, when made, holds
                // its own, and on failure nothing leaks.
                Marshal.Release(unknown);
            }
        }
        return null;
    }

    /// <summary>Said once per cause.</summary>
    private void Say(string kind, string text)
    {
        // said isn't locked, and Say is only called from the worker thread.
        if (said.Add(kind)) Log.Info(text);
    }

    /// <summary>Releases what's cached for the window currently known, leaving the
    /// automation itself to <see cref="Release"/>.</summary>
    private void Drop()
    {
        if (scrubber is not null) Marshal.ReleaseComObject(scrubber);
        scrubber = null;
        scrubberWindow = 0;
    }

    private void Release()
    {
        try
        {
            Drop();
            if (condition != 0) Marshal.Release(condition);
            condition = 0;
            if (automation is not null) Marshal.ReleaseComObject(automation);
            automation = null;
        }
        catch (Exception) { }
    }

    /// <summary>Stops the worker, whether it is waiting for a request or following a move;
    /// it releases what it holds on its own thread.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            // A request still pending is dropped at dispose, and its fallback never runs.
            pending = null;
        }
        wake.Set();
    }

    private Request? Take()
    {
        lock (gate)
        {
            var r = pending;
            pending = null;
            return r;
        }
    }

    private bool Disposed
    {
        get { lock (gate) return disposed; }
    }

    public readonly record struct Reading(double Position, DateTimeOffset Updated, bool Playing, double Length);

    public sealed record Request(
        double Seconds, double Length,
        Func<Reading?> Probe, Action Fallback);
}
