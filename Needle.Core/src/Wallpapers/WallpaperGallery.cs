using Needle.Diagnostics;
using Needle.Localization;

namespace Needle.Wallpapers;

/// The catalogue, the wallpaper already on the desktop and the one about to go, and the
/// call that may fail - setting it.
public sealed class WallpaperGallery
{
	#region Construction
	public WallpaperGallery (IWallpaperFiles files, IDesktop desktop,
		Func<string> licenceStatus, Func<OwnWallpaperSet?>? published = null,
		Func<long>? nowMs = null, Func<string?>? lockPicture = null)
	{
		this.files = files;
		this.desktop = desktop;
		licence = licenceStatus;
		this.published = published;
		clock = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds ());
		this.lockPicture = lockPicture;
		Items = Array.Empty<Wallpaper> ();
		Categories = Array.Empty<string> ();
	}

	readonly IWallpaperFiles files;
	readonly IDesktop? desktop;
	readonly Func<string> licence;
	readonly Func<OwnWallpaperSet?>? published;
	readonly Func<long> clock;
	readonly Func<string?>? lockPicture;

	/// How many wallpapers the trial shows.
	public const int FreeCount = 5;

	/// The newer of what was published and what this gallery last put down itself.
	OwnWallpaperSet? LastSet => published?.Invoke () is { } given && (mine == null || given.AtMs >= mine.AtMs)
		? given : mine;
	#endregion

	#region State
	public enum Phase { Loading, Ready, Failed }

	public Phase State { get; private set; }
	public IReadOnlyList<Wallpaper> Items { get; private set; }
	public IReadOnlyList<string> Categories { get; private set; }

	/// null is the whole catalogue.
	public string? Category { get; private set; }

	public Wallpaper? Selected { get; private set; }

	/// The id being set, or null.
	public string? Applying { get; private set; }

	/// The id on the desktop, read when the gallery opens.
	public string? OnDesktop { get; private set; }

	/// The id on Needle Lock.
	public string? OnLock { get; private set; }

	public string? Problem { get; private set; }

	/// True while the picker panel is hidden.
	public bool PanelHidden { get; set; }

	public bool Trying => licence () == "trial";

	/// Whether the licence allows setting a wallpaper at all.
	public bool Allowed => licence () is "free" or "trial" or "activated";

	/// What the trial cuts off - zero otherwise.
	public int LockedCount => Trying ? Math.Max (0, Items.Count - FreeCount) : 0;
	#endregion

	#region Events
	public event Action? Changed;
	public event Action<Wallpaper>? Picked;

	/// Needle has put a picture on the desktop.
	public event Action<OwnWallpaperSet>? DesktopSet;

	/// A wallpaper went to Needle Lock, to the desktop or to both.
	public event Action<WallpaperSetDone>? SetDone;
	#endregion

	#region Loading
	public async Task OpenAsync ()
	{
		Problem = null;
		ReadDesktop ();
		ReadLock ();
		Changed?.Invoke ();
		await LoadCatalogAsync ();
	}

	/// A catalogue that can't be fetched only fails the gallery when there is nothing to
	/// show from before.
	async Task LoadCatalogAsync ()
	{
		// Loading is shown only the first time; a reload leaves the old grid on screen.
		if (Items.Count == 0) State = Phase.Loading;
		Changed?.Invoke ();
		try {
		var catalog = await files.CatalogAsync ();
		Items = catalog.Items;
		Categories = catalog.Categories;
		State = Phase.Ready;
		// The selection survives a reload when it is still shown; otherwise the first shown item
		// is taken, and nothing changes if none is shown.
		if (Selected is { } selected && Shown.Any (w => w.Id == selected.Id)) Select (selected);
		else if (Shown.FirstOrDefault () is { } first) Select (first);
		}
		catch (Exception ex) {
		  Log.Warn ("wallpapers: no catalog (" + ex.Message + ")");
		  // A failed reload with items already loaded stays Ready.
		  if (Items.Count == 0) State = Phase.Failed;
		}
		Changed?.Invoke ();
	}
	#endregion

	#region Showing
	/// Shown is Items, run through licence and category - computed rather than stored,
	/// because the licence changes while the gallery is open. While the trial holds it is
	/// the first five of Items.
	public IReadOnlyList<Wallpaper> Shown => Trying
		? [.. Items.Take (FreeCount)]
		: Category == null ? Items : [.. Items.Where (w => w.Category == Category)];

	/// A chip that leaves the selection with nothing to show keeps whatever it had - the
	/// preview above the grid never loses its picture to an empty pill.
	public void Show (string? category)
	{
		Category = category;
		if (Selected != null && Shown.Any (w => w.Id == Selected.Id)) {
		Changed?.Invoke ();
		return;
		}
		if (Shown.FirstOrDefault () is { } first) Select (first);
		else Changed?.Invoke ();
	}

	public void Select (Wallpaper w)
	{
		Selected = w;
		Problem = null;
		Changed?.Invoke ();
		Picked?.Invoke (w);
	}

	/// The arrow keys and both swipe axes - one place the bounds are enforced.
	public void Move (int step)
	{
		var shown = Shown;
		if (Selected is not { } at) return;
		// -1 when the selection has been filtered out, and then the move does nothing.
		var from = shown.ToList ().FindIndex (w => w.Id == at.Id);
		if (from < 0 || from + step < 0 || from + step >= shown.Count) return;
		Select (shown [from + step]);
	}

	/// What to keep decoded beside the selection, in the order the flip needs them -
	/// the next card, then the one before it.
	public IEnumerable<Wallpaper> Neighbours (Wallpaper w)
	{
		var shown = Shown;
		var at = shown.ToList ().FindIndex (x => x.Id == w.Id);
		if (at < 0) yield break;
		// Next first, then previous: at the first card only the next one is given, at the last
		// only the previous.
		foreach (var n in new [] { at + 1, at - 1 })
			if (n >= 0 && n < shown.Count) yield return shown [n];
	}
	#endregion

	#region Set
	/// Fetches the selected wallpaper and puts it on the desktop, on Needle Lock or on both.
	public async Task ApplyAsync (string? monitor = null, WallpaperTarget target = WallpaperTarget.Desktop)
	{
		// A second call while one is running returns at once, so two sets never overlap.
		if (!Allowed || Selected is not { } w || Applying != null) return;
		// A trial user can only set one of the first five; Selected may still hold a wallpaper
		// picked before the trial began.
		if (Trying && !Shown.Any (x => x.Id == w.Id)) return;
		Applying = w.Id;
		Problem = null;
		Changed?.Invoke ();
		try {
		var file = await files.FileAsync ("full", w.Id);
		// Records what was actually done, so a target whose seam is missing is left out of
		// SetDone.
		WallpaperTarget did = 0;
		OwnWallpaperSet? set = null;
		if (WallpaperTargets.HasDesktop (target) && desktop != null) {
			// Read before desktop.Set, since afterwards the displays already show the new file.
			var before = Before (monitor);
			desktop.Set (file, monitor);
			// Stored in mine as well, so LastSet prefers this set until a newer published one
			// arrives.
			set = mine = new (Path.GetFullPath (file), monitor, before, clock ());
			OnDesktop = w.Id;
			did |= WallpaperTarget.Desktop;
			Log.Info ("wallpapers: " + w.Id + " on " + (monitor == null ? "every monitor" : monitor));
			DesktopSet?.Invoke (set);
		}
		// Needle Lock is only marked here; the picture path reaches it through SetDone.
		if (WallpaperTargets.HasLock (target) && lockPicture != null) {
			OnLock = w.Id;
			did |= WallpaperTarget.Lock;
			Log.Info ($"wallpapers: {w.Id} on Needle Lock");
		}
		// Nothing is raised when neither seam was present.
		if (did != 0) SetDone?.Invoke (new (did, Path.GetFullPath (file), set));
		}
		catch (Exception ex) {
		  Log.Warn ($"wallpapers: {w.Id} couldn't be set ({ex.Message})");
		  // Any failure, from the download or from the desktop, shows the same message; the detail
		  // goes only to the log.
		  Problem = Strings.Get ("Wallpapers.CouldntGet");
		}
		finally {
		  // Cleared in finally, so a failed set never blocks the next one.
		  Applying = null;
		  Changed?.Invoke ();
		}
	}

	/// The wallpaper of each display, and the one recorded, as they were before the set.
	string?[] Before (string? monitor)
	{
		try {
		var names = new List<string?> ();
		foreach (var m in monitor != null ? (IReadOnlyList<string?>)[monitor] : desktop!.Monitors)
		  names.Add (desktop!.Wallpaper (m));
		names.Add (desktop!.Recorded);
		// Blank names are dropped and the same path in different case is kept once, so the list
		// holds only distinct earlier pictures.
		return [.. names.Where (n => !string.IsNullOrWhiteSpace (n)).Distinct (StringComparer.OrdinalIgnoreCase)];
		}
		catch (Exception ex) {
		  Log.Warn ("wallpapers: the desktop before the set not read (" + ex.Message + ")");
		  // A failed read only costs the record of earlier pictures; the set itself still goes
		  // ahead.
		  return [];
		}
	}

	/// The last set this gallery made itself.
	OwnWallpaperSet? mine;

	/// The wallpaper id when the file sits in Needle's own library - null is a wallpaper
	/// Needle didn't put down.
	string? Ours (string path)
	{
		// An empty path, as the desktop may report when it has no picture, is treated as not ours.
		if (path.Length == 0) return null;
		var dir = Path.GetDirectoryName (Path.GetFullPath (path));
		// Trailing separators are trimmed on both sides, so "...\Wallpapers\" and "...\Wallpapers"
		// compare equal.
		return dir != null && string.Equals (dir.TrimEnd ('\\', '/'),
		  Path.GetFullPath (files.Library).TrimEnd ('\\', '/'), StringComparison.OrdinalIgnoreCase)
		  ? Path.GetFileNameWithoutExtension (path) : null;
	}

	/// Reads again which wallpaper the desktop shows.
	public void DesktopChanged ()
	{
		var was = OnDesktop;
		ReadDesktop ();
		if (OnDesktop != was) Changed?.Invoke ();
	}

	public void LockChanged ()
	{
		var was = OnLock;
		ReadLock ();
		if (OnLock != was) Changed?.Invoke ();
	}

	void ReadLock () => OnLock = lockPicture?.Invoke () is { } p ? Ours (p) : null;
	#endregion

	#region Reading
	void ReadDesktop ()
	{
		// Kept so that a monitor still showing the earlier wallpaper can restore the mark below.
		var kept = OnDesktop;
		OnDesktop = null;
		if (desktop == null) return;
		try {
		var own = LastSet;
		var now = clock ();
		// With an own set on record, its Seen decides what each reported path means; with a null
		// monitor the first monitor stands in.
		string? Read (string? m) => own == null ? desktop.Wallpaper (m)
		  : own.Seen (desktop.Wallpaper (m), m ?? desktop.Monitors.FirstOrDefault (), now);
		OnDesktop = Ours (Read (null));
		// The earlier mark stays while any monitor still shows it.
		if (kept != null && kept != OnDesktop && desktop.Monitors.Any (m => Ours (Read (m)) == kept))
		  OnDesktop = kept;
		}
		catch (Exception ex) { Log.Warn ("wallpapers: desktop not read (" + ex.Message + ")"); }
	}
	#endregion

	#region Seams
	/// Puts the gallery in a given state without loading anything.
	public void Pose (string? category = null, string? selected = null, string? onDesktop = null,
		string? applying = null, string? problem = null, bool panelHidden = false, string? onLock = null)
	{
		Category = category;
		// An id missing from Items falls back to the first shown item.
		Selected = selected == null ? null : Items.FirstOrDefault (w => w.Id == selected);
		Selected ??= Shown.FirstOrDefault ();
		OnDesktop = onDesktop;
		OnLock = onLock;
		Applying = applying;
		Problem = problem;
		PanelHidden = panelHidden;
		Changed?.Invoke ();
	}

	/// Puts the gallery in the failed state.
	public void PoseFailed ()
	{
		State = Phase.Failed;
		Items = Array.Empty<Wallpaper> ();
		Selected = null;
		Changed?.Invoke ();
	}
	#endregion
}
