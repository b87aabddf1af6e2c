using Needle.Diagnostics;
using Needle.Desktop;
using Needle.Live;
using Needle.Glow;
using Needle.Platform;
using Needle.Platform.Desktop;
using Needle.Rendering;
using Needle.Rendering.Live;
using Windows.System;

namespace Needle.App.Desktop;

/// <summary>
/// Shared by every monitor's window: one beat subscription, one failure count, one palette cache
/// and one trouble state for all of them.
/// </summary>
internal sealed class LiveSupport : IDisposable
{
   readonly Func<LiveLevels> levels;
   readonly HashSet<object> seers = [];
   readonly ScreenState screen = new();
   readonly LiveFailures failures = new();
   readonly DispatcherQueueTimer stopLater;

   bool wanting;
   bool unsupported;
   string trouble;

   (Artwork Art, LivePalette Palette) last = (null, LivePalette.Plain);   // PaletteOf, once each

   public LiveSupport(DispatcherQueue queue, Func<LiveLevels> levels)
   {
      this.levels = levels;

      // One-shot timer: when the last window withdraws, the beat is only dropped after three
      // seconds, and a window offering it again within them stops the timer.
      stopLater = queue.CreateTimer();
      stopLater.IsRepeating = false;
      stopLater.Interval = TimeSpan.FromSeconds(3);
      stopLater.Tick += (_, _) =>
      {
         stopLater.Stop();
         // Re-reads the count at the tick, so a window that came back in the meantime keeps the
         // beat on.
         Guard.Run("live wallpaper: listening", () => Want(seers.Count > 0));
      };

      screen.Changed += () => Changed?.Invoke();
   }

   public event System.Action Changed;
   public event System.Action TroubleChanged;

   public bool ScreenSeen => screen.DisplayOn && !screen.Locked;
   public bool LowPower => screen.LowPower;
   public Func<LiveLevels> Levels => levels;
   public string Trouble => trouble;
   /// <summary>
   /// False for good once the device is refused or the failures are blown; nothing here sets it
   /// back.
   /// </summary>
   public bool CanMake => !failures.Blown && !unsupported;

   // a device was made: "software" when it draws on the CPU, otherwise no
   // trouble
   public void Made(bool software) { if (CanMake) SetTrouble(software ? "software" : null); }

   // the device was refused, so none is asked for again
   public void Unsupported() { unsupported = true; SetTrouble("unsupported"); }

   // the device ended: whether it may be made again. Too many failures
   // within an hour and it is not
   public bool Failed()
   {
      if (failures.Blown) return false;
      // Failed records this failure at the current tick and says whether the count is still below
      // its limit.
      if (failures.Failed(Environment.TickCount64)) return true;

      Log.Warn($"live wallpaper: the graphics device failed {failures.Count} times within an hour; no live wallpaper until Needle restarts");
      SetTrouble("failing");
      return false;
   }

   // why there is no live wallpaper; TroubleChanged tells of each change
   void SetTrouble(string now)
   {
      // Same string, no event; null means no trouble.
      if (now == trouble) return;
      trouble = now;
      Guard.Run("live wallpaper: trouble", () => TroubleChanged?.Invoke());
   }

   // a window describing the beat it has a use for; the beat is listened to
   // while any of them does
   public void Seen(object who, bool seen)
   {
      // A duplicate add or a remove of an absent window changes nothing and returns here, so
      // repeated calls are harmless.
      if (!(seen ? seers.Add(who) : seers.Remove(who))) return;

      // a scene or a wallpaper comes and goes; the beat is not worth a
      // second subscription and a first audio frame each time, so a withdrawal is
      // given a few seconds for somebody to offer it again
      if (seers.Count > 0)
      {
         stopLater.Stop();
         Want(true);
      }
      else if (wanting)
      {
         // Stop before Start restarts the three seconds from this withdrawal.
         stopLater.Stop();
         stopLater.Start();
      }
   }

   void Want(bool on)
   {
      // BeatSignal is told only of changes, never twice in a row with the same value.
      if (on == wanting) return;
      wanting = on;
      BeatSignal.Want("live wallpaper", on);
   }

   // what these windows show behind a scene: read out of the artwork once
   // each, so the windows do not each ask for it
   public LivePalette PaletteOf(Artwork art)
   {
      // Compared by reference, so a new Artwork object with the same picture is read again; null
      // is cached too and gives Plain.
      if (ReferenceEquals(art, last.Art)) return last.Palette;

      var palette = art?.LivePalette ?? LivePalette.Plain;
      last = (art, palette);
      return palette;
   }

   // the last window behind the wallpaper is gone and the listening stopped
   // with it
   public void Dispose() { stopLater.Stop(); Want(false); screen.Dispose(); }
}

/// <summary>One monitor's live wallpaper drawing</summary>
internal sealed class DesktopLive : IDisposable
{
   static readonly TimeSpan RemakeDelay = TimeSpan.FromSeconds(3);

