using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Needle.Media;

namespace Needle.Social;

/// <summary>
/// What Discord needs to render a Rich Presence card, and how it gets there: a value type
/// for the card, the decision whether it changed, and the IPC messages that carry it.
/// </summary>
public static class DiscordPresence
{
    /// <summary>Discord application id the card is attached to. Empty disables the
    /// feature: there is no way to show a card without one.</summary>
    public const string ClientId = "YOUR_DISCORD_CLIENT_ID";

    /// <summary>Wire opcodes of IPC v1 - handshake opens the exchange, frame carries a command
    /// or an event, close may come from either end, ping/pong is the keepalive.
    /// </summary>
    public const int OpHandshake = 0, OpFrame = 1, OpClose = 2, OpPing = 3, OpPong = 4;

    /// <summary>ActivityType for Rich Presence: the card reads as "Listening to".</summary>
    public const int Listening = 2;

    /// <summary>status_display_type: the card's headline names the details field (the
    /// track) rather than the application.</summary>
    public const int ShowDetails = 2;

    /// <summary>Longest string accepted per text field, in UTF-16 units.</summary>
    public const int MaxText = 128;

    /// <summary>True when the build carries a Discord application id.</summary>
    public static bool Available => ClientId.Length > 0;

    /// <summary>Drift tolerated on the start/end stamps before a change counts as a seek
    /// rather than the clock advancing.</summary>
    public static readonly TimeSpan Drift = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Everything the card shows: title, artist, album, stamps in unix milliseconds (End is 0
    /// when the runtime has no total) and the cover image. Value equality means two statuses
    /// are the same card.
    /// </summary>
    /// <param name="Album">Goes to large_text, which draws on hover over the art.</param>
    public sealed record Status(string Title, string Artist, string Album, long StartMs, long EndMs, string CoverUrl);

    /// <summary>
    /// The status a track calls for, or null - clear the presence - when nothing is playing,
    /// the track is video or not music, it has no title, or the app reports Spotify.
    /// </summary>
    /// <param name="coverUrl">The cover image for the card, or null when there is none yet;
    /// the presence then ships without an image.</param>
    public static Status? For(Track? t, DateTimeOffset now, string? coverUrl)
    {
        // A title made only of whitespace counts as missing, matching the trimmed title stored
        // below.
        if (t is null || !t.Playing || t.Video || t.NotMusic || t.Title.Trim().Length == 0) return null;
        // The app name compares case-insensitively, so "spotify" is cleared as well.
        if (string.Equals(t.App, "Spotify", StringComparison.OrdinalIgnoreCase)) return null;
        // Backdates the start by the playback position so the card's elapsed clock matches the
        // player. At now = 1,000,000 ms and position 42.5 s, the start is 957,500. A negative
        // position counts as 0.
        var startMs = now.ToUnixTimeMilliseconds() - (long)Math.Round(Math.Max(t.Position, 0) * 1000.0);
        // A 180 s track starting at 957,500 ends at 1,137,500. A non-positive duration leaves End
        // at 0, which SetActivity reads as unknown.
        var endMs = t.Duration > 0 ? startMs + (long)Math.Round(t.Duration * 1000.0) : 0;
        return new(t.Title.Trim(), t.Artist.Trim(), t.Album.Trim(), startMs, endMs, coverUrl);
    }

    /// <summary>True when the status read now is not the one last sent - the one question
    /// that decides whether a set goes out at all. Title, artist, album and cover compare
    /// exactly, the stamps within <see cref="Drift"/>.</summary>
    public static bool Differs(Status? now, Status? sent)
    {
        // Two nulls mean the presence is already clear, so this returns false. A null on one side
        // only means set or clear, so it returns true.
        if (now is null || sent is null) return now != sent;
        if (now.Title != sent.Title || now.Artist != sent.Artist || now.Album != sent.Album ||
            now.CoverUrl != sent.CoverUrl) return true;
        var drift = (long)Drift.TotalMilliseconds;
        // Both stamps shift every time For is called with a slightly different position. With the
        // 3000 ms tolerance, a 2 s jitter sends nothing, while a 10 s seek does.
        return Math.Abs(now.StartMs - sent.StartMs) > drift || Math.Abs(now.EndMs - sent.EndMs) > drift;
    }

    /// <summary>First message of the conversation (v=1 is the protocol version), naming
    /// the application.</summary>
    public static string Handshake(string clientId) => Json(w =>
    {
        w.WriteNumber("v", 1);
        w.WriteString("client_id", clientId);
    });

    /// <summary>SET_ACTIVITY for a status, or a clear when null. The nonce echoes back on
    /// the reply so a failed set can be read against the command that caused it.</summary>
    public static string SetActivity(Status? s, int pid, string nonce) => Json(w =>
    {
        w.WriteString("cmd", "SET_ACTIVITY");
        w.WriteStartObject("args");
        w.WriteNumber("pid", pid);
        // An explicit null activity is what clears the card. Leaving the field out would not be
        // the same message.
        if (s is null) w.WriteNull("activity");
        else
        {
            w.WriteStartObject("activity");
            w.WriteNumber("type", Listening);
            // Headline the track rather than the application; the artist rides on the
            // state line, which is left out when there is none.
            w.WriteNumber("status_display_type", ShowDetails);
            w.WriteString("details", Fit(s.Title));
            if (s.Artist.Length > 0) w.WriteString("state", Fit(s.Artist));
            // end is only sent when the duration is known.
            w.WriteStartObject("timestamps");
            w.WriteNumber("start", s.StartMs);
            if (s.EndMs > 0) w.WriteNumber("end", s.EndMs);
            w.WriteEndObject();
            // The assets object is written only when it has at least one member.
            if (s.CoverUrl is not null || s.Album.Length > 0)
            {
                w.WriteStartObject("assets");
                if (s.CoverUrl is not null) w.WriteString("large_image", s.CoverUrl);
                if (s.Album.Length > 0) w.WriteString("large_text", Fit(s.Album));
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }
        w.WriteEndObject();
        w.WriteString("nonce", nonce);
    });

    /// <summary>Shortens to the field limit, marking the cut with an ellipsis and never
    /// leaving a lone high surrogate at the cut. A field shorter than two UTF-16 units gets
    /// a zero-width space appended.</summary>
    public static string Fit(string text)
    {
        if (text.Length > MaxText)
        {
            // Drop a dangling lead half with the cut.
            var at = MaxText - 1;
            // The cut keeps MaxText - 1 units so the ellipsis brings the result back to exactly
            // MaxText. A 200-unit title becomes 127 units plus "…", 128 in all. If unit 126 is a
            // high surrogate, the cut moves back one and the result is 127 units, so its low half
            // is never the last kept unit.
            if (char.IsHighSurrogate(text[at - 1])) at--;
            text = text[..at] + "…";
        }
        // Applied after the cut, so a trimmed field never reaches this branch. An empty or
        // one-unit field is padded to two units.
        return text.Length < 2 ? text + "\u200B" : text;
    }

    /// <summary>One wire message: little-endian int32 opcode, int32 payload length, the
    /// payload's UTF-8.</summary>
    public static byte[] Frame(int op, string json)
    {
        int n = Encoding.UTF8.GetByteCount(json);
        var buf = new byte[8 + n];
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(0, 4), op);
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(4, 4), n);
        // The buffer was sized from GetByteCount, so the encoded payload fills bytes 8 onward
        // exactly.
        Encoding.UTF8.GetBytes(json.AsSpan(), buf.AsSpan(8));
        return buf;
    }

