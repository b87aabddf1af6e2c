namespace Needle.Ipc
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Needle.Ipc.UiMessage))]
    internal sealed partial class UiJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
