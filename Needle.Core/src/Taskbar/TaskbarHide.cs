using System.Text.Json;

namespace Needle.Taskbar;

/// <summary>
/// The kept auto-hide preference as it stands in settings' Other under "taskbarHideBefore".
/// </summary>
public static class TaskbarHide
{
    public static int? Kept(Dictionary<string, JsonElement>? other) =>
        other != null && other.TryGetValue("taskbarHideBefore", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var state)
            ? state
            : null;

    public static JsonElement ToJson(int state) => JsonSerializer.SerializeToElement(state);
}
