using System.Runtime.InteropServices;
using Needle.Platform;
using Needle.Platform.Desktop;

namespace Needle.App.Desktop;

// The player's drag layer: a window that does not take activation; a press it
// accepts is captured, the pointer followed, and the release reported.


/// <summary>
/// The player's transport actions: play/pause, next, previous, shuffle and
/// seek.
/// </summary>
internal sealed record PlayerCommands(
   Action PlayPause,
   Action Next,
   Action Previous,
   Action Shuffle,
   Action<double> Seek);

/// <summary>
/// Never activates, so clicks on it leave focus where it was; only a press that Down accepts
/// captures the mouse.
/// </summary>
internal sealed class PlayerWindow : NativeWindow
{
   public const string ClassName = "Needle.DesktopPlayer";

   // the capture was lost behind our back (a dialog taking capture, a
   // message box)
   const uint WM_CAPTURECHANGED = 0x0215;
   const uint TME_LEAVE = 0x0000_0002;

   public Action Lost;

   public Func<int, int, bool> Down;                 // window-relative x, y - did a press start there
   public Action<int, int> Moved;
   public Action<int?, int?> Up;                     // null, null: the capture was lost, not released

   bool closing;
   bool holding;
   bool tracking;        // has TrackMouseEvent been asked for this window

   public PlayerWindow()
   {
      Create(ClassName,
         Native.WS_EX_NOACTIVATE | Native.WS_EX_NOREDIRECTIONBITMAP | Native.WS_EX_TOOLWINDOW,
         Native.WS_POPUP, 0, 0, 1, 1, "Needle Player");
   }

   protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
   {
      switch (msg)
      {
         // a click does not activate it
         case Native.WM_MOUSEACTIVATE:
            // MA_NOACTIVATE: the click is still delivered, without activating the window.
            return 3;   // MA_NOACTIVATE

         case Native.WM_LBUTTONDOWN:
            // Capture is taken only when a handle exists and Down said yes; otherwise moves and
            // the release are not reported.
            if (Down?.Invoke(Native.LoWord(lParam), Native.HiWord(lParam)) == true && Handle != 0)
            {
               holding = true;
               Native.SetCapture(Handle);
            }
            return 0;

         case Native.WM_MOUSEMOVE:
            // enables WM_MOUSELEAVE for this window until it leaves it
            if (!tracking && Handle != 0)
            {
               var track = new Native.TRACKMOUSEEVENT
               {
                  cbSize = Marshal.SizeOf<Native.TRACKMOUSEEVENT>(),
                  dwFlags = TME_LEAVE,
                  hwndTrack = Handle,
               };
               // Stays false if the call fails, so the next move asks again.
               tracking = Native.TrackMouseEvent(ref track);
            }
            // Moves are reported only while holding, with window-relative coordinates from the
            // capture.
            if (holding) Moved?.Invoke(Native.LoWord(lParam), Native.HiWord(lParam));
            return 0;

         case Native.WM_MOUSELEAVE:
            tracking = false;
            return 0;

         case Native.WM_LBUTTONUP:
            if (holding)
            {
               // Cleared before ReleaseCapture, which sends WM_CAPTURECHANGED; so that message
               // finds holding false and does not report the drag a second time.
               holding = false;
               Up?.Invoke(Native.LoWord(lParam), Native.HiWord(lParam));
               Native.ReleaseCapture();
            }
            return 0;

         case WM_CAPTURECHANGED:
            // Capture taken elsewhere ends the drag as lost, with null coordinates.
            if (holding)
            {
               holding = false;
               Up?.Invoke(null, null);
            }
            return 0;

         // the window went away without being disposed
         case Native.WM_DESTROY:
            // Dispose sets closing first, so only a destroy from elsewhere reports Lost.
            if (!closing)
            {
               Lost?.Invoke();
               return null;
            }
            break;
      }

      return null;
   }

   public override void Dispose()
   {
      closing = true;
      base.Dispose();
   }
}
