#pragma warning disable

namespace Needle.Ipc;

using Needle.Audio;
using Needle.Displays;
using Needle.Media;
using Needle.Settings;
using Needle.Taskbar;
using Needle.Updates;
using Needle.Wallpapers;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

/// <inheritdoc cref='UiJson' />
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Needle.Ipc.UiMessage))]
[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class UiJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Template options shared by Default. With WhenWritingNull, a property whose value is null,
    /// whether a reference or a Nullable&lt;T&gt; with no value, is left out of the written JSON.
    /// For example, a double? holding null produces no key at all rather than "name": null. Reading
    /// is unaffected: a key that is absent leaves the member at whatever value it had after
    /// construction. NumberHandling is left at its default, so writing NaN or infinity in a double
    /// throws unless a member sets its own number handling.
    /// </summary>
    private static global::System.Text.Json.JsonSerializerOptions s_defaultOptions { get; } = new global::System.Text.Json.JsonSerializerOptions { DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// The default <see cref="global::System.Text.Json.JsonSerializerContext" /> associated with a default <see cref="global::System.Text.Json.JsonSerializerOptions" /> instance.
    /// </summary>
    public static global::Needle.Ipc.UiJson Default { get; } = new global::Needle.Ipc.UiJson(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));

    /// <summary>
    /// Each name is escaped once by JsonEncodedText.Encode and kept as a static. Writers can then
    /// emit the stored UTF-8 bytes as they are, instead of escaping the name again on every write.
    /// The text inside each Encode call is exactly what appears in the JSON. Changing it changes
    /// the wire format, and any reader on the other side must change with it.
    /// </summary>
    private static global::System.Text.Json.JsonEncodedText PropName_key { get; } = global::System.Text.Json.JsonEncodedText.Encode("key");
    private static global::System.Text.Json.JsonEncodedText PropName_name { get; } = global::System.Text.Json.JsonEncodedText.Encode("name");
    private static global::System.Text.Json.JsonEncodedText PropName_icon { get; } = global::System.Text.Json.JsonEncodedText.Encode("icon");
    private static global::System.Text.Json.JsonEncodedText PropName_volume { get; } = global::System.Text.Json.JsonEncodedText.Encode("volume");
    private static global::System.Text.Json.JsonEncodedText PropName_muted { get; } = global::System.Text.Json.JsonEncodedText.Encode("muted");
    private static global::System.Text.Json.JsonEncodedText PropName_output { get; } = global::System.Text.Json.JsonEncodedText.Encode("output");
    private static global::System.Text.Json.JsonEncodedText PropName_active { get; } = global::System.Text.Json.JsonEncodedText.Encode("active");
    private static global::System.Text.Json.JsonEncodedText PropName_outputs { get; } = global::System.Text.Json.JsonEncodedText.Encode("outputs");
    /// <summary>
    /// "default" is a C# keyword. That causes no trouble here, because the JSON name is just a
    /// string and does not depend on how the member behind it is spelled in C#.
    /// </summary>
    private static global::System.Text.Json.JsonEncodedText PropName_default { get; } = global::System.Text.Json.JsonEncodedText.Encode("default");
    private static global::System.Text.Json.JsonEncodedText PropName_apps { get; } = global::System.Text.Json.JsonEncodedText.Encode("apps");
    private static global::System.Text.Json.JsonEncodedText PropName_perAppOutput { get; } = global::System.Text.Json.JsonEncodedText.Encode("perAppOutput");
    private static global::System.Text.Json.JsonEncodedText PropName_brightness { get; } = global::System.Text.Json.JsonEncodedText.Encode("brightness");
    /// <summary>
    /// This lowercase "id" and "Id" further down are two separate entries. JSON property names are
    /// case-sensitive, and these options do not enable case-insensitive matching. So a reader
    /// expecting "id" will not pick up a key written as "Id", and the reverse holds too.
    /// </summary>
    private static global::System.Text.Json.JsonEncodedText PropName_id { get; } = global::System.Text.Json.JsonEncodedText.Encode("id");
    private static global::System.Text.Json.JsonEncodedText PropName_kind { get; } = global::System.Text.Json.JsonEncodedText.Encode("kind");
    /// <summary>
    /// This entry differs from "id" only in case. The same pattern repeats for key/Key, name/Name,
    /// width/Width, height/Height, path/Path, problem/Problem, track/Track and title/Title. Each
    /// spelling is kept as a distinct property name.
    /// </summary>
    private static global::System.Text.Json.JsonEncodedText PropName_Id { get; } = global::System.Text.Json.JsonEncodedText.Encode("Id");
    private static global::System.Text.Json.JsonEncodedText PropName_Name { get; } = global::System.Text.Json.JsonEncodedText.Encode("Name");
    private static global::System.Text.Json.JsonEncodedText PropName_Left { get; } = global::System.Text.Json.JsonEncodedText.Encode("Left");
    private static global::System.Text.Json.JsonEncodedText PropName_Top { get; } = global::System.Text.Json.JsonEncodedText.Encode("Top");
    private static global::System.Text.Json.JsonEncodedText PropName_Width { get; } = global::System.Text.Json.JsonEncodedText.Encode("Width");
    private static global::System.Text.Json.JsonEncodedText PropName_Height { get; } = global::System.Text.Json.JsonEncodedText.Encode("Height");
    private static global::System.Text.Json.JsonEncodedText PropName_Scale { get; } = global::System.Text.Json.JsonEncodedText.Encode("Scale");
    private static global::System.Text.Json.JsonEncodedText PropName_Main { get; } = global::System.Text.Json.JsonEncodedText.Encode("Main");
    private static global::System.Text.Json.JsonEncodedText PropName_BuiltIn { get; } = global::System.Text.Json.JsonEncodedText.Encode("BuiltIn");
    /// <summary>
    /// "Key" sits beside the lowercase "key" at the top of the list. Merging the two, or changing
    /// the case of either one, would change which JSON keys are written and recognised.
    /// </summary>
    private static global::System.Text.Json.JsonEncodedText PropName_Key { get; } = global::System.Text.Json.JsonEncodedText.Encode("Key");
    private static global::System.Text.Json.JsonEncodedText PropName_Status { get; } = global::System.Text.Json.JsonEncodedText.Encode("Status");
    private static global::System.Text.Json.JsonEncodedText PropName_DaysLeft { get; } = global::System.Text.Json.JsonEncodedText.Encode("DaysLeft");
    private static global::System.Text.Json.JsonEncodedText PropName_Code { get; } = global::System.Text.Json.JsonEncodedText.Encode("Code");
    private static global::System.Text.Json.JsonEncodedText PropName_Problem { get; } = global::System.Text.Json.JsonEncodedText.Encode("Problem");
    private static global::System.Text.Json.JsonEncodedText PropName_Working { get; } = global::System.Text.Json.JsonEncodedText.Encode("Working");
    private static global::System.Text.Json.JsonEncodedText PropName_TrialEndsMs { get; } = global::System.Text.Json.JsonEncodedText.Encode("TrialEndsMs");
    private static global::System.Text.Json.JsonEncodedText PropName_Grant { get; } = global::System.Text.Json.JsonEncodedText.Encode("Grant");
    private static global::System.Text.Json.JsonEncodedText PropName_number { get; } = global::System.Text.Json.JsonEncodedText.Encode("number");
    private static global::System.Text.Json.JsonEncodedText PropName_part { get; } = global::System.Text.Json.JsonEncodedText.Encode("part");
    private static global::System.Text.Json.JsonEncodedText PropName_width { get; } = global::System.Text.Json.JsonEncodedText.Encode("width");
    private static global::System.Text.Json.JsonEncodedText PropName_height { get; } = global::System.Text.Json.JsonEncodedText.Encode("height");
    private static global::System.Text.Json.JsonEncodedText PropName_path { get; } = global::System.Text.Json.JsonEncodedText.Encode("path");
    private static global::System.Text.Json.JsonEncodedText PropName_problem { get; } = global::System.Text.Json.JsonEncodedText.Encode("problem");
    private static global::System.Text.Json.JsonEncodedText PropName_Track { get; } = global::System.Text.Json.JsonEncodedText.Encode("Track");
    private static global::System.Text.Json.JsonEncodedText PropName_Position { get; } = global::System.Text.Json.JsonEncodedText.Encode("Position");
    private static global::System.Text.Json.JsonEncodedText PropName_AtUnixMs { get; } = global::System.Text.Json.JsonEncodedText.Encode("AtUnixMs");
    private static global::System.Text.Json.JsonEncodedText PropName_ArtworkKey { get; } = global::System.Text.Json.JsonEncodedText.Encode("ArtworkKey");
    /// <summary>
    /// "type" and "arg" are ordinary entries in this table, like the others. Nothing in this table
    /// gives them a special role in how the serializer picks a type.
    /// </summary>
    private static global::System.Text.Json.JsonEncodedText PropName_type { get; } = global::System.Text.Json.JsonEncodedText.Encode("type");
    private static global::System.Text.Json.JsonEncodedText PropName_arg { get; } = global::System.Text.Json.JsonEncodedText.Encode("arg");
    private static global::System.Text.Json.JsonEncodedText PropName_text { get; } = global::System.Text.Json.JsonEncodedText.Encode("text");
    private static global::System.Text.Json.JsonEncodedText PropName_anchor { get; } = global::System.Text.Json.JsonEncodedText.Encode("anchor");
    /// <summary>
    /// "settings" is stored separately from "Settings"-style names. The serializer uses the escaped
    /// text as given, so only this exact lowercase key is written.
    /// </summary>
    private static global::System.Text.Json.JsonEncodedText PropName_settings { get; } = global::System.Text.Json.JsonEncodedText.Encode("settings");
    private static global::System.Text.Json.JsonEncodedText PropName_track { get; } = global::System.Text.Json.JsonEncodedText.Encode("track");
    private static global::System.Text.Json.JsonEncodedText PropName_islandMusic { get; } = global::System.Text.Json.JsonEncodedText.Encode("islandMusic");
    private static global::System.Text.Json.JsonEncodedText PropName_artwork { get; } = global::System.Text.Json.JsonEncodedText.Encode("artwork");
    private static global::System.Text.Json.JsonEncodedText PropName_tint { get; } = global::System.Text.Json.JsonEncodedText.Encode("tint");
    private static global::System.Text.Json.JsonEncodedText PropName_update { get; } = global::System.Text.Json.JsonEncodedText.Encode("update");
    private static global::System.Text.Json.JsonEncodedText PropName_licence { get; } = global::System.Text.Json.JsonEncodedText.Encode("licence");
    private static global::System.Text.Json.JsonEncodedText PropName_saleEndsMs { get; } = global::System.Text.Json.JsonEncodedText.Encode("saleEndsMs");
    private static global::System.Text.Json.JsonEncodedText PropName_seq { get; } = global::System.Text.Json.JsonEncodedText.Encode("seq");
    private static global::System.Text.Json.JsonEncodedText PropName_mixer { get; } = global::System.Text.Json.JsonEncodedText.Encode("mixer");
    private static global::System.Text.Json.JsonEncodedText PropName_peaks { get; } = global::System.Text.Json.JsonEncodedText.Encode("peaks");
    private static global::System.Text.Json.JsonEncodedText PropName_target { get; } = global::System.Text.Json.JsonEncodedText.Encode("target");
    private static global::System.Text.Json.JsonEncodedText PropName_login { get; } = global::System.Text.Json.JsonEncodedText.Encode("login");
    private static global::System.Text.Json.JsonEncodedText PropName_glowDeaf { get; } = global::System.Text.Json.JsonEncodedText.Encode("glowDeaf");
    private static global::System.Text.Json.JsonEncodedText PropName_notifications { get; } = global::System.Text.Json.JsonEncodedText.Encode("notifications");
    private static global::System.Text.Json.JsonEncodedText PropName_notificationsBanners { get; } = global::System.Text.Json.JsonEncodedText.Encode("notificationsBanners");
    private static global::System.Text.Json.JsonEncodedText PropName_hotkeysTaken { get; } = global::System.Text.Json.JsonEncodedText.Encode("hotkeysTaken");
    private static global::System.Text.Json.JsonEncodedText PropName_hotkeysTyping { get; } = global::System.Text.Json.JsonEncodedText.Encode("hotkeysTyping");
    private static global::System.Text.Json.JsonEncodedText PropName_weather { get; } = global::System.Text.Json.JsonEncodedText.Encode("weather");
    private static global::System.Text.Json.JsonEncodedText PropName_displays { get; } = global::System.Text.Json.JsonEncodedText.Encode("displays");
    private static global::System.Text.Json.JsonEncodedText PropName_screenSaverBlocked { get; } = global::System.Text.Json.JsonEncodedText.Encode("screenSaverBlocked");
    /// <summary>
    /// Each escaped string lives for the whole lifetime of the process. Adding a name means adding
    /// one more static, which is created when the class is first initialised.
    /// </summary>
    private static global::System.Text.Json.JsonEncodedText PropName_liveTrouble { get; } = global::System.Text.Json.JsonEncodedText.Encode("liveTrouble");
    private static global::System.Text.Json.JsonEncodedText PropName_wallpaper { get; } = global::System.Text.Json.JsonEncodedText.Encode("wallpaper");
    private static global::System.Text.Json.JsonEncodedText PropName_wallpaperSet { get; } = global::System.Text.Json.JsonEncodedText.Encode("wallpaperSet");
    private static global::System.Text.Json.JsonEncodedText PropName_wallpaperTarget { get; } = global::System.Text.Json.JsonEncodedText.Encode("wallpaperTarget");
    private static global::System.Text.Json.JsonEncodedText PropName_ms { get; } = global::System.Text.Json.JsonEncodedText.Encode("ms");
    private static global::System.Text.Json.JsonEncodedText PropName_preview { get; } = global::System.Text.Json.JsonEncodedText.Encode("preview");
    private static global::System.Text.Json.JsonEncodedText PropName_Phase { get; } = global::System.Text.Json.JsonEncodedText.Encode("Phase");
    private static global::System.Text.Json.JsonEncodedText PropName_Current { get; } = global::System.Text.Json.JsonEncodedText.Encode("Current");
    private static global::System.Text.Json.JsonEncodedText PropName_Release { get; } = global::System.Text.Json.JsonEncodedText.Encode("Release");
    private static global::System.Text.Json.JsonEncodedText PropName_Received { get; } = global::System.Text.Json.JsonEncodedText.Encode("Received");
    private static global::System.Text.Json.JsonEncodedText PropName_Total { get; } = global::System.Text.Json.JsonEncodedText.Encode("Total");
    private static global::System.Text.Json.JsonEncodedText PropName_LastCheckedMs { get; } = global::System.Text.Json.JsonEncodedText.Encode("LastCheckedMs");
    private static global::System.Text.Json.JsonEncodedText PropName_AutoCheck { get; } = global::System.Text.Json.JsonEncodedText.Encode("AutoCheck");
    private static global::System.Text.Json.JsonEncodedText PropName_App { get; } = global::System.Text.Json.JsonEncodedText.Encode("App");
    private static global::System.Text.Json.JsonEncodedText PropName_Title { get; } = global::System.Text.Json.JsonEncodedText.Encode("Title");
    private static global::System.Text.Json.JsonEncodedText PropName_Artist { get; } = global::System.Text.Json.JsonEncodedText.Encode("Artist");
    private static global::System.Text.Json.JsonEncodedText PropName_Playing { get; } = global::System.Text.Json.JsonEncodedText.Encode("Playing");
    private static global::System.Text.Json.JsonEncodedText PropName_Duration { get; } = global::System.Text.Json.JsonEncodedText.Encode("Duration");
    private static global::System.Text.Json.JsonEncodedText PropName_Album { get; } = global::System.Text.Json.JsonEncodedText.Encode("Album");
    private static global::System.Text.Json.JsonEncodedText PropName_AlbumArtist { get; } = global::System.Text.Json.JsonEncodedText.Encode("AlbumArtist");
    private static global::System.Text.Json.JsonEncodedText PropName_Video { get; } = global::System.Text.Json.JsonEncodedText.Encode("Video");
    private static global::System.Text.Json.JsonEncodedText PropName_Site { get; } = global::System.Text.Json.JsonEncodedText.Encode("Site");
    private static global::System.Text.Json.JsonEncodedText PropName_Controls { get; } = global::System.Text.Json.JsonEncodedText.Encode("Controls");
    private static global::System.Text.Json.JsonEncodedText PropName_Shuffle { get; } = global::System.Text.Json.JsonEncodedText.Encode("Shuffle");
    private static global::System.Text.Json.JsonEncodedText PropName_NotMusic { get; } = global::System.Text.Json.JsonEncodedText.Encode("NotMusic");
    private static global::System.Text.Json.JsonEncodedText PropName_title { get; } = global::System.Text.Json.JsonEncodedText.Encode("title");
    private static global::System.Text.Json.JsonEncodedText PropName_ticked { get; } = global::System.Text.Json.JsonEncodedText.Encode("ticked");
    private static global::System.Text.Json.JsonEncodedText PropName_mode { get; } = global::System.Text.Json.JsonEncodedText.Encode("mode");
    private static global::System.Text.Json.JsonEncodedText PropName_color { get; } = global::System.Text.Json.JsonEncodedText.Encode("color");
    private static global::System.Text.Json.JsonEncodedText PropName_enabled { get; } = global::System.Text.Json.JsonEncodedText.Encode("enabled");
    private static global::System.Text.Json.JsonEncodedText PropName_hideLine { get; } = global::System.Text.Json.JsonEncodedText.Encode("hideLine");
    private static global::System.Text.Json.JsonEncodedText PropName_hide { get; } = global::System.Text.Json.JsonEncodedText.Encode("hide");
    private static global::System.Text.Json.JsonEncodedText PropName_allowWithMods { get; } = global::System.Text.Json.JsonEncodedText.Encode("allowWithMods");
    private static global::System.Text.Json.JsonEncodedText PropName_visibleWindow { get; } = global::System.Text.Json.JsonEncodedText.Encode("visibleWindow");
    private static global::System.Text.Json.JsonEncodedText PropName_maximisedWindow { get; } = global::System.Text.Json.JsonEncodedText.Encode("maximisedWindow");
    private static global::System.Text.Json.JsonEncodedText PropName_start { get; } = global::System.Text.Json.JsonEncodedText.Encode("start");
    private static global::System.Text.Json.JsonEncodedText PropName_search { get; } = global::System.Text.Json.JsonEncodedText.Encode("search");
    private static global::System.Text.Json.JsonEncodedText PropName_taskView { get; } = global::System.Text.Json.JsonEncodedText.Encode("taskView");
    private static global::System.Text.Json.JsonEncodedText PropName_version { get; } = global::System.Text.Json.JsonEncodedText.Encode("version");
    private static global::System.Text.Json.JsonEncodedText PropName_build { get; } = global::System.Text.Json.JsonEncodedText.Encode("build");
    private static global::System.Text.Json.JsonEncodedText PropName_date { get; } = global::System.Text.Json.JsonEncodedText.Encode("date");
    private static global::System.Text.Json.JsonEncodedText PropName_url { get; } = global::System.Text.Json.JsonEncodedText.Encode("url");
    private static global::System.Text.Json.JsonEncodedText PropName_size { get; } = global::System.Text.Json.JsonEncodedText.Encode("size");
    /// <summary>
    /// Like every entry here, "sha256" is only a property name. This table holds no values.
    /// </summary>
    private static global::System.Text.Json.JsonEncodedText PropName_sha256 { get; } = global::System.Text.Json.JsonEncodedText.Encode("sha256");
    private static global::System.Text.Json.JsonEncodedText PropName_minimumSystem { get; } = global::System.Text.Json.JsonEncodedText.Encode("minimumSystem");
    private static global::System.Text.Json.JsonEncodedText PropName_highlights { get; } = global::System.Text.Json.JsonEncodedText.Encode("highlights");
    private static global::System.Text.Json.JsonEncodedText PropName_added { get; } = global::System.Text.Json.JsonEncodedText.Encode("added");
    /// <summary>
    /// "fixed" is a C# keyword, but the JSON name is a plain string that does not depend on the C#
    /// identifier of the member it is used for.
    /// </summary>
    private static global::System.Text.Json.JsonEncodedText PropName_fixed { get; } = global::System.Text.Json.JsonEncodedText.Encode("fixed");
    private static global::System.Text.Json.JsonEncodedText PropName_symbol { get; } = global::System.Text.Json.JsonEncodedText.Encode("symbol");
    private static global::System.Text.Json.JsonEncodedText PropName_Path { get; } = global::System.Text.Json.JsonEncodedText.Encode("Path");
    private static global::System.Text.Json.JsonEncodedText PropName_Monitor { get; } = global::System.Text.Json.JsonEncodedText.Encode("Monitor");
    private static global::System.Text.Json.JsonEncodedText PropName_Before { get; } = global::System.Text.Json.JsonEncodedText.Encode("Before");
    /// <summary>
    /// This is the last name in the table. A new serialised member whose JSON name is not already
    /// listed needs its own entry here.
    /// </summary>
    private static global::System.Text.Json.JsonEncodedText PropName_AtMs { get; } = global::System.Text.Json.JsonEncodedText.Encode("AtMs");

    /// <summary>
    /// Explicit IJsonTypeInfoResolver implementation. It is reached when this context serves as an
    /// options' TypeInfoResolver or sits in a resolver chain. Matching uses Type equality against
    /// each listed type in turn, so only those exact types resolve. A derived class, or a concrete
    /// collection offered in place of a listed interface, does not match. Each distinct type
    /// appears once, so the order of the checks affects only how many comparisons run, not which
    /// branch wins. The options passed in are forwarded unchanged to the chosen Create_ method.
    /// </summary>
    global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
    {
        // typeof(bool) and typeof(bool?) are different Type objects. A nullable member therefore
        // needs its own branch below, and this one does not cover it.
        if (type == typeof(bool))
        {
            return Create_Boolean(options);
        }

        // bool? is Nullable<bool>. Under the WhenWritingNull options, a member of this type that
        // has no value is left out of written JSON.
        if (type == typeof(bool?))
        {
            return Create_NullableBoolean(options);
        }

        // System.Text.Json writes byte[] as a single base64 string rather than a JSON array of
        // numbers. Readers on the other side must expect a string here.
        if (type == typeof(byte[]))
        {
            return Create_ByteArray(options);
        }

        // Plain double, used both on its own and as the value type of Dictionary<string, double>
        // further down.
        if (type == typeof(double))
        {
            return Create_Double(options);
        }

        if (type == typeof(double?))
        {
            return Create_NullableDouble(options);
        }

        // double[] is its own entry, separate from double and double?. Each element is written as
        // a JSON number under the same number-handling rules as a lone double.
        if (type == typeof(double[]))
        {
            return Create_DoubleArray(options);
        }

        // The types from here down to OwnWallpaperSet come from the Needle namespaces imported at
        // the top. Each one maps to a Create_ method named after the type.
        if (type == typeof(global::Needle.Audio.AppAudio))
        {
            return Create_AppAudio(options);
        }

        if (type == typeof(global::Needle.Audio.MixerState))
        {
            return Create_MixerState(options);
        }

        if (type == typeof(global::Needle.Audio.OutputDevice))
        {
            return Create_OutputDevice(options);
        }

        if (type == typeof(global::Needle.Audio.OutputKind))
        {
            return Create_OutputKind(options);
        }

        if (type == typeof(global::Needle.Displays.DisplayInfo))
        {
            return Create_DisplayInfo(options);
        }

        if (type == typeof(global::Needle.Ipc.LicenceState))
        {
            return Create_LicenceState(options);
        }

        if (type == typeof(global::Needle.Ipc.PreviewMessage))
        {
            return Create_PreviewMessage(options);
        }

        if (type == typeof(global::Needle.Ipc.TrackState))
        {
            return Create_TrackState(options);
        }

        // UiMessage is the type named in the JsonSerializable attribute on the class, so it is the
        // root from which callers serialise.
        if (type == typeof(global::Needle.Ipc.UiMessage))
        {
            return Create_UiMessage(options);
        }

        if (type == typeof(global::Needle.Ipc.UpdateState))
        {
            return Create_UpdateState(options);
        }

        if (type == typeof(global::Needle.Media.Track))
        {
            return Create_Track(options);
        }

        if (type == typeof(global::Needle.Settings.IslandTaskItem))
        {
            return Create_IslandTaskItem(options);
        }

        if (type == typeof(global::Needle.Settings.NeedleSettings))
        {
            return Create_NeedleSettings(options);
        }

        if (type == typeof(global::Needle.Taskbar.TaskbarLookSetting))
        {
            return Create_TaskbarLookSetting(options);
        }

        if (type == typeof(global::Needle.Taskbar.TaskbarSettings))
        {
            return Create_TaskbarSettings(options);
        }

        if (type == typeof(global::Needle.Updates.NeedleRelease))
        {
            return Create_NeedleRelease(options);
        }

        // Highlight is nested in NeedleRelease. Its typeof check names the outer type as well, so
        // it is separate from any other type called Highlight.
        if (type == typeof(global::Needle.Updates.NeedleRelease.Highlight))
        {
            return Create_Highlight(options);
        }

        if (type == typeof(global::Needle.Wallpapers.OwnWallpaperSet))
        {
            return Create_OwnWallpaperSet(options);
        }

        // For a Dictionary with string keys, each key becomes a JSON property name and each value
        // a number. For example, {"a": 0.5} reads back into one entry with key "a" and value 0.5.
        // If a key appears twice in the input, it collapses into a single dictionary entry.
        if (type == typeof(global::System.Collections.Generic.Dictionary<string, double>))
        {
            return Create_DictionaryStringDouble(options);
        }

        // JsonElement values keep any JSON shape, whether object, array, string, number, bool or
        // null. This dictionary can therefore carry values whose structure is not fixed by a C#
        // type.
        if (type == typeof(global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>))
        {
            return Create_DictionaryStringJsonElement(options);
        }

        if (type == typeof(global::System.Collections.Generic.Dictionary<string, string>))
        {
            return Create_DictionaryStringString(options);
        }

        // This matches only when IReadOnlyList<AppAudio> itself is the requested type. Asking for
        // List<AppAudio> or AppAudio[] falls through to the final null.
        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Needle.Audio.AppAudio>))
        {
            return Create_IReadOnlyListAppAudio(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Needle.Audio.OutputDevice>))
        {
            return Create_IReadOnlyListOutputDevice(options);
        }

        // Here the concrete List<T> is listed, unlike the IReadOnlyList entries above. The
        // declared member type must be List<DisplayInfo> for this branch to be chosen.
        if (type == typeof(global::System.Collections.Generic.List<global::Needle.Displays.DisplayInfo>))
        {
            return Create_ListDisplayInfo(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<global::Needle.Settings.IslandTaskItem>))
        {
            return Create_ListIslandTaskItem(options);
        }

        if (type == typeof(global::System.Collections.Generic.List<global::Needle.Updates.NeedleRelease.Highlight>))
        {
            return Create_ListHighlight(options);
        }

        // List<string> and string[] further down are separate entries. Both produce a JSON array
        // of strings, but a member must be declared as one of them to resolve.
        if (type == typeof(global::System.Collections.Generic.List<string>))
        {
            return Create_ListString(options);
        }

        // By default System.Text.Json writes DateTimeOffset as an ISO 8601 string that includes
        // the offset. The nullable form has its own branch next.
        if (type == typeof(global::System.DateTimeOffset))
        {
            return Create_DateTimeOffset(options);
        }

        if (type == typeof(global::System.DateTimeOffset?))
        {
            return Create_NullableDateTimeOffset(options);
        }

        // Bare JsonElement, separate from the dictionary-of-JsonElement entry above. A member of
        // this type passes through raw JSON of any shape.
        if (type == typeof(global::System.Text.Json.JsonElement))
        {
            return Create_JsonElement(options);
        }

        // int and long are separate branches, each with a distinct nullable or array companion:
        // int[] for int, long? for long.
        if (type == typeof(int))
        {
            return Create_Int32(options);
        }

        if (type == typeof(int[]))
        {
            return Create_Int32Array(options);
        }

        if (type == typeof(long))
        {
            return Create_Int64(options);
        }

        if (type == typeof(long?))
        {
            return Create_NullableInt64(options);
        }

        if (type == typeof(string))
        {
            return Create_String(options);
        }

        if (type == typeof(string[]))
        {
            return Create_StringArray(options);
        }

        // uint rejects negative numbers on read. A JSON value such as -1 cannot be read into this
        // type.
        if (type == typeof(uint))
        {
            return Create_UInt32(options);
        }

        if (type == typeof(uint?))
        {
            return Create_NullableUInt32(options);
        }

        // Any type not listed gets null. In a resolver chain, the next resolver is then asked. If
        // no resolver answers, System.Text.Json throws NotSupportedException for that type.
        return null;
    }
}
