/*
 * Turns a symbol name into something a text element can draw. Icons.For looks the name up in one
 * fixed table and hands back a Glyph. The Glyph's Text is the character to render, and its Family
 * is the font to render it in. The two have to be applied together, because the table uses the
 * same code under both fonts. A name missing from the table comes back as null, so the caller
 * chooses what to show instead.
 */
namespace Needle.Symbols;

// SF Symbol names, mapped onto the Fluent System Icons glyphs that stand in for them.
public readonly record struct Glyph(int Code, bool Filled)
{
    /// <summary>
    /// ConvertFromUtf32 gives one UTF-16 char for codes up to 0xFFFF and a surrogate pair above
    /// that. For example, 0xF089A ("gobackward.15") yields a two-char string, so code that measures
    /// or slices Text must not assume a length of one. ConvertFromUtf32 throws for values in the
    /// surrogate range or beyond 0x10FFFF, so any new entry needs a valid scalar value.
    /// </summary>
    public string Text => char.ConvertFromUtf32(Code);
    /// <summary>
    /// Filled picks the font, and the font decides what the code looks like. "circle" and
    /// "circle.fill" both hold 0xF2BC and differ only here, so drawing Text in any other family
    /// than this one gives the wrong shape or a missing-glyph box.
    /// </summary>
    public string Family => Filled ? "FluentSystemIcons-Filled" : "FluentSystemIcons-Regular";
}

/// <summary>
/// A read-only name-to-glyph table with a lookup. Nothing shown writes to it after it is built.
/// </summary>
public static class Icons
{
    /// <summary>
    /// TryGetValue returns false for an unknown name, so this yields null instead of throwing. The
    /// default string comparer is ordinal and case-sensitive, so "Play.Fill" does not find
    /// "play.fill". A null argument makes the dictionary throw ArgumentNullException.
    /// </summary>
    public static Glyph? For(string sfSymbol) =>
        map.TryGetValue(sfSymbol, out var glyph) ? glyph : null;

    /// <summary>
    /// These are the dictionary's live keys, listed in its own order, which callers should not rely
    /// on. The list includes alias names that resolve to the same glyph as others, so counting
    /// Names does not count distinct icons.
    /// </summary>
    public static IEnumerable<string> Names => map.Keys;

