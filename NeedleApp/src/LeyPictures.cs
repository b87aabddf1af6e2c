using System.Threading;
using Needle.Diagnostics;
using Needle.Platform.Shell;
using Needle.Rendering;
using Windows.System;

namespace Needle.App;

/// What the cards show by shape, fetched apart from them.
///
/// Asking the shell for one draws it on the asking thread, so the
/// pictures are drawn on a background STA thread of their own, and one
/// that is no longer wanted when it comes in is dropped.
static class LeyPictures
	{
	/// <summary>
	/// Edge length in pixels asked of the shell for each picture.
	/// </summary>
	private const int Size = 160;

	/// <summary>
	/// A null entry means the shell gave no picture; it still counts as made, so it is not drawn
	/// again.
	/// </summary>
	private static readonly Dictionary<string, Artwork?> made = new(StringComparer.OrdinalIgnoreCase);
	private static readonly HashSet<string> asked = new(StringComparer.OrdinalIgnoreCase);

	public static Artwork? Of(string path) => made.GetValueOrDefault(path);

	/// Asks for a bunch of these, and says arrived when one comes in.
	public static void Want(IReadOnlyList<string> paths, DispatcherQueue queue, Action arrived)
		{
		HashSet<string> keep = new(paths, StringComparer.OrdinalIgnoreCase);
		// Paths no longer wanted are forgotten, so they are asked for
		// again when they come back.
		foreach (string? p in asked.Where(p => !keep.Contains(p)).ToList())
			{ asked.Remove(p!); made.Remove(p!); }
		// HashSet.Add is false for a path already asked, so only new paths go to the worker, and a
		// path repeated in the list is drawn once.
		var fresh = paths.Where(asked.Add).ToList();
		if (fresh.Count is 0) return;

		var worker = new Thread(() =>
			{
			foreach (var path in fresh)
				{
				var draw = ShellFiles.Picture(path, Size);
				var art = draw is var (w, h, px) ? new Artwork { Key = "ley:" + path, Width = w, Height = h, Pixels = px } : null;
				queue.TryEnqueue(() => Guard.Run("ley: a picture", () =>
					{
					// Runs on the dispatcher thread, so the collections are only touched there; a
					// path dropped while it was being drawn is not stored.
					if (!asked.Contains(path)) return;
					made[path] = art;
					arrived();
					}));
				}
			})
			{ IsBackground = true, Name = "Ley pictures" };
		// The shell is asked from this thread, so it is made STA before it starts.
		worker.SetApartmentState(ApartmentState.STA);
		worker.Start();
		}
	}
