/*
 * Positional records that System.Text.Json maps to and from JSON objects with lowercase keys, one
 * record per message shape.
 */
using System.Text.Json.Serialization;

namespace Needle.Licensing;

public sealed record TrialAnswer([property: JsonPropertyName("kind")] string Kind, [property: JsonPropertyName("device")] string Device, [property: JsonPropertyName("start")] double Start, [property: JsonPropertyName("now")] double Now);

public sealed record CheckAnswer([property: JsonPropertyName("kind")] string Kind, [property: JsonPropertyName("code")] string Code, [property: JsonPropertyName("device")] string Device, [property: JsonPropertyName("now")] double Now, [property: JsonPropertyName("nonce")] string Nonce);

/// <summary>
/// When Start is null, the start key is left out of the written JSON instead of being written as
/// null.
/// </summary>
public sealed record TrialAsk([property: JsonPropertyName("device")] string Device, [property: JsonPropertyName("start"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Start, [property: JsonPropertyName("platform")] string Platform);

/// <summary>
/// Only this record is internal, and it holds a single error string.
/// </summary>
internal sealed record HelperRefusal([property: JsonPropertyName("error")] string Error);
