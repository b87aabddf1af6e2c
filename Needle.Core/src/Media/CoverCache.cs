using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Needle.Diagnostics;
using Needle.Storage;

namespace Needle.Media;

/// <summary>
/// The folder of covers drawn off the web, each keyed by the URL the file sits behind. The key is hashed for a name, so the folder is plain junk as well as plain covers: deleting it loses nothing but time.
/// </summary>
public sealed class CoverCache(string folder, long limit = CoverCache.DefaultLimit)
{
    public const long DefaultLimit = 128L << 20;

    public const int MaxFiles = 3000;

    /// <summary>
    /// How long a note of a missing cover counts when it says nothing of its own.
    /// </summary>
    public static readonly System.TimeSpan MissingFor = System.TimeSpan.FromDays(1);

    public string Folder { get; } = folder;

    public static string DefaultFolder => NeedleData.CoversFolder;

    /// <summary>
    /// The name a cover keyed by this string sits behind, without its extension.
    /// </summary>
    public static string FileName(string key)
    {
        // Only the first 16 of the 32 hash bytes are kept, so a name is 32 hex characters; the
        // same key always gives the same name.
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key));
        return System.Convert.ToHexStringLower(hash.AsSpan(0, 16));
    }

    /// <summary>
    /// The extension tells a cover, an enlargement and a miss note apart, so one key can hold all
    /// three side by side.
    /// </summary>
    private string Cover(string key) => Path.Combine(Folder, FileName(key) + ".jpg");
    private string Enlarged(string key) => Path.Combine(Folder, FileName(key) + ".up");
    private string None(string key) => Path.Combine(Folder, FileName(key) + ".none");

    /// <summary>
    /// The cover for this URL, null from a miss or an empty file.
    /// <paramref name="at"/> is what the cover's age counts from: reading it dates it anew, so it is the last to be trimmed.
    /// </summary>
    public byte[]? Load(string key, System.DateTimeOffset? at = null) => Read(Cover(key), at);

    /// <summary>
    /// <see cref="Load"/> over the cache's enlargements. Saving a new cover through <see cref="Save"/> drops the enlargement of the old one.
    /// </summary>
    public byte[]? LoadEnlarged(string key, System.DateTimeOffset? at = null) => Read(Enlarged(key), at);

    private static byte[]? Read(string path, System.DateTimeOffset? at)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            // Dating the file on read is what makes trimming drop the least recently used, not the
            // least recently written.
            File.SetLastWriteTimeUtc(path, (at ?? System.DateTimeOffset.UtcNow).UtcDateTime);
            // An empty file reads as a miss, so zero bytes can never be handed out as a cover.
            return bytes.Length == 0 ? null : bytes;
        }
        catch (System.Exception x) when (x is IOException or System.UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a cover drawn from this URL has come up nothing recently enough. A note stops counting after the time it holds, or <see cref="MissingFor"/> where it holds none.
    /// The note says how long it lasts, as a figure of minutes.
    /// </summary>
    public bool Missing(string key, System.DateTimeOffset? at = null)
    {
        try
        {
            var path = None(key);
            var note = new FileInfo(path);
            if (!note.Exists) return false;
            // A note with no text, or text that is not a plain unsigned figure, lasts MissingFor;
            // "90" lasts ninety minutes.
            var lasting = note.Length > 0
                && int.TryParse(File.ReadAllText(note.FullName), NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
                ? System.TimeSpan.FromMinutes(minutes)
                : MissingFor;
            // Both sides are UTC, so the note's age does not shift with the local clock.
            return (at ?? System.DateTimeOffset.UtcNow).UtcDateTime - note.LastWriteTimeUtc < lasting;
        }
        catch (System.Exception x) when (x is IOException or System.UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keep a cover, drop the enlargement made from the one before it, and trim the folder.
    /// </summary>
    public void Save(string key, byte[] bytes, System.DateTimeOffset? at = null)
    {
        // On a failed write the old enlargement is kept and nothing is trimmed.
        if (!Write(Cover(key), bytes, at)) return;
        // The enlargement was made from the cover just replaced, so it no longer matches; a
        // missing file is not an error here.
        try { File.Delete(Enlarged(key)); } catch (System.Exception x) when (x is IOException or System.UnauthorizedAccessException) { }
        Trim();
    }

    /// <summary>
    /// Keep an enlargement of the cover, so it need not be made a second time, and trim the folder.
    /// </summary>
    public void SaveEnlarged(string key, byte[] bytes, System.DateTimeOffset? at = null)
    {
        if (Write(Enlarged(key), bytes, at)) Trim();
    }

    /// <summary>
    /// Note a URL that has come up nothing, dated <paramref name="at"/>, to last <paramref name="lasting"/> - a minute's figure, rounded down - or <see cref="MissingFor"/> without one. A note already there is written over.
    /// </summary>
    public void SaveMissing(string key, System.DateTimeOffset? at = null, System.TimeSpan? lasting = null)
        => Write(None(key), lasting is { } c ? System.Text.Encoding.ASCII.GetBytes(((int)c.TotalMinutes).ToString(CultureInfo.InvariantCulture)) : System.Array.Empty<byte>(), at);

    /// <summary>
    /// Call <paramref name="kept"/> when a cover or an enlargement for this key lands in the folder, from this process or another. Notes of misses never fire it. <paramref name="kept"/> may be called off any thread. The watch is best effort: null where it can't be set up.
    /// </summary>
    public System.IDisposable? WatchFor(string key, System.Action kept)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var name = FileName(key);
            // Only name changes are watched, which is how Write lands a file, so the partly
            // written ".part" stage never fires.
            var watch = new FileSystemWatcher(Folder, name + ".*") { NotifyFilter = NotifyFilters.FileName };
            watch.Renamed += (_, e) =>
            {
                // The .none note shares the pattern but is left out here, so notes of misses never
                // call kept.
                if (string.Equals(e.Name, name + ".jpg", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.Name, name + ".up", System.StringComparison.OrdinalIgnoreCase)) kept();
            };
            watch.EnableRaisingEvents = true;
            return watch;
        }
        catch (System.Exception x) when (x is IOException or System.UnauthorizedAccessException or System.ArgumentException or System.PlatformNotSupportedException)
        {
            Log.Warn("cover cache: can't watch: " + x.Message);
            return null;
        }
    }

    private bool Write(string path, byte[] bytes, System.DateTimeOffset? at)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Writing beside the target and moving over it means a reader sees the old file or the
            // whole new one, never half of either.
            var staged = path + ".part";
            File.WriteAllBytes(staged, bytes);
            // The date is set before the move so the file arrives already dated, and Trim sees the
            // right age straight away.
            File.SetLastWriteTimeUtc(staged, (at ?? System.DateTimeOffset.UtcNow).UtcDateTime);
            // Overwrite is on, so saving twice under one key replaces the first.
            File.Move(staged, path, true);
            return true;
        }
        catch (System.Exception x) when (x is IOException or System.UnauthorizedAccessException)
        {
            Log.Warn("cover cache: " + x.Message);
            return false;
        }
    }

    /// <summary>
    /// Drop the oldest until what is left is inside the cache's size and number.
    /// </summary>
    private void Trim()
    {
        try
        {
            // Staged ".part" files and miss notes are counted and trimmed along with covers.
            var files = new DirectoryInfo(Folder).EnumerateFiles()
                .Select(f => (Path: f.FullName, Size: f.Length, When: f.LastWriteTimeUtc))
                .ToList();
            foreach (var gone in ToTrim(files, limit))
            {
                // A file that is in use or already gone is skipped, and the rest of the list is
                // still tried.
                try { File.Delete(gone); } catch (System.Exception x) when (x is IOException or System.UnauthorizedAccessException) { }
            }
        }
        catch (System.Exception x) when (x is IOException or System.UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The files, oldest first, to drop once the size or the number is over its limit, until what is left stays inside three quarters of both: trimming past the mark leaves room, so it does not run on every save.
    /// </summary>
    public static List<string> ToTrim(IEnumerable<(string Path, long Size, System.DateTime When)> files, long limit, int maxFiles = MaxFiles)
    {
        var all = files.ToList();
        var bytes = all.Sum(f => f.Size);
        // Nothing is dropped until a limit is passed; being at the limit exactly is still inside.
        if (bytes <= limit && all.Count <= maxFiles) return new List<string>();
        var gone = new List<string>();
        foreach (var f in all.OrderBy(f => f.When))
        {
            // With the default 128 MiB and 3000 files, trimming runs down to 96 MiB and 2250
            // files, whichever limit set it off.
            if (bytes <= limit * 3 / 4 && all.Count - gone.Count <= maxFiles * 3 / 4) break;
            gone.Add(f.Path);
            bytes -= f.Size;
        }
        return gone;
    }
}
