namespace Needle.ScreenSaver
{
  [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Needle.ScreenSaver.ScreenSaverBefore))]
  internal sealed partial class ScreenSaverJson : global::System.Text.Json.Serialization.JsonSerializerContext
  {
  }
}
