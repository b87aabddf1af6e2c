using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Needle.Audio;

// Timer-duck session state must survive quitting the timer. Saved to AppData, written to a temp file
// and moved over the old one, and only while apps are ducked (so an idle restart has nothing to reconcile).

/// <summary>One app that was being ducked: its key, its normalized volume before, and our last send.</summary>
public record DuckedApp(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("before")] double Before,
    [property: JsonPropertyName("ducked")] double Ducked);

/// <summary>The persisted session: which apps we ducked, and when.</summary>
public record SavedDuck(
    [property: JsonPropertyName("at")] DateTimeOffset At,
    [property: JsonPropertyName("apps")] List<DuckedApp> Apps);

[JsonSerializable(typeof(SavedDuck))]
internal sealed partial class DuckJson : JsonSerializerContext;

public sealed class DuckFile
{
    // The Path property shadows System.IO.Path inside this class.
    private readonly string file;

    public DuckFile(string path) => file = path;

    /// <summary>AppData\Needle\timer-duck.json.</summary>
    public static string DefaultFile => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Needle", "timer-duck.json");

    public string Path => file;

    /// <summary>Never throws: nothing saved, an unreadable file, and an empty app list all read as
    /// "no session" so a bad file can't pin ducks down forever.</summary>
    public (IReadOnlyList<DuckedApp> Apps, DateTimeOffset At) Read()
    {
        try
        {
            if (!File.Exists(file))
                return (Array.Empty<DuckedApp>(), DateTimeOffset.MinValue);

            var s = JsonSerializer.Deserialize(File.ReadAllText(file), DuckJson.Default.SavedDuck);
            // A file holding just the JSON literal null deserializes to null and reads as no
            // session.
            var (apps, at) = s is null
                ? (new List<DuckedApp>(), DateTimeOffset.MinValue)
                : ((s.Apps ?? new List<DuckedApp>()).Where(a => !string.IsNullOrEmpty(a.Key)).ToList(), s.At);

            return (apps, at);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return (Array.Empty<DuckedApp>(), DateTimeOffset.MinValue);
        }
    }

    /// <summary>An empty set deletes the file rather than persisting a session that isn't one.</summary>
    public void Write(IReadOnlyList<DuckedApp> apps, DateTimeOffset at)
    {
        try
        {
            // Deleting instead of writing an empty list means an idle restart finds no file at
            // all.
            if (apps.Count == 0)
            {
                if (File.Exists(file))
                    File.Delete(file);
                return;
            }

            // Creating a directory that already exists does nothing, so this is safe on every
            // write.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
            var tmp = file + ".tmp";
            var body = JsonSerializer.Serialize(new SavedDuck(at, apps.ToList()), DuckJson.Default.SavedDuck);

            // Written without a byte-order mark.
            File.WriteAllText(tmp, body, new UTF8Encoding(false));
            // Moving over the old file swaps it in one step, so a crash during the write leaves
            // only the .tmp and the previous record stays readable.
            File.Move(tmp, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
