using Needle.Wallpapers;

namespace Needle.Tests.Core;

public class WallpaperGalleryTests
{
	/// <summary>
	/// Serves count wallpapers, w1 to wN, in one category, each file at /tmp/&lt;id&gt;.jpg.
	/// </summary>
	private sealed class Files(int count) : IWallpaperFiles
	{
		public Task<WallpaperCatalog> CatalogAsync(CancellationToken cancel = default) => Task.FromResult(new WallpaperCatalog
		{
			Categories = ["Sea"],
			Items = [.. Enumerable.Range(1, count).Select(i => new Wallpaper { Id = "w" + i, Title = "W" + i, Category = "Sea" })],
		});

		public Task<string> FileAsync(string kind, string id, CancellationToken cancel = default) => Task.FromResult("/tmp/" + id + ".jpg");

		public string Library => "/tmp";
	}

	private sealed class Desktop : IDesktop
	{
		/// <summary>
		/// Every wallpaper set is recorded here, in order.
		/// </summary>
		public List<string> Sets = [];
		public IReadOnlyList<string> Monitors => ["one"];
		public string Wallpaper(string monitor = null!) => "";
		public void Set(string file, string monitor = null!) => Sets.Add(file);
		public string Recorded => "";
	}

	[Fact]
	public async Task TheTrialShowsAndSetsOnlyTheFirstFive()
	{
		var desktop = new Desktop();
		// The gallery reads status through the delegate each time, so changing it later changes
		// what it shows without reopening.
		var status = "trial";
		var gallery = new WallpaperGallery(new Files(8), desktop, () => status);
		await gallery.OpenAsync();

		Assert.Equal(WallpaperGallery.Phase.Ready, gallery.State);
		// During the trial FreeCount are shown and the rest counted as locked: 8 - 5 = 3.
		Assert.Equal(WallpaperGallery.FreeCount, gallery.Shown.Count);
		Assert.Equal(3, gallery.LockedCount);

		// A sixth picked before the trial began is not set.
		gallery.Select(new Wallpaper { Id = "w6" });
		await gallery.ApplyAsync();
		Assert.Empty(desktop.Sets);

		// Shown[4] is the fifth, the last free one, so it is set.
		gallery.Select(gallery.Shown[4]);
		await gallery.ApplyAsync();
		Assert.Equal(["/tmp/w5.jpg"], desktop.Sets);

		// Activation lifts the lock at once: all 8 shown, none locked.
		status = "activated";
		Assert.Equal(8, gallery.Shown.Count);
		Assert.Equal(0, gallery.LockedCount);
	}

	[Fact]
	public async Task AnEndedTrialSetsNothing()
	{
		var desktop = new Desktop();
		// After the trial Allowed is false, and Apply sets nothing even for the first wallpaper.
		var gallery = new WallpaperGallery(new Files(3), desktop, () => "trialOver");
		await gallery.OpenAsync();
		gallery.Select(gallery.Shown[0]);
		await gallery.ApplyAsync();
		Assert.False(gallery.Allowed);
		Assert.Empty(desktop.Sets);
	}

	/// <summary>
	/// Every call to the site fails, as when offline.
	/// </summary>
	private sealed class NoSite(string library) : IWallpaperFiles
	{
		public Task<WallpaperCatalog> CatalogAsync(CancellationToken cancel = default) => throw new HttpRequestException("offline");
		public Task<string> FileAsync(string kind, string id, CancellationToken cancel = default) => throw new HttpRequestException("offline");
		public string Library => library;
	}

	[Fact]
	public async Task AShippedPaintingIsListedAndSetWithoutTheSite()
	{
		var library = Directory.CreateTempSubdirectory("needle-wallpapers").FullName;
		var desktop = new Desktop();
		// BundledWallpapers lists the shipped paintings and writes them into Library, so one can
		// be set with the site unreachable.
		var gallery = new WallpaperGallery(new BundledWallpapers(new NoSite(library)), desktop, () => "trial");
		await gallery.OpenAsync();
		gallery.Select(gallery.Shown[^1]);
		await gallery.ApplyAsync();
		Assert.Equal([Path.Combine(library, gallery.Shown[^1].Id + ".jpg")], desktop.Sets);
		Assert.True(File.Exists(desktop.Sets[0]));
		Directory.Delete(library, true);
	}
}
