using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Needle.Diagnostics;

namespace Needle.Platform.Shell;

/// <summary>
/// Drop files on our window: the classic thing that OLE drag-drop is actually for.
/// </summary>
public sealed class FileDrop : global::System.IDisposable
{
  /// <summary>
  /// Called when files come over the window, with the pointer. Returns whether they may be
  /// dropped.
  /// </summary>
  public global::System.Func<(int X, int Y), bool>? Entered { get; set; }

  /// <summary>Called while an accepted drag moves over the window.</summary>
  public global::System.Action<(int X, int Y)>? Moved { get; set; }

  /// <summary>Called when the drag leaves the window without dropping.</summary>
  public global::System.Action? Left { get; set; }

  /// <summary>Called when something is dropped on the window.</summary>
  public global::System.Action<global::System.Collections.Generic.IReadOnlyList<string>, (int X, int Y)>? Dropped { get; set; }

  /// <summary>
  /// While set, drags coming over the window are refused.
  /// </summary>
  public bool Ignoring { get; set; }

  private readonly nint window;
  private readonly Target target;
  private bool registered;
  private bool oleStarted;

  /// <summary>
  /// OLE is a mode for the thread, not a call: it has to be set before a window can take drops.
  /// </summary>
  [DllImport("ole32.dll")]
  private static extern int OleInitialize(nint reserved);

  /// <summary>And this is what finally lets OLE go (COM refcounts it, so this matches).</summary>
  [DllImport("ole32.dll")]
  private static extern void OleUninitialize();

  /// <summary>Takes drops for a window.</summary>
  [DllImport("ole32.dll")]
  private static extern int RegisterDragDrop(nint window, IDropTargetCom target);

  /// <summary>No more drops for a window.</summary>
  [DllImport("ole32.dll")]
  private static extern int RevokeDragDrop(nint window);

  /// <summary>A store given to us is ours to give back.</summary>
  [DllImport("ole32.dll")]
  private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

