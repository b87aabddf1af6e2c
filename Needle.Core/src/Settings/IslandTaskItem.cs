/*
 * Holds one entry of the task list as it is stored in JSON: an id, a title, and an optional start
 * time that makes it a count-up timer.
 */
using System;
using System.Text.Json.Serialization;
namespace Needle.Settings;
/// <summary>
/// 「时间与任务」里的一条项目：一个待办事项，或者（带 <see cref="Ticked"/>）
/// 一条正计时。存在 NeedleSettings.IslandTasks 里。
/// </summary>
public sealed class IslandTaskItem
{
    /// <summary>
    /// A fresh upper-case GUID is made for each new item; a stored id read from JSON replaces it.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();
    [JsonPropertyName("title")] public string Title { get; set; } = "";

    /// <summary>正计时那条：开始这一刻。null = 普通待办。</summary>
    [JsonPropertyName("ticked")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? Ticked { get; set; }
}
