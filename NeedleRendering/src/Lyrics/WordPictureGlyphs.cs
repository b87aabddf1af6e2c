/*
 * Builds a fixed lookup table from dotted word-picture symbol names, such as "heart.fill", to
 * Glyph values, each pairing a hexadecimal codepoint with a true flag. The table is one static
 * dictionary, built once when the class is first used, and it is the only state here; callers read
 * it by name. The themed comment groups inside it are for reading only and have no effect on
 * lookup. A name missing from the table simply has no entry, so a TryGetValue call returns false
 * rather than a fallback glyph.
 */
using Needle.Symbols;

namespace Needle.Rendering.Lyrics;

/// <summary>SF-Symbol-name → SymbolsGlyph codepoint (filled style for emphasis).</summary>
internal static class WordPictureGlyphs
{
    /// <summary>
    /// Keys use the default ordinal, case-sensitive string comparer, so "Heart.fill" does not match
    /// "heart.fill". The indexer-style initializer assigns through the setter, so a repeated key
    /// would silently keep the last value instead of throwing. Several names share one codepoint:
    /// sunrise.fill and sunset.fill both map to 0xEE53, and figure.fall and arrow.down both map to
    /// 0xF149. Some codepoints, such as 0xF0298 and 0xF05F1, exceed 0xFFFF and so need a surrogate
    /// pair in a UTF-16 string. The readonly modifier fixes only the reference, so entries can
    /// still be changed.
    /// </summary>
    public static readonly Dictionary<string, Glyph> Map = new()
    {
        // Emotions
        ["heart.fill"] = new(0xF47E, true),
        ["moon.fill"] = new(0xF896, true),
        ["sun.max.fill"] = new(0xF8BA, true),
        ["sunrise.fill"] = new(0xEE53, true),
        ["sunset.fill"] = new(0xEE53, true),
        ["star.fill"] = new(0xF719, true),
        ["sparkles"] = new(0xEB3D, true),
        // Weather
        ["cloud.fill"] = new(0xF2E5, true),
        ["cloud.rain.fill"] = new(0xF89F, true),
        ["cloud.bolt.fill"] = new(0xF8BD, true),
        ["drop.fill"] = new(0xE59D, true),
        ["snowflake"] = new(0xF8B4, true),
        ["flame.fill"] = new(0xEF6A, true),
        ["bolt.fill"] = new(0xE626, true),
        ["wind"] = new(0xF884, true),
        // Time
        ["alarm.fill"] = new(0xF2E2, true),
        ["clock.fill"] = new(0xF2DE, true),
        ["hourglass"] = new(0xEF6E, true),
        ["calendar"] = new(0xF0298, true),
        ["bed.double.fill"] = new(0xF1DA, true),
        ["moon.zzz.fill"] = new(0xF6EE, true),
        // Places / Traffic
        ["car.fill"] = new(0xF861, true),
        ["road.lanes"] = new(0xF05F1, true),
        ["airplane"] = new(0xF110, true),
        ["sailboat.fill"] = new(0xEDE4, true),
        ["house.fill"] = new(0xF488, true),
        ["door.left.hand.open"] = new(0xF0A37, true),
        ["building.2.fill"] = new(0xE238, true),
        ["globe.americas.fill"] = new(0xF3DA, true),
        ["map.fill"] = new(0xF538, true),
        // Communication / Media
        ["phone.fill"] = new(0xE285, true),
        ["message.fill"] = new(0xF287, true),
        ["envelope.fill"] = new(0xF511, true),
        ["camera.fill"] = new(0xF255, true),
        ["tv.fill"] = new(0xEDC3, true),
        ["music.note"] = new(0xE860, true),
        ["music.mic"] = new(0xE808, true),
        ["headphones"] = new(0xF476, true),
        ["guitars.fill"] = new(0xE6E1, true),
        ["pianokeys"] = new(0xE863, true),
        ["radio.fill"] = new(0xEB4C, true),
        ["speaker.wave.3.fill"] = new(0xEB4C, true),
        // Body
        ["eye.fill"] = new(0xE600, true),
        ["eye.slash.fill"] = new(0xE603, true),
        ["ear.fill"] = new(0xE6FF, true),
        ["mouth.fill"] = new(0xF3E0, true),
        ["hand.raised.fill"] = new(0xE6ED, true),
        ["hands.clap.fill"] = new(0xEF05, true),
        ["hand.wave.fill"] = new(0xEF05, true),
        ["figure.walk"] = new(0xF088, true),
        ["figure.run"] = new(0xF688, true),
        ["figure.dance"] = new(0xF5C8, true),
        ["figure.fall"] = new(0xF149, true),
        ["figure.2.arms.open"] = new(0xF5B3, true),
        ["brain.head.profile"] = new(0xF0815, true),
        ["person.2.fill"] = new(0xF5B3, true),
        ["person.3.fill"] = new(0xF5C3, true),
        // People / Money
        ["crown.fill"] = new(0xF020F, true),
        ["dollarsign.circle.fill"] = new(0xF55A, true),
        ["gift.fill"] = new(0xF45A, true),
        ["key.fill"] = new(0xF4C1, true),
        ["lock.fill"] = new(0xE79E, true),
        ["lock.open.fill"] = new(0xE7A4, true),
        // Nature
        ["pawprint.fill"] = new(0xF0801, true),
        ["fish.fill"] = new(0xEF00, true),
        ["leaf.fill"] = new(0xF4DC, true),
        ["tree.fill"] = new(0xF015B, true),
        ["camera.macro"] = new(0xE769, true),
        // Food / Drink
        ["wineglass.fill"] = new(0xF3C7, true),
        ["cup.and.saucer.fill"] = new(0xF3C5, true),
        ["birthday.cake.fill"] = new(0xF449, true),
        ["fork.knife"] = new(0xF448, true),
        // Symbols
        ["smoke.fill"] = new(0xF88D, true),
        ["pills.fill"] = new(0xF6FB, true),
        ["cross.case.fill"] = new(0xF377, true),
        ["bandage.fill"] = new(0xE70F, true),
        ["questionmark.circle.fill"] = new(0xF648, true),
        ["face.smiling.inverse"] = new(0xF3E5, true),
        // Misc
        ["gamecontroller.fill"] = new(0xEEB9, true),
        ["book.fill"] = new(0xE18D, true),
        ["pencil"] = new(0xF3DD, true),
        ["film.fill"] = new(0xEEFC, true),
        ["paperplane.fill"] = new(0xF6A3, true),
        ["arrow.up"] = new(0xF19C, true),
        ["arrow.down"] = new(0xF149, true),
        ["arrow.uturn.backward"] = new(0xF19A, true),
        ["mountain.2.fill"] = new(0xF00E8, true),
        ["beach.umbrella.fill"] = new(0xE155, true),
        ["water.waves"] = new(0xF064, true),
        ["umbrella.fill"] = new(0xEDCD, true),
        ["shield.fill"] = new(0xF6C8, true),
        ["dice.fill"] = new(0xF455, true),
        ["theatermasks.fill"] = new(0xF3E0, true),
        ["eyeglasses"] = new(0xF45C, true),
        ["tshirt.fill"] = new(0xF0767, true),
        ["flag.fill"] = new(0xF40B, true),
        ["trophy.fill"] = new(0xF84F, true),
        ["lightbulb.fill"] = new(0xF4E1, true),
        ["bell.fill"] = new(0xF115, true),
        ["party.popper.fill"] = new(0xF1B7, true),
        ["balloon.fill"] = new(0xF1B7, true),
        ["scissors"] = new(0xF33B, true),
        ["link"] = new(0xF4EF, true),
        ["hammer.fill"] = new(0xF8D9, true),
        ["exclamationmark.triangle.fill"] = new(0xF882, true),
        ["wand.and.stars"] = new(0xEE38, true),
    };
}
