using System.Diagnostics;
using Microsoft.UI.Xaml.Media;
using Needle.Diagnostics;

namespace Needle.Ui;

/// <summary>The Interface's start clock: named marks since the process started, and the frames that follow them.</summary>
public static class Startup
{
   static readonly long start = Stopwatch.GetTimestamp();
   static readonly double before = Before();
   static readonly HashSet<string> watched = new();

   /// <summary>The milliseconds since the process started.</summary>
   public static double Now => before + Stopwatch.GetElapsedTime(start).TotalMilliseconds;

   static double Before()
   {
      // When the process start time can't be read, only the time since this clock started counts.
      try { return Math.Max(0, (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds); }
      catch (Exception) { return 0; }
   }

   /// <summary>Logs how far into the start a step came.</summary>
   public static void Mark(string what) => Log.Info($"ui: {what} at {Now:F0} ms");

   /// <summary>Runs once, on the next frame XAML draws.</summary>
   public static void NextFrame(Action then)
   {
      EventHandler<object>? once = null;
      once = (_, _) =>
      {
         CompositionTarget.Rendering -= once;
         then();
      };
      CompositionTarget.Rendering += once;
   }

   /// <summary>Marks the first frame drawn for a window, once per window.</summary>
   public static void WatchFirstFrame(string who)
   {
      if (watched.Add(who)) NextFrame(() => Mark(who + " drawn"));
   }
}
