using Needle.Diagnostics;
using Needle.Island;
using Needle.Localization;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace Needle.Platform.Shell;

/// <summary>
/// Windows' share sheet for files and folders, opened over one of our windows.
/// </summary>
public static class ShareSheet
{
	/// <summary>The windows whose sheet already asks us for what to share.</summary>
	static readonly HashSet<nint> asked = [];

	/// <summary>What the sheet opened last is to share.</summary>
	static IReadOnlyList<string> files = [];

	/// <summary>Opens the share sheet over <paramref name="window"/> with these paths.</summary>
	public static void Show(nint window, IReadOnlyList<string> paths)
	{
		if (paths.Count == 0) return;
		files = paths.ToList();
		// The sheet asks the window for its data as it opens: one handler a window, reading the latest paths.
		if (asked.Add(window)) DataTransferManagerInterop.GetForWindow(window).DataRequested += Requested;
		DataTransferManagerInterop.ShowShareUIForWindow(window);
	}

	static async void Requested(DataTransferManager sender, DataRequestedEventArgs e)
	{
		// The files are opened as storage items, which takes a while: the sheet waits for the deferral.
		var deferral = e.Request.GetDeferral();
		try
		{
			var items = new List<IStorageItem>();
			foreach (var path in files)
				items.Add(Directory.Exists(path) ? await StorageFolder.GetFolderFromPathAsync(path) : await StorageFile.GetFileFromPathAsync(path));
			// The sheet refuses data without a title.
			e.Request.Data.Properties.Title = files.Count == 1 ? LeyShelf.NameOf(files[0]) : Strings.Format("M9.Ley.Files", files.Count);
			e.Request.Data.SetStorageItems(items);
		}
		catch (Exception ex)
		{
			// A file gone or unreadable since it was shelved: the sheet says so rather than sharing part.
			Log.Warn("share: the files weren't handed on (" + ex.Message + ")");
			e.Request.FailWithDisplayText(ex.Message);
		}
		finally { deferral.Complete(); }
	}
}