   readonly Windows.UI.Composition.Compositor c;
   readonly Windows.UI.Composition.SpriteVisual root;
   readonly LiveSupport support;
   readonly DispatcherQueue queue;
   readonly DispatcherQueueTimer remake;
   readonly string name;

   LiveStage stage;   // null while there is no device
   Windows.UI.Composition.CompositionSurfaceBrush brush;   // null while nothing is rendered
   bool pictured;     // a frame has been drawn and since not drawn over
   bool shown;        // whether this monitor is drawn at
   bool disposed;
   Artwork cover;
   int pixelWidth = 1, pixelHeight = 1;

   // the latest of each, re-sent when the device is made
   (LiveSceneKind Kind, double Reaction, double Speed) settings = (LiveSceneKind.Aurora, 1, 1);
   LivePalette palette = LivePalette.Plain;

   (System.Numerics.Vector2 Fraction, float Zoom) shift = (System.Numerics.Vector2.Zero, 1);

   /// <summary>A window for one monitor, with nothing to draw on yet - the
   /// device is made the first time the window says how big it is</summary>
   public DesktopLive(Windows.UI.Composition.Compositor compositor, DispatcherQueue queue, LiveSupport support, string name)
   {
      c = compositor;
      this.queue = queue;
      this.support = support;
      this.name = name;

      root = c.CreateSpriteVisual();

      remake = queue.CreateTimer();
      remake.IsRepeating = false;
      remake.Interval = RemakeDelay;
      remake.Tick += (_, _) => { remake.Stop(); Guard.Run("live wallpaper: made again", Remake); };
   }

   /// <summary>The visual to put in this monitor's window</summary>
   public Windows.UI.Composition.Visual Root => root;

   /// <summary>Whether there is a device</summary>
   public bool HasStage => stage != null;

   /// <summary>The kind being drawn; null while there is no brush, as
   /// between two devices</summary>
   public LiveSceneKind? Drawing => brush != null ? settings.Kind : null;

   /// <summary>The kind drawn once the first frame has come; null until
   /// then</summary>
   public LiveSceneKind? Pictured => pictured ? Drawing : null;

   /// <summary>Called when this window's state changes</summary>
   public Action StageChanged { get; set; }

   /// <summary>The window is this big and this monitor is this many pixels
   /// - the device draws them exactly</summary>
   public void Resize(double width, double height, int monitorWidth, int monitorHeight)
   {
      // Kept at least 1 so the centre point and shift fraction never work on a zero size.
      root.Size = new((float)Math.Max(width, 1), (float)Math.Max(height, 1));
      ApplyShift();

      var w = Math.Max(monitorWidth, 1);
      var h = Math.Max(monitorHeight, 1);
      pixelWidth = w; pixelHeight = h;

      // While a remake is pending, a resize does not make a device early; the timer makes it with
      // the latest size.
      if (stage != null) stage.Resize(pixelWidth, pixelHeight);
      else if (!remake.IsRunning && MakeStage())
         StageChanged?.Invoke();
   }

   bool MakeStage()
   {
      if (disposed || stage != null || !support.CanMake) return false;

      // The callbacks arrive on the stage's own threads, and a window's
      // composition belongs to its dispatcher, so each is queued there in
      // the order the device reported them
      var next = new LiveStage(support.Levels, pixelWidth, pixelHeight,
         s => queue.TryEnqueue(() => Guard.Run("live wallpaper: ready", () => Ready(s))),
         (s, why) => queue.TryEnqueue(() => Guard.Run("live wallpaper: ended", () => Ended(s, why))),
         s => queue.TryEnqueue(() => Guard.Run("live wallpaper: pictured", () => FirstFrame(s))),
         name);
      // Set before the settings are sent so callbacks that compare stage to s accept this device.
      stage = next;

      next.Set(settings.Kind, settings.Reaction, settings.Speed);
      next.SetPalette(palette);
      next.SetCover(cover);
      next.LowPower = support.LowPower;
      next.Visible = shown;
      return true;
   }

   void Ready(LiveStage s)
   {
      // A callback queued by an earlier device is ignored because stage has moved on or is null.
      if (disposed || stage != s) return;   // a device that arrived too late

      var made = s.Brush(c);
      if (made == null) return;   // no brush could be made

      // The new brush is put on the root before the old one is dropped, so the root never shows an
      // empty brush between them.
      var dropped = brush;
      brush = made;
      root.Brush = made;
      LiveStage.Drop(dropped);   // the old brush only; the device stays
      support.Made(s.Software);

      StageChanged?.Invoke();   // waiting for the first frame; pictured says whether that came
   }

   void FirstFrame(LiveStage s)
   {
      // Only the first frame after a brush counts; later ones and frames with no brush are
      // ignored.
      if (disposed || stage != s || brush == null || pictured) return;
      pictured = true;
      StageChanged?.Invoke();
   }

