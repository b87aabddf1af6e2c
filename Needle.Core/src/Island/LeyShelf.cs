using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Needle.Diagnostics;

namespace Needle.Island;

/// <summary>
/// Ley's shelf: the files and folders carried to the island, most recent first,
/// kept until laid down.
/// </summary>
public sealed class LeyShelf
{
    /// <summary>
    /// Paths compare without case, so the same location spelled with different capitals is one
    /// entry everywhere, on load, add and remove.
    /// </summary>
    static readonly StringComparer Same = StringComparer.OrdinalIgnoreCase;
    private readonly string file;
    private readonly Func<string, bool> exists;
    private readonly List<string> files;

    public LeyShelf(string file, Func<string, bool> exists = null)
    {
        this.file = file;
        // The default treats a folder as present as well as a file, since folders can be shelved
        // too; tests pass their own check.
        this.exists = exists ?? (p => File.Exists(p) || Directory.Exists(p));
        // Entries that have since gone, and duplicates that differ only in case, are dropped on
        // load; the file itself is left as it was until the next save.
        files = Load().Where(this.exists).Distinct(Same).ToList();
    }

    /// <summary>
    /// Where the shelf lives, in the app's data folder: one per machine.
    /// </summary>
    public static string DefaultFile => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "Needle", "ley.txt");
    public IReadOnlyList<string> Files => files;

    /// <summary>Fires when the list changes, so whatever reads it can react.</summary>
    public event System.Action Changed;

    /// <summary>Adds paths to the front, dropping ones already there (by location, so
    /// capitalisation doesn't double an entry); returns whether anything was added,
    /// which is when it goes to disk.</summary>
    public bool Add(IEnumerable<string> paths)
    {
        var fresh = new List<string>();
        foreach (var p in paths)
        {
            // Paths are made full so a relative path and its absolute form can't both sit on the
            // shelf; paths that can't be resolved come back empty and are skipped.
            var path = Normal(p);
            // Checking fresh too keeps duplicates within a single drop out, not only those already
            // shelved.
            if (path.Length == 0 || files.Contains(path, Same) || fresh.Contains(path, Same))
            {
                continue;
            }
            fresh.Add(path);
        }
        if (fresh.Count == 0)
        {
            return false;
        }
        // The new batch goes in front in the order it was given, so the most recent drop leads the
        // list.
        files.InsertRange(0, fresh);
        Save();
        Changed?.Invoke();
        return true;
    }

    public void Remove(string path)
    {
        // Removal also ignores case, matching how entries were admitted.
        if (files.RemoveAll(f => Same.Equals(f, path)) > 0)
        {
            Save();
            Changed?.Invoke();
        }
    }

    public void Clear()
    {
        if (files.Count > 0)
        {
            files.Clear();
            Save();
            Changed?.Invoke();
        }
    }

    /// <summary>Drops entries that have since been removed or renamed. Only when
    /// something changed, so watching them wait doesn't write the file.</summary>
    public void Refresh()
    {
        if (files.RemoveAll(f => !exists(f)) > 0)
        {
            Save();
            Changed?.Invoke();
        }
    }

    /// <summary>The file name alone, which is what a row says. What's actually
    /// carried is the whole path, since carrying on means going to it.</summary>
    public static string NameOf(string path)
    {
        // Trailing separators are cut first, or a folder path ending in a slash would give an
        // empty name.
        var trimmed = path.TrimEnd('\\', '/');
        var name = Path.GetFileName(trimmed);
        // A drive root has no file name, so the trimmed path itself is shown.
        return name.Length > 0 ? name : trimmed;
    }

    static string Normal(string path)
    {
        var trimmed = path.Trim();
        if (trimmed.Length == 0)
        {
            return "";
        }
        try
        {
            return Path.GetFullPath(trimmed);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "";
        }
    }

    IEnumerable<string> Load()
    {
        // A null file keeps the shelf in memory only; Save skips it the same way.
        if (file == null)
        {
            return Array.Empty<string>();
        }
        try
        {
            return File.Exists(file)
                ? File.ReadAllLines(file).Where(l => l.Trim().Length > 0).Select(l => l.Trim()).ToList()
                : new List<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A list that can't be read begins the shelf empty instead of failing to start.
            Log.Warn($"ley: the list wasn't read ({ex.Message})");
            return Array.Empty<string>();
        }
    }

    void Save()
    {
        if (file == null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Written beside the file and then moved over it, so an interrupted write leaves the
            // previous list whole.
            var tmp = file + ".new";
            File.WriteAllLines(tmp, files);
            File.Move(tmp, file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save keeps the list in memory, so the shelf carries on and only the copy on
            // disk falls behind.
            Log.Warn($"ley: the list wasn't kept ({ex.Message})");
        }
    }
}