    /// <summary>
    /// Built once when the class is first used. The indexer form of the initializer means a
    /// repeated key would silently overwrite the earlier entry instead of throwing, so the last
    /// line for a name wins. Many names share a glyph: "headphones", "airpods", "airpodspro",
    /// "airpodsmax" and "airpodspro.tile" all map to 0xF476 filled, so a glyph cannot be mapped
    /// back to one name. These names include the symbols SymbolOf and SymbolForName return.
    /// </summary>
    private static readonly Dictionary<string, Glyph> map = new()
    {
        ["play.fill"] = new(0xF610, true),
        ["pause.fill"] = new(0xF5AC, true),
        ["pause.circle.fill"] = new(0xE8E1, true),
        ["backward.fill"] = new(0xF67F, true),
        ["forward.fill"] = new(0xF3FE, true),
        ["gobackward.15"] = new(0xF089A, false),
        ["goforward.15"] = new(0xF089C, false),
        ["shuffle"] = new(0xEF37, false),
        ["repeat.1"] = new(0xEF34, false),
        ["speaker.fill"] = new(0xF702, true),
        ["speaker.wave.1.fill"] = new(0xF704, true),
        ["speaker.wave.2.fill"] = new(0xEB4C, true),
        ["speaker.wave.3.fill"] = new(0xEB4C, true),
        ["speaker.slash.fill"] = new(0xEB54, true),
        ["headphones"] = new(0xF476, true),
        ["sun.min.fill"] = new(0xE212, true),
        ["sun.max.fill"] = new(0xE20C, true),
        ["moon.fill"] = new(0xF896, true),
        ["moon.stars.fill"] = new(0xF896, true),
        ["bolt.fill"] = new(0xE626, true),
        ["timer"] = new(0xF827, false),
        ["play.rectangle.fill"] = new(0xF868, true),
        ["play.circle.fill"] = new(0xF612, true),
        ["arrow.up.left.and.arrow.down.right"] = new(0xF160, false),
        ["arrow.down.right.and.arrow.up.left"] = new(0xF166, false),
        ["heart"] = new(0xF47A, false),
        ["heart.fill"] = new(0xF47E, true),
        ["lock.fill"] = new(0xE79E, true),
        ["checkmark"] = new(0xF295, false),
        ["checkmark.circle.fill"] = new(0xF299, true),
        ["checkmark.seal"] = new(0xE30B, false),
        ["checkmark.seal.fill"] = new(0xE320, true),
        ["xmark"] = new(0xF36A, false),
        ["xmark.circle.fill"] = new(0xF36E, true),
        ["exclamationmark.circle.fill"] = new(0xF3F1, true),
        ["plus.circle"] = new(0xF10D, false),
        ["keyboard.fill"] = new(0xF4C3, true),
        ["star.fill"] = new(0xF719, true),
        ["sparkles"] = new(0xEB3D, true),
        ["gearshape.fill"] = new(0xF6B3, true),
        ["power"] = new(0xF60F, false),
        ["location.fill"] = new(0xF503, true),
        ["calendar.badge.checkmark"] = new(0xF8C9, false),
        ["web.camera"] = new(0xF255, false),
        ["video.slash"] = new(0xF852, false),
        ["square.and.arrow.up"] = new(0xF6B0, false),
        ["dot.radiowaves.up.forward"] = new(0xF6B0, false),
        ["music.note"] = new(0xE860, true),
        ["music.note.house"] = new(0xE855, false),
        ["note.text"] = new(0xF56C, false),
        ["doc"] = new(0xF379, false),
        ["book.fill"] = new(0xE18D, true),
        ["photo.fill"] = new(0xF490, true),
        ["person.fill"] = new(0xF5C8, true),
        ["gift.fill"] = new(0xF45A, true),
        ["crown.fill"] = new(0xF61E, true),
        ["paintpalette.fill"] = new(0xF2F6, true),
        ["bell.fill"] = new(0xF115, true),
        ["textformat.alt"] = new(0xF7E5, false),
        ["clock.arrow.circlepath"] = new(0xF47F, false),
        ["macwindow"] = new(0xEE5E, false),
        ["chevron.up"] = new(0xF2B7, false),
        ["chevron.down"] = new(0xF2A4, false),
        ["chevron.left"] = new(0xF2AB, false),
        ["chevron.right"] = new(0xF2B1, false),
        ["chevron.compact.up"] = new(0xF2B7, false),
        ["arrow.up"] = new(0xF19C, false),
        ["arrow.right"] = new(0xF182, false),
        ["arrow.up.right"] = new(0xF1A3, false),
        ["arrow.down.to.line"] = new(0xF151, false),
        ["arrow.down.circle"] = new(0xF12D, false),
        ["arrow.down.circle.fill"] = new(0xF12D, true),
        ["drop.fill"] = new(0xE59D, true),
        ["drop.halffull"] = new(0xE591, false),
        ["cloud.fill"] = new(0xF887, true),
        ["cloud.sun.fill"] = new(0xF899, true),
        ["cloud.moon.fill"] = new(0xF89C, true),
        ["cloud.rain.fill"] = new(0xF89F, true),
        ["cloud.heavyrain.fill"] = new(0xF89F, true),
        ["cloud.drizzle.fill"] = new(0xEE3F, true),
        ["cloud.sun.rain.fill"] = new(0xF8A2, true),
        ["cloud.moon.rain.fill"] = new(0xF8A5, true),
        ["cloud.snow.fill"] = new(0xF8AB, true),
        ["cloud.sleet.fill"] = new(0xF8A8, true),
        ["cloud.fog.fill"] = new(0xF88D, true),
        ["cloud.bolt.rain.fill"] = new(0xF8BD, true),
        ["airpods"] = new(0xF476, true),
        ["airpodspro"] = new(0xF476, true),
        ["airpodsmax"] = new(0xF476, true),
        ["waveform.path"] = new(0xE9E5, true),
        ["tray"] = new(0xF515, false),
        ["tray.full.fill"] = new(0xF51F, true),
        ["tray.and.arrow.down"] = new(0xED9F, false),
        ["quote.bubble.fill"] = new(0xF076A, true),
        ["photo.on.rectangle.angled"] = new(0xE733, true),
        ["airpodspro.tile"] = new(0xF476, true),
        ["faceid.tile"] = new(0xF032F, true),
        ["display"] = new(0xF35A, true),
        ["cursorarrow.motionlines"] = new(0xE450, true),
        ["cursorarrow.click.2"] = new(0xE452, true),
        ["hand.draw.fill"] = new(0xE6E5, true),
        ["hand.point.up.left.fill"] = new(0xF0602, true),
        ["laptopcomputer"] = new(0xF4C4, false),
        ["hifispeaker"] = new(0xF04E1, false),
        ["checkmark.bold"] = new(0xF295, true),
        ["dock.rectangle"] = new(0xEBE7, true),
        ["macwindow.on.rectangle"] = new(0xF0BDF, true),
        ["rectangle.inset.filled"] = new(0xE692, true),
        ["square.grid.2x2.fill"] = new(0xF049B, true),
        ["magnifyingglass"] = new(0xF690, false),
        ["rectangle.stack.fill"] = new(0xF7A4, true),
        ["exclamationmark.triangle.fill"] = new(0xF882, true),
        ["minus"] = new(0xEBD1, false),
        ["checkmark.shield.fill"] = new(0xEAD2, true),
        ["text.alignleft"] = new(0xF7A0, false),
        ["textformat.size"] = new(0xF7E5, false),
        ["camera.aperture"] = new(0xF255, false),
        ["terminal.fill"] = new(0xEFBC, true),
        ["square.on.circle"] = new(0xF6AE, false),
        ["textformat"] = new(0xF7E5, false),
        ["cursorarrow.click"] = new(0xE446, false),
        ["hand.tap.fill"] = new(0xF797, true),
        ["lock.open.fill"] = new(0xE7A4, true),
        ["key.fill"] = new(0xF4C1, true),
        ["hand.raised.fill"] = new(0xE6ED, true),
        ["exclamationmark.shield.fill"] = new(0xF6CC, true),
        ["circle"] = new(0xF2BC, false),
        ["circle.fill"] = new(0xF2BC, true),
        ["calendar"] = new(0xE24F, false),
        ["checklist"] = new(0xEC93, false),
        ["clock"] = new(0xF2DE, false),
        ["diamond"] = new(0xE4BC, false),
        ["paperplane.fill"] = new(0xF6A3, true),
        ["doc.richtext.fill"] = new(0xF6F5, true),
        ["circle.circle"] = new(0xF0822, true),
        ["hurricane"] = new(0xE0AF, true),
        ["globe"] = new(0xF45F, true),
        ["arrow.up.arrow.down"] = new(0xF18B, true),
        ["plus.magnifyingglass"] = new(0xF8DD, true),
        ["rectangle.split.1x2"] = new(0xEB63, true),
        ["text.justify"] = new(0xF7B6, true),
        ["tram.fill"] = new(0xEDE7, true),
        ["waveform.circle"] = new(0xEB39, true),
        ["photo.stack"] = new(0xE733, true),
    };
}
