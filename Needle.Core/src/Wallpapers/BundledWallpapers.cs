namespace Needle.Wallpapers;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Needle.Diagnostics;

/// <summary>The paintings shipped with Needle, added to what the site serves.</summary>
/// <remarks>
/// The merged catalog is the site's catalog first, then the shipped ones it does not list. When the site
/// cannot be asked, the last catalog it sent (if any) and the shipped ones are shown. A shipped painting
/// the site does not list, or cannot send, is served from the bundle.
/// </remarks>
public sealed class BundledWallpapers : IWallpaperFiles
{
   /// <summary>
   /// These names are also the subfolders of the bundle folder. A shipped painting counts only when
   /// it has a file in each of the three.
   /// </summary>
   public static readonly IReadOnlyList<string> Kinds = ["thumb", "preview", "full"];

   private readonly IWallpaperFiles site;
   private readonly string folder;
   private WallpaperCatalog? own;
   private WallpaperCatalog? lastSite;

   public BundledWallpapers(IWallpaperFiles site, string? folder = null)
   {
      this.site = site;
      this.folder = folder ?? DefaultFolder;
   }

   /// <summary>Assets/Wallpapers next to the exe.</summary>
   public static string DefaultFolder => Path.Combine(AppContext.BaseDirectory, "Assets", "Wallpapers");

   public string Library => this.site.Library;

   /// <summary>The shipped catalog as listed in originals.json; items lacking any of their files are dropped.</summary>
   public WallpaperCatalog Own => this.own ??= ReadOwn(this.folder);

   /// <summary>How many paintings are shipped, 0 when none are.</summary>
   public static int ShippedCount(string? folder = null) => ReadOwn(folder ?? DefaultFolder).Items.Count;

   /// <summary>The site's catalog (or the last one it sent when it cannot be asked), followed by the shipped ones it does not list.</summary>
   public async Task<WallpaperCatalog> CatalogAsync(CancellationToken cancel = default)
   {
      // When the site fails, lastSite keeps the catalog from the last successful call, so an
      // outage does not empty the site's part of the list.
      try
      {
         this.lastSite = await this.site.CatalogAsync(cancel);
      }
      catch (Exception ex) when (!cancel.IsCancellationRequested && (this.lastSite is not null || this.Own.Items.Count > 0))
      {
         Log.Warn($"wallpapers: no catalog from the site ({ex.Message}); {(this.lastSite is not null ? "its last one and " : "")}the bundled ones shown");
      }
      // Own is read from disk once and then kept for the life of this instance.
      return Merge(this.lastSite, this.Own);
   }

   /// <summary>The site's items then the other's (an id listed by both keeps the site's entry); the site's categories then the other's categories that the merged items use.</summary>
   public static WallpaperCatalog Merge(WallpaperCatalog? site, WallpaperCatalog own)
   {
      var items = new List<Wallpaper>(site?.Items ?? []);
      // Ids compare ignoring case, so a site item "Rose" hides a shipped "rose".
      var ids = new HashSet<string>(items.Select(w => w.Id), StringComparer.OrdinalIgnoreCase);
      foreach (var w in own.Items)
      {
         if (ids.Add(w.Id))
         {
            items.Add(w);
         }
      }

      var categories = new List<string>(site?.Categories ?? []);
      foreach (var category in own.Categories)
      {
         // Category names compare by ordinal, unlike ids. A shipped category no merged item uses
         // is left out. If every shipped "Sea" item is hidden by a site item in "Coast", then
         // "Sea" is not added.
         if (!categories.Contains(category, StringComparer.Ordinal) && items.Any(w => w.Category == category))
         {
            categories.Add(category);
         }
      }

      return new WallpaperCatalog { Categories = categories, Items = items };
   }

   /// <summary>Whether the id is one of the shipped paintings and the last loaded site catalog does not list it.</summary>
   public bool IsBundled(string id) => this.Own.Items.Any(w => Same(w.Id, id))
      && !(this.lastSite?.Items.Any(w => Same(w.Id, id)) ?? false);

   /// <summary>The site's copy, falling back on the shipped one when the site cannot send it - all three sizes.</summary>
   public async Task<string> FileAsync(string kind, string id, CancellationToken cancel = default)
   {
      // Bundled ids never go to the site. Other ids fall back to the bundle only when the catch
      // filter allows it.
      if (!this.IsBundled(id))
      {
         try
         {
            return await this.site.FileAsync(kind, id, cancel);
         }
         catch (Exception ex) when (!cancel.IsCancellationRequested && this.Own.Items.Any(w => Same(w.Id, id)))
         {
            Log.Warn($"wallpapers: {kind} of {id} not from the site ({ex.Message}); the bundled copy");
         }
      }
      return await this.FromBundleAsync(kind, id, cancel);
   }

   /// <summary>The thumb and the preview come from the installed set, the full-size one is copied into the library (through a temp file) and served from there.</summary>
   private async Task<string> FromBundleAsync(string kind, string id, CancellationToken cancel)
   {
      // Only ids that pass IsPlainId and one of the three kinds are joined into a path under the
      // folder.
      if (!WallpaperFiles.IsPlainId(id) || !Kinds.Contains(kind))
      {
         throw new ArgumentException("bad wallpaper");
      }
      var source = Path.Combine(this.folder, kind, id + ".jpg");
      if (kind != "full")
      {
         return File.Exists(source) ? source : throw new FileNotFoundException("bundled wallpaper missing", source);
      }
      // The full-size copy is made in the library only once. Later calls return the copy already
      // there.
      var kept = Path.Combine(this.Library, id + ".jpg");
      if (File.Exists(kept))
      {
         return kept;
      }
      Directory.CreateDirectory(this.Library);
      // The copy goes to a temp name first and is then moved into place. A failed or cancelled
      // copy never leaves a partial file under the name that line 117 accepts.
      var tmp = kept + ".tmp";
      await using (var from = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
      await using (var to = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
      {
         await from.CopyToAsync(to, cancel);
      }
      File.Move(tmp, kept, overwrite: true);
      return kept;
   }

   private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

   private static WallpaperCatalog ReadOwn(string folder)
   {
      try
      {
         // A file holding JSON null gives an empty catalog.
         var catalog = JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(folder, "originals.json")), WallpaperJson.Default.WallpaperCatalog) ?? new WallpaperCatalog();
         catalog.Items = catalog.Items.Where(w => WallpaperFiles.IsPlainId(w.Id) && Kinds.All(k => File.Exists(Path.Combine(folder, k, w.Id + ".jpg")))).ToList();
         return catalog;
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
      {
         Log.Warn("wallpapers: no bundled paintings (" + ex.Message + ")");
         return new WallpaperCatalog();
      }
   }
}