  /// <summary>How many files there are (index -1), or one of them.</summary>
  [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
  private static extern uint DragQueryFileW(nint drop, uint index, [Out] char[]? file, uint length);

  /// <param name="window">The window, as a raw window handle.</param>
  public FileDrop(nint window)
  {
    this.window = window;
    // The target is held in a field for the life of this object, since OLE keeps calling it until
    // the window is revoked.
    this.target = new Target(this);
    var init = OleInitialize(0);

    // S_FALSE already means this thread was in a mode of its own already, which is all
    // it asks for: it isn't an error here, and counts the same.
    if (init < 0)
    {
      Log.Warn($"file drop: OLE didn't start on this thread (0x{init:X8}): no drops");
      return;
    }
    oleStarted = true;
    // Registration needs OLE already started on this thread; on failure OLE stays started and
    // Dispose still ends it.
    var hr = RegisterDragDrop(window, target);
    if (hr < 0)
    {
      Log.Warn($"file drop: the window didn't take drops (0x{hr:X8})");
      return;
    }
    registered = true;
  }

  /// <summary>Gives the window back, and lets OLE go.</summary>
  public void Dispose()
  {
    // Revoked before OLE is let go, since revoking needs OLE still running on the thread.
    if (registered) RevokeDragDrop(window);
    registered = false;
    // Each successful OleInitialize, S_FALSE included, is matched by exactly one OleUninitialize;
    // clearing the flags makes a second Dispose do nothing.
    if (oleStarted) OleUninitialize();
    oleStarted = false;
  }

  /// <summary>Whether this data offers files at all: asked before anything else about it.</summary>
  private static bool HasFiles(IDataObject data)
  {
    var format = Format();
    try
    {
      return data.QueryGetData(ref format) == 0;
    }
    catch (COMException)
    {
      // Some sources refuse to be asked at all, which is no.
      return false;
    }
  }

  /// <summary>
  /// The files of this data, as paths. Sources that don't give a file list give none.
  /// </summary>
  public static IReadOnlyList<string> Paths(IDataObject data)
  {
    var format = Format();
    var paths = new List<string>();
    try
    {
      data.GetData(ref format, out var medium);
      try
      {
        var drop = medium.unionmember;
        // Index 0xFFFFFFFF asks for the number of files rather than a name; the count is taken
        // once, before the loop.
        for (uint i = 0, count = DragQueryFileW(drop, 0xFFFFFFFF, null, 0); i < count; i++)
        {
          var length = DragQueryFileW(drop, i, null, 0);
          // A zero length means that entry can't be read, so it is skipped rather than added as an
          // empty path.
          if (length == 0) continue;

          // The count from the first query excludes the terminating null, so one more char is
          // allocated for it; the string is cut back to the count. A 12-character path gets a
          // 13-char buffer.
          var file = new char[length + 1];
          if (DragQueryFileW(drop, i, file, length + 1) > 0) paths.Add(new string(file, 0, (int)length));
        }
      }
      finally
      {
        // An empty medium (no handle and no releaser) is skipped rather than handed to
        // ReleaseStgMedium.
        if (medium.unionmember != 0 || medium.pUnkForRelease != null) ReleaseStgMedium(ref medium);
      }
    }
    catch (COMException e)
    {
      Log.Warn($"file drop: the files weren't read (0x{e.HResult:X8})");
    }
    return paths;
  }

  /// <summary>The one kind of data asked for: the Windows file list, on memory.</summary>
  private static FORMATETC Format() => new FORMATETC
  {
    cfFormat = CfHdrop,
    dwAspect = DVASPECT.DVASPECT_CONTENT,
    lindex = -1,
    tymed = TYMED.TYMED_HGLOBAL,
  };

  /// <summary>The drop effects used: none, or a copy.</summary>
  private const uint DropEffectNone = 0;
  private const uint DropEffectCopy = 1;

  /// <summary>CF_HDROP, the format of the file list.</summary>
  private const short CfHdrop = 15;

  /// <summary>The pointer, unpacked from OLE's packed point (x in the low half).</summary>
  private static (int X, int Y) Point(long point) => ((int)(point & 0xFFFFFFFF), (int)(point >> 32));

  /// <summary>What OLE is given, in its own words.</summary>
  private sealed class Target : IDropTargetCom
  {
    private FileDrop? owner;
    private bool taken;

    public Target(FileDrop owner) => this.owner = owner;

    public int DragEnter(IDataObject data, uint keys, long point, ref uint effect)
    {
      // Cleared first so an exception from Entered leaves the drag refused.
      taken = false;
      try
      {
        // The checks short-circuit: Entered is only asked when not ignoring and the data offers a
        // file list, and a missing handler means refused.
        taken = !owner!.Ignoring && HasFiles(data) && (owner.Entered?.Invoke(Point(point)) ?? false);
      }
      catch (global::System.Exception e)
      {
        Log.Error("file drop: enter", e);
      }
      // The pointer only: a drop is copied in, and leaves the original where it is.
      effect = taken ? DropEffectCopy & effect : DropEffectNone;
      // Every call returns S_OK even after an exception, so a failing handler never reaches OLE as
      // an error.
      return 0;
    }

    public int DragOver(uint keys, long point, ref uint effect)
    {
      try
      {
        // Moves are only passed on for a drag that was taken.
        if (taken) owner!.Moved?.Invoke(Point(point));
      }
      catch (global::System.Exception e)
      {
        Log.Error("file drop: over", e);
      }
      effect = taken ? DropEffectCopy & effect : DropEffectNone;
      return 0;
    }

    public int DragLeave()
    {
      try
      {
        if (taken) owner!.Left?.Invoke();
      }
      catch (global::System.Exception e)
      {
        Log.Error("file drop: leave", e);
      }
      taken = false;
      return 0;
    }

    public int Drop(IDataObject data, uint keys, long point, ref uint effect)
    {
      // The flag is read and cleared before anything else, so a throwing handler can't leave the
      // next drag looking taken; OLE sends no DragLeave after Drop.
      var take = taken;
      taken = false;
      effect = DropEffectNone;
      try
      {
        if (!take) return 0;

        var files = Paths(data);
        if (files.Count == 0)
        {
          // A taken drag that yields no paths ends as a leave, so the app that saw Entered always
          // sees either Dropped or Left.
          owner!.Left?.Invoke();
          return 0;
        }
        effect = DropEffectCopy;
        owner!.Dropped?.Invoke(files, Point(point));
      }
      catch (global::System.Exception e)
      {
        Log.Error("file drop: drop", e);
      }
      return 0;
    }
  }

  /// <summary>
  /// IDropTarget, raw: the point arrives packed in a long (x in the low half), and every
  /// call returns its HRESULT as it is.
  /// </summary>
  [ComImport]
  [Guid("00000122-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IDropTargetCom
  {
    /// <summary>The drag has just come in.</summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int DragEnter([In, MarshalAs(UnmanagedType.Interface)] IDataObject data, uint keys, long point, ref uint effect);

    /// <summary>The drag is moving.</summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int DragOver(uint keys, long point, ref uint effect);

    /// <summary>Gone without a drop.</summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int DragLeave();

    /// <summary>Dropped.</summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Drop([In, MarshalAs(UnmanagedType.Interface)] IDataObject data, uint keys, long point, ref uint effect);
  }
}
