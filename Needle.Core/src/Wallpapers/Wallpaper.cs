namespace Needle.Wallpapers;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>One wallpaper as the painting site lists it.</summary>
public sealed record Wallpaper
{
   /// <summary>The id the site lists it under.</summary>
   [JsonPropertyName("id")]
   public string Id { get; init; } = "";

   [JsonPropertyName("title")]
   public string Title { get; init; } = "";

   /// <summary>The group it is listed under.</summary>
   [JsonPropertyName("category")]
   public string Category { get; init; } = "";
}

/// <summary>
/// The shape of the catalog JSON. The shipped originals.json uses it too.
/// </summary>
public sealed class WallpaperCatalog
{
   /// <summary>The group names, in order.</summary>
   [JsonPropertyName("categories")]
   public List<string> Categories { get; set; } = [];

   /// <summary>The wallpapers, in order.</summary>
   [JsonPropertyName("items")]
   public List<Wallpaper> Items { get; set; } = [];
}
