using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace Needle.Lyrics;

using Needle.Storage;

/// <summary>
/// Stores lookup results on disk — one small JSON file per track.
/// <para/>
/// One file per track rather than one big document, so two processes writing different tracks can't clobber
/// each other, and so the cache can never be corrupted as a whole — a half-written or tampered file is only
/// ever that one track. Each one is found by hashing the track's own artist and title, so reaching it never
/// means reading the others.
/// </summary>
public sealed class LyricsCache {
    // --- The wire format ------------------------------------------------------------------------------
    internal sealed class Entry {
        /// <summary>Seconds since 2001-01-01 UTC (Swift's reference date): the one time format this module reads and writes.</summary>
        [JsonPropertyName("saved")] public double Saved { get; set; }
        /// <summary>
        /// An unknown or missing status deserializes as "" and Load treats it as no result.
        /// </summary>
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("lines")] public List<Line> Lines { get; set; } = [];

        public sealed class Line {
            [JsonPropertyName("t")] public double T { get; set; }
            [JsonPropertyName("x")] public string X { get; set; } = "";
        }
    }
    // ---------------------------------------------------------------------------------------------------

    /// <summary><see cref="LyricsCache"/> keeps at most this many tracks; the least recently used are removed first.</summary>
    public const int Limit = 4000;
    /// <summary>A confirmed absence is trusted for this long before it is looked up again.</summary>
    public static readonly TimeSpan MissingFor = TimeSpan.FromDays(7);
    /// <summary>
    /// The step name reported on every result served from this cache.
    /// </summary>
    public const string KeptStep = "kept on this PC";
    /// <summary>
    /// Saved is stored relative to this instant. Changing it would misdate every file already
    /// written.
    /// </summary>
    private static readonly DateTimeOffset Reference = new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public LyricsCache(string folder) {
        Folder = folder;
    }

    /// <summary>Where the cache lives (default <see cref="DefaultFolder"/>).</summary>
    public string Folder { get; }

    /// <summary>
    /// The default place: inside the needle data folder (<see cref="NeedleData"/>).
    /// </summary>
    public static string DefaultFolder => NeedleData.LyricsFolder;

    /// <summary>
    /// Case-insensitive key: "Song"/"ARTIST" and "song"/"artist" share one file. Only the first 16
    /// of 32 digest bytes are kept, giving 32 hex characters plus ".json".
    /// </summary>
    public static string FileName(string title, string artist) {
        // The "|" keeps ("ab","c") and ("a","bc") from hashing the same key.
        string key = title.ToLowerInvariant() + "|" + artist.ToLowerInvariant();
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Convert.ToHexStringLower(digest.AsSpan(0, 16)) + ".json";
    }
    private string File_(string title, string artist) => Path.Combine(Folder, FileName(title, artist));
    // ---------------------------------------------------------------- Load / Save -------------------

    /// <summary>
    /// The result stored for this track, or <c>null</c> when there's nothing usable: no file, one that
    /// won't read or decode, a status this version doesn't know, or a confirmed absence that has gone
    /// stale and is due to be asked again.
    /// </summary>
    /// <param name="at">The moment to judge a mark against. Default: now.</param>
    public LyricsLookup.Result? Load(string title, string artist, DateTimeOffset? at = null) {
        DateTimeOffset now = at ?? DateTimeOffset.UtcNow;
        string path = File_(title, artist);

        Entry? entry;
        // A missing folder or file throws IOException and reads as nothing stored. Unreadable or
        // truncated JSON lands in the same place.
        try { entry = JsonSerializer.Deserialize(File.ReadAllBytes(path), CacheJson.Default.Entry); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
        if (entry is null) return null;

        // A confirmed absence only counts while it's fresh, so a lyric not yet published is found once it
        // is. A file whose status isn't one this version knows can't be read as a result at all.
        LyricsStatus status;
        switch (entry.Status) {
            case "synced":       status = LyricsStatus.Synced; break;
            case "plain":        status = LyricsStatus.Plain; break;
            case "instrumental": status = LyricsStatus.Instrumental; break;
            // Age is now minus the saved instant. A mark saved 6 days ago is kept, while one 7 or
            // more days old falls to default and returns null so it is fetched again.
            case "notFound" when now - Reference.AddSeconds(entry.Saved) < MissingFor: status = LyricsStatus.NotFound; break;
            default:             return null;
        }

        // Opening counts as use, so eviction (Trim) is by *last use* and not by when the track was fetched.
        // Best-effort.
        try { File.SetLastWriteTimeUtc(path, now.UtcDateTime); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        var lines = new List<LyricLine>(entry.Lines.Count);
        foreach (var line in entry.Lines) {
            // A line that was nothing but word-timing tags becomes a gap mark; one with a negative time
            // is dropped.
            string text = Lrc.WithoutWordTags(line.X);
            // Only lines that held nothing but tags are remapped. An already empty text is kept as
            // it is.
            if (text.Length == 0 && line.X.Length > 0) {
                if (line.T < 0) continue;
                text = Lrc.Gap;
            }
            lines.Add(new LyricLine(lines.Count, line.T, text));
        }
        // Lines are renumbered from 0 by position, so dropped lines leave no holes in the Ids.
        return new LyricsLookup.Result(lines, status, KeptStep, false);
    }

    /// <summary>Only answers are written: synced, plain, instrumental and not found. Any other status is not saved.</summary>
    public void Save(LyricsLookup.Result result, string title, string artist, DateTimeOffset? at = null) {
        string status;
        switch (result.Status) {
            case LyricsStatus.Synced:       status = "synced"; break;
            case LyricsStatus.Plain:        status = "plain"; break;
            case LyricsStatus.Instrumental: status = "instrumental"; break;
            case LyricsStatus.NotFound:     status = "notFound"; break;
            // Anything that isn't an answer (a failure, say) writes no file, so an earlier answer
            // for the track survives.
            default:                        return;
        }
        var entry = new Entry { Status = status };
        entry.Lines = [.. result.Lines.Select(l => new Entry.Line { T = l.Time, X = l.Text })];
        // This also stamps the file's age for the not-found expiry in Load.
        entry.Saved = ((at ?? DateTimeOffset.UtcNow) - Reference).TotalSeconds;

        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(entry, CacheJson.Default.Entry);
        try {
            Directory.CreateDirectory(Folder);
            string path = File_(title, artist);
            // Writing to a side file then moving it over means a reader sees either the old file
            // or the whole new one, never a partial write.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, overwrite: true);
            // Trim runs only after a successful write. Its enumeration errors are swallowed by the
            // same catch.
            Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // --------------------------------------------------------------------------------------- Eviction

    /// <summary>
    /// Trim the cache below <see cref="Limit"/> tracks if it has grown past it, stalest first — how long it
    /// has been since the track was used, not when it was fetched. Deleting a file is all eviction is:
    /// nothing indexes what's in the folder.
    /// </summary>
    private void Trim() {
        // Only "*.json" is counted, so leftover ".tmp" files never count toward Limit or get
        // deleted here.
        string[] files = Directory.GetFiles(Folder, "*.json");
        if (files.Length <= Limit) return;
        // Down to 400 below Limit rather than exactly Limit: the cache grows by one on every save, so
        // trimming to the brim would run this almost every time.
        foreach (string path in files.OrderBy(f => File.GetLastWriteTimeUtc(f)).Take(files.Length - Limit + 400)) {
            // A file that can't be deleted is skipped and the others are still removed.
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
