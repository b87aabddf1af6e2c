using System;

namespace Needle.Mirror;

// Left out (README): Types.cs's MirrorLook and MirrorDo are built.
#if false
// What the mirror's tray mark shows.
public enum MirrorLook
{
  // No camera, and the bar offers to start one.
  Off,

  // A live frame, and the bar offers to stop.
  On,

  // Opened, but no frame has come yet.
  Starting,

  // The camera is silent or another app may be holding it, and the bar offers to try again.
  NoAccess,
}

// What one happening leaves the mirror needing.
[Flags]
public enum MirrorDo
{
  None = 0,

  // A camera to start. Its attempt is the latest click.
  Start = 1,

  // A camera to stop.
  Stop = 2,

  // The mark to say what Look says now.
  Redraw = 4,
}
#endif

// Where the mirror is, as far as the mark can show it.
public sealed class MirrorSwitch
{
  // How long the mark keeps its no-camera sign, enough to read.
  public const double NoAccessSeconds = 3;

  public MirrorLook Look { get; private set; }

  // The attempt the open camera was started for, so only its own answer is heard.
  public int Run { get; private set; }

  // The trouble the no-access sign stands for, until it fades.
  public MirrorTrouble? Trouble { get; private set; }

  // When the no-access sign fades.
  public double NoAccessUntil { get; private set; }

  // Whether the camera is asked for: starting or already on.
  public bool CameraWanted => Look is MirrorLook.On or MirrorLook.Starting;

  public MirrorDo Click()
  {
    if (CameraWanted)
    {
      // A click while the camera is wanted turns it off.
      Look = MirrorLook.Off;
      return MirrorDo.Stop | MirrorDo.Redraw;
    }

    Look = MirrorLook.Starting;
    Trouble = null;
    // A new attempt number makes answers from any earlier attempt fail the Run check and be
    // ignored.
    Run++;

    return MirrorDo.Start | MirrorDo.Redraw;
  }

  public MirrorDo Started(int run)
  {
    // A late Started from an attempt already stopped or failed must not turn the mark on.
    if (run != Run || Look != MirrorLook.Starting)
    {
      return MirrorDo.None;
    }

    Look = MirrorLook.On;

    return MirrorDo.Redraw;
  }

  public MirrorDo Failed(int run, MirrorTrouble why, double now)
  {
    if (run != Run || !CameraWanted)
    {
      return MirrorDo.None;
    }

    // A lost camera goes straight back to Off without the no-access sign.
    Trouble = null;

    if (why == MirrorTrouble.Lost)
    {
      Look = MirrorLook.Off;

      return MirrorDo.Stop | MirrorDo.Redraw;
    }

    Look = MirrorLook.NoAccess;
    Trouble = why;
    NoAccessUntil = now + NoAccessSeconds;

    return MirrorDo.Stop | MirrorDo.Redraw;
  }

  public MirrorDo Off()
  {
    var was = Look;

    if (was == MirrorLook.Off)
    {
      return MirrorDo.None;
    }

    Look = MirrorLook.Off;
    Trouble = null;

    // Only an open or opening camera needs stopping; a no-access mark just needs redrawing.
    return (was is MirrorLook.On or MirrorLook.Starting ? MirrorDo.Stop : MirrorDo.None) | MirrorDo.Redraw;
  }

  // Lets the no-access sign fade once it has read, so the mark does not say noaccess for a recovered camera.
  public MirrorDo Tick(double now)
  {
    // Ticks before the deadline or in any other look change nothing.
    if (Look != MirrorLook.NoAccess || now < NoAccessUntil)
    {
      return MirrorDo.None;
    }

    Look = MirrorLook.Off;
    Trouble = null;

    return MirrorDo.Redraw;
  }
}
