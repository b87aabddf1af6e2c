using System.Buffers;
using System.Text.Json;
using Needle.Diagnostics;

namespace Needle.Settings;

// Keeps the settings as one object and writes them to settings.json.
// A broken settings file is copied aside and we start from the defaults.
public sealed class SettingsStore(string path, bool readOnly = false)
{
    public static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Needle",
            "settings.json");

    public NeedleSettings Current { get; private set; } = new();

    /// <summary>
    /// A missing file keeps the current object, which is the defaults on a first load. Any error
    /// other than JsonException, such as a locked file, is not caught here.
    /// </summary>
    public NeedleSettings Load()
    {
        try
        {
            if (File.Exists(path))
            {
                Current = JsonSerializer.Deserialize(
                    File.ReadAllText(path), SettingsJson.Default.NeedleSettings) ?? new NeedleSettings();
            }
        }
        catch (JsonException)
        {
            // Keep the bad file for inspection, fresh start
            if (!readOnly) File.Copy(path, path + ".bad", overwrite: true);
            // The upgrade below also runs on the fresh defaults, so the weather marker and places
            // get written on the next save.
            Current = new NeedleSettings();
        }
        Current.UpgradeOldKeys();
        // Applies the performance setting after every load, just as Replace does.
        Settings.Performance.Use(Current);
        return Current;
    }

    // Takes one key out of a settings file on disk, for jobs that hold
    // the file's path but no store. Returns whether the key was found;
    // a file that cannot be read or written leaves the change undone.
    public static bool RemoveKey(string path, string key)
    {
        try
        {
            if (!File.Exists(path))
                return false;

            // Writes the result into a buffer inside the using block, so the file's document is
            // disposed before the file itself is replaced.
            var buffer = new ArrayBufferWriter<byte>();
            using (var document = JsonDocument.Parse(File.ReadAllText(path)))
            {
                var root = document.RootElement;
                // A root that is not an object, or a missing key, gives false and leaves the file
                // untouched.
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty(key, out _))
                    return false;

                using var writer = new Utf8JsonWriter(buffer,
                    new JsonWriterOptions { Indented = true });
                writer.WriteStartObject();
                foreach (JsonProperty kept in root.EnumerateObject())
                    if (kept.Name != key)
                        kept.WriteTo(writer);
                writer.WriteEndObject();
            }
            // Writing to a temp file and then moving it keeps a crash partway through from leaving
            // a half-written settings.json. This uses the same temp name as Save.
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, buffer.WrittenSpan.ToArray());
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn($"settings: {key} not taken out ({ex.Message})");
            return false;
        }
    }

    // The settings form works on a copy; OK hands the finished copy back
    // here.
    public void Replace(NeedleSettings s, bool save = true)
    {
        Current = s;
        Settings.Performance.Use(s);
        if (save)
            Save();
    }

    // Returns whether the file was written. A busy file is worth three
    // quick tries.
    public bool Save()
    {
        // Read-only reports success without writing, so callers treat it as saved.
        if (readOnly)
            return true;

        string temp = path + ".tmp";
        // Three attempts in all, 40 ms apart. Only IO and access errors are retried, and any other
        // error escapes.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(temp, JsonSerializer.Serialize(
                    Current, SettingsJson.Default.NeedleSettings));
                File.Move(temp, path, overwrite: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= 3)
                {
                    Log.Warn($"settings: not saved ({ex.Message})");
                    return false;
                }
                Thread.Sleep(40);
            }
        }
    }
}