    /// <summary>Reads the 8-byte header back into (opcode, length), or null while it is not
    /// all there. A negative length or one past 64 KiB is refused before anyone allocates
    /// that much.</summary>
    public static (int Op, int Length)? Header(ReadOnlySpan<byte> header)
    {
        if (header.Length < 8) return null;
        int op = BinaryPrimitives.ReadInt32LittleEndian(header[..4]);
        int len = BinaryPrimitives.ReadInt32LittleEndian(header[4..8]);
        // Exactly 65536 (1 << 16) is still accepted. Only values above it, or below zero, yield
        // null.
        return len is < 0 or > 1 << 16 ? null : (op, len);
    }

    /// <summary>An inbound frame, reduced to the event it carries, the nonce it echoes and
    /// an error message - taken from <c>data.message</c>, else from a top-level
    /// <c>message</c>.</summary>
    public static (string Evt, string Nonce, string Message) Answer(string json)
    {
        static string Text(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
        // Only malformed JSON is caught. It comes back as empty event and nonce with the message
        // "not JSON".
        try
        {
            // The strings are read out with GetString before the document is disposed, so the
            // returned tuple does not depend on it.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // If data exists but is not an object, or has no string message, the top-level message
            // is tried next.
            var msg = root.TryGetProperty("data", out var data) ? Text(data, "message") : "";
            if (msg.Length == 0) msg = Text(root, "message");
            return (Text(root, "evt"), Text(root, "nonce"), msg);
        }
        catch (JsonException) { return ("", "", "not JSON"); }
    }

    /// <summary>One object through a JSON writer with relaxed escaping, so characters such
    /// as &amp; and ' in track text are written as they are.</summary>
    static string Json(Action<Utf8JsonWriter> body)
    {
        using var ms = new MemoryStream();
        // The writer sits in its own using block so it is disposed and flushed before the stream
        // is read. Reading inside the block could return a partial payload.
        using (var w = new Utf8JsonWriter(ms, new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }
}