   void Ended(LiveStage s, LiveStageEnd why)
   {
      if (disposed || stage != s) return;

      // Cleared before Dispose so anything still queued from s fails the stage != s check.
      stage = null;
      DropBrush();
      s.Dispose();

      switch (why)
      {
         case LiveStageEnd.Unsupported: support.Unsupported(); break;
         case LiveStageEnd.AdaptersChanged:
            // Immediate, not delayed
            Log.Info("live wallpaper: the graphics adapters changed; made again");
            MakeStage();
            break;
         // Any other end counts toward the hourly limit; past it no remake is started.
         default: if (support.Failed()) remake.Start(); break;
      }

      StageChanged?.Invoke();
   }

   void Remake() { if (MakeStage()) StageChanged?.Invoke(); }

   void DropBrush()
   {
      root.Brush = null;
      LiveStage.Drop(brush);
      brush = null;
      pictured = false;
   }

   public void Apply(LiveSceneKind kind, double reaction, double speed)
   {
      // Unchanged settings are not resent; only a change of kind is logged.
      if (settings == (kind, reaction, speed)) return;

      if (settings.Kind != kind) Log.Info("live wallpaper: " + LiveCatalog.Raw(kind));
      settings = (kind, reaction, speed);
      stage?.Set(kind, reaction, speed);
   }

   public void SetPalette(LivePalette p)
   {
      if (p == palette) return;
      palette = p;
      stage?.SetPalette(p);
   }

   public void SetCover(Artwork art, bool sameSong = false)
   {
      // By reference, like the palette cache; sameSong goes to the device only when the cover
      // changes.
      if (ReferenceEquals(art, cover)) return;
      cover = art;
      stage?.SetCover(art, sameSong);
   }

   /// <summary>Shifts the drawing by <paramref name="fraction" /> of the
   /// root's size and zooms it by <paramref name="zoom" /> around its
   /// middle; both changes ease</summary>
   public void Shift(System.Numerics.Vector2 fraction, float zoom)
   {
      if (shift == (fraction, zoom)) return;
      shift = (fraction, zoom);

      // The animations are built once, on the first real shift; before that, size changes move the
      // root without easing.
      if (root.ImplicitAnimations == null)
      {
         var ease = c.CreateCubicBezierEasingFunction(
            new(Parallax.Curve.X, Parallax.Curve.Y),
            new(Parallax.Curve.Bx, Parallax.Curve.By));

         var anims = c.CreateImplicitAnimationCollection();

         var offset = c.CreateVector3KeyFrameAnimation();
         offset.Target = "Offset";
         offset.InsertExpressionKeyFrame(1f, "this.FinalValue", ease);
         offset.Duration = Parallax.Ease;
         anims["Offset"] = offset;

         // the scale eases like the offset
         var scale = c.CreateVector3KeyFrameAnimation();
         scale.Target = "Scale";
         scale.InsertExpressionKeyFrame(1f, "this.FinalValue", ease);
         scale.Duration = Parallax.Ease;
         anims["Scale"] = scale;

         root.ImplicitAnimations = anims;
      }

      ApplyShift();
   }

   // scaled around the middle (CenterPoint), then offset by a fraction of
   // the root's own size
   void ApplyShift()
   {
      // With a size of 800 by 600, zoom 1.1 grows around (400, 300), and a fraction of (0.05, 0)
      // moves it 40 to the right.
      root.CenterPoint = new(root.Size / 2, 0);
      root.Scale = new(shift.Zoom, shift.Zoom, 1);
      root.Offset = new(shift.Fraction * root.Size, 0);
   }

   /// <summary>Passes low-power mode on to the device</summary>
   public void SetLowPower(bool low) { if (stage != null) stage.LowPower = low; }

   /// <summary>Whether this monitor is drawn at</summary>
   public void SetShown(bool on)
   {
      if (on == shown) return;
      shown = on;
      // Without a device the flag is only stored; MakeStage passes it on.
      if (stage != null) stage.Visible = on;

      Log.Info(on
         ? "live wallpaper: drawing"
         : $"live wallpaper: asleep ({stage?.Presented ?? 0} frames so far)");
   }

   /// <summary>Ended: no further callbacks are delivered, and nothing touches
   /// this window's composition afterwards</summary>
   public void Dispose()
   {
      if (disposed) return;
      disposed = true;

      // Stopped first so no remake can make a new device after disposal.
      remake.Stop();

      // the compositor may already be disposed, and then owns nothing left
      // to unparent
      try { DropBrush(); } catch (ObjectDisposedException) { }

      stage?.Dispose();
      stage = null;

      // Disposed last, after the brush and device that draw into it.
      try { root.Dispose(); } catch (ObjectDisposedException) { }
   }
}
