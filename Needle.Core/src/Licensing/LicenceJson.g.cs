namespace Needle.Licensing
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Needle.Licensing.Grant))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Needle.Licensing.SignedGrant))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Needle.Licensing.TrialAnswer))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Needle.Licensing.CheckAnswer))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Needle.Licensing.TrialAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Needle.Licensing.HelperRefusal))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, double>))]
    internal sealed partial class LicenceJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
