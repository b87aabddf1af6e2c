using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Sockets;
using Needle.Core;
using Needle.UI;
using Needle.Clipboard;
using Needle.Nas;
using Needle.Media;
using Needle.Files.External;
using Needle.Media.Player;
using Needle.Media.Stream;
using Needle.Media.Video;
using Needle.Transfer;
using Needle.Media.Subtitle;
using Needle.Provider;
using Needle.Playlist;
using Needle.Snippet;
using Needle.Settings;
using Needle.Media.Subtitle.Ai;
using Needle.Editor;
using Needle.Files;
using Needle.Ipc;
using Needle.Features;
using Needle.Platform;
using Needle.Generation;
using Needle.Viewer;
using Needle.Navidrome;
using Needle.Jellyfin;
using Needle.Buddy;
using Needle.Weather;
using Needle.Quickboards;

namespace Needle.Ipc;

[JsonSerializable(typeof(UiMessage))]
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class UiJson : JsonSerializerContext;
