/*
 * Maps a lyric word to an SF Symbol name through a fixed lookup. The ordered Groups array pairs
 * each symbol with the words it stands for. Build flattens it once, when the class is first used,
 * into a word-to-symbol dictionary that Symbol reads. A lookup lower-cases the word and passes it
 * through WordTiming.Letters before matching, while table keys are stored exactly as written in
 * Groups. A word found in no group yields null rather than an error, so callers must handle a
 * missing picture.
 */
namespace Needle.Lyrics;

/// <summary>
/// Built-in table mapping a word to an SF Symbol name. Keys are letter tokens, so words
/// sharing a spelling share one picture.
/// </summary>
public static class WordPictures
{
    /// <summary>
    /// Callers can pass raw lyric words in any casing, since "Moon" is lower-cased to "moon" before
    /// WordTiming.Letters forms the key. TryGetValue never throws on a missing key; it only reports
    /// the miss, which becomes null here. The result is a symbol name only, and drawing it is left
    /// to the caller.
    /// </summary>
    public static string? Symbol(string word) =>
        Table.TryGetValue(WordTiming.Letters(word.ToLowerInvariant()), out var s) ? s : null;

    /// All picture groups in table order.
    public static readonly (string Symbol, string[] Words)[] Groups =
    [
        ("heart.fill", ["love", "loved", "lover", "lovers", "loving", "heart", "hearts"]),
        ("moon.fill", ["moon", "night", "nights", "tonight", "midnight"]),
        ("sun.max.fill", ["sun", "sunshine", "summer", "sunny", "daylight"]),
        ("sunrise.fill", ["morning", "sunrise", "dawn", "mornings"]),
        ("sunset.fill", ["sunset", "evening", "dusk"]),
        ("star.fill", ["star", "stars", "starlight"]),
        ("sparkles", ["magic", "shine", "shining", "glitter", "sparkle", "diamond", "diamonds", "gold", "golden"]),
        ("cloud.fill", ["cloud", "clouds", "cloudy", "sky", "skies", "heaven"]),
        ("cloud.rain.fill", ["rain", "raining", "rainy"]),
        ("cloud.bolt.fill", ["storm", "storms", "thunder"]),
        ("drop.fill", ["tear", "tears", "cry", "crying", "cried", "water", "wet"]),
        ("snowflake", ["snow", "cold", "ice", "frozen", "winter", "freeze"]),
        ("flame.fill", ["fire", "burn", "burning", "burned", "burnt", "hot", "flame", "flames", "heat"]),
        ("bolt.fill", ["lightning", "electric", "shock", "energy", "power"]),
        ("wind", ["wind", "breeze", "blow", "blowing", "air"]),
        ("rainbow", ["rainbow", "colors", "colours"]),
        ("alarm.fill", ["wake", "awake", "alarm", "waking"]),
        ("clock.fill", ["time", "clock", "hour", "hours", "minute", "minutes", "late", "seconds"]),
        ("hourglass", ["wait", "waiting", "waited"]),
        ("infinity", ["forever", "always", "eternity", "infinite", "endless"]),
        ("calendar", ["today", "tomorrow", "yesterday", "days", "weekend", "friday", "saturday", "sunday", "monday"]),
        ("bed.double.fill", ["bed", "sleep", "sleeping", "asleep", "pillow"]),
        ("moon.zzz.fill", ["dream", "dreams", "dreaming", "dreamer", "tired"]),
        ("car.fill", ["car", "cars", "drive", "driving", "drove", "ride", "riding", "cadillac", "benz", "wheels"]),
        ("road.lanes", ["road", "roads", "highway", "street", "streets", "miles"]),
        ("airplane", ["fly", "flying", "flew", "plane", "airplane", "flight", "wings"]),
        ("sailboat.fill", ["boat", "ship", "sail", "sailing"]),
        ("house.fill", ["home", "house", "room"]),
        ("door.left.hand.open", ["door", "doors", "leave", "leaving", "left"]),
        ("building.2.fill", ["city", "town", "downtown", "york", "vegas", "paris", "london"]),
        ("globe.americas.fill", ["world", "earth", "globe", "everywhere", "planet"]),
        ("map.fill", ["map", "lost", "wander", "wandering"]),
        ("phone.fill", ["phone", "call", "calling", "called", "ring", "hotline", "telephone"]),
        ("message.fill", ["text", "texting", "texts", "message", "messages"]),
        ("envelope.fill", ["letter", "letters", "mail"]),
        ("camera.fill", ["photo", "photos", "picture", "pictures", "camera"]),
        ("tv.fill", ["tv", "television", "screen"]),
        ("music.note", ["song", "songs", "music", "melody", "tune"]),
        ("music.mic", ["sing", "singing", "sang", "voice", "chorus"]),
        ("headphones", ["headphones", "listen", "listening"]),
        ("guitars.fill", ["guitar", "guitars", "band"]),
        ("pianokeys", ["piano"]),
        ("radio.fill", ["radio", "stereo"]),
        ("speaker.wave.3.fill", ["loud", "louder", "speaker", "speakers", "sound", "bass", "volume"]),
        ("eye.fill", ["eye", "eyes", "see", "seeing", "saw", "look", "looking", "watch", "watching"]),
        ("eye.slash.fill", ["blind", "hide", "hiding", "hidden"]),
        ("ear.fill", ["hear", "hearing", "heard"]),
        ("mouth.fill", ["lips", "kiss", "kissing", "kisses", "mouth", "tongue"]),
        ("hand.raised.fill", ["hand", "hands", "stop"]),
        ("hands.clap.fill", ["clap", "clapping", "applause"]),
        ("hand.wave.fill", ["hello", "goodbye", "bye", "wave", "waving"]),
        ("figure.walk", ["walk", "walking", "walked", "steps"]),
        ("figure.run", ["run", "running", "ran", "chase", "chasing"]),
        ("figure.dance", ["dance", "dancing", "danced", "dancer", "floor"]),
        ("figure.fall", ["fall", "falling", "fell", "fallen"]),
        ("figure.2.arms.open", ["hold", "holding", "hug", "arms", "embrace"]),
        ("brain.head.profile", ["mind", "think", "thinking", "thought", "thoughts", "memory", "memories", "remember"]),
        ("person.2.fill", ["together", "friend", "friends", "couple"]),
        ("person.3.fill", ["crowd", "people", "everybody", "everyone"]),
        ("crown.fill", ["king", "queen", "crown", "royal", "throne"]),
        ("dollarsign.circle.fill", ["money", "cash", "rich", "dollar", "dollars", "pay", "paid", "million", "millions", "bank"]),
        ("gift.fill", ["gift", "gifts", "present"]),
        ("key.fill", ["key", "keys"]),
        ("lock.fill", ["lock", "locked", "cage"]),
        ("lock.open.fill", ["open", "unlock", "free", "freedom"]),
        ("bird.fill", ["bird", "birds"]),
        ("pawprint.fill", ["dog", "dogs", "cat", "cats"]),
        ("fish.fill", ["fish"]),
        ("leaf.fill", ["leaf", "leaves", "green", "garden", "spring"]),
        ("tree.fill", ["tree", "trees", "forest", "woods"]),
        ("camera.macro", ["flower", "flowers", "rose", "roses", "bloom"]),
        ("wineglass.fill", ["wine", "drink", "drinking", "drunk", "bottle", "champagne", "whiskey"]),
        ("cup.and.saucer.fill", ["coffee", "tea"]),
        ("birthday.cake.fill", ["birthday", "cake", "candles"]),
        ("fork.knife", ["eat", "eating", "food", "dinner", "hungry"]),
        ("smoke.fill", ["smoke", "smoking", "ashes", "ash"]),
        ("pills.fill", ["pill", "pills", "medicine", "drug", "drugs"]),
        ("cross.case.fill", ["doctor", "hospital"]),
        ("bandage.fill", ["hurt", "hurts", "hurting", "pain", "wound", "scar", "scars", "bleed", "bleeding"]),
        ("questionmark.circle.fill", ["why", "question", "questions", "wonder"]),
        ("face.smiling.inverse", ["smile", "smiling", "happy", "laugh", "laughing"]),
        ("gamecontroller.fill", ["game", "games"]),
        ("book.fill", ["book", "books", "story", "stories", "chapter"]),
        ("pencil", ["write", "wrote", "writing", "written"]),
        ("film.fill", ["movie", "movies", "film", "scene"]),
        ("paperplane.fill", ["send", "sent", "sending"]),
        ("arrow.up", ["up", "rise", "rising", "higher", "climb"]),
        ("arrow.down", ["down", "low", "lower", "sink", "sinking"]),
        ("arrow.uturn.backward", ["back", "return", "again", "returning"]),
        ("mountain.2.fill", ["mountain", "mountains", "hill", "hills"]),
        ("beach.umbrella.fill", ["beach", "sand", "island", "vacation"]),
        ("water.waves", ["ocean", "sea", "waves", "river", "tide", "swim", "swimming"]),
        ("umbrella.fill", ["umbrella"]),
        ("shield.fill", ["safe", "protect", "shield"]),
        ("dice.fill", ["chance", "chances", "luck", "lucky", "gamble", "roll"]),
        ("theatermasks.fill", ["pretend", "fake", "mask", "masks", "lies", "lie", "lying"]),
        ("eyeglasses", ["glasses", "shades"]),
        ("tshirt.fill", ["shirt", "clothes", "dress"]),
        ("flag.fill", ["flag", "flags"]),
        ("trophy.fill", ["win", "winning", "won", "champion", "winner"]),
        ("lightbulb.fill", ["light", "lights", "bright", "idea"]),
        ("bell.fill", ["bell", "bells"]),
        ("party.popper.fill", ["party", "celebrate", "parties"]),
        ("balloon.fill", ["balloon", "balloons"]),
        ("scissors", ["cut", "cutting"]),
        ("link", ["chain", "chains", "tied"]),
        ("hammer.fill", ["break", "breaking", "broke", "broken"]),
        ("exclamationmark.triangle.fill", ["danger", "dangerous", "warning", "careful"]),
        ("wand.and.stars", ["spell", "wish", "wishes", "miracle"]),
    ];

    /// <summary>
    /// Static field initializers run in textual order, so Groups is already assigned when Build
    /// runs. If this field were moved above Groups, Build would iterate a null array and the type
    /// initializer would fail. Every later use of the class would then throw.
    /// </summary>
    static readonly Dictionary<string, string> Table = Build();

    /// <summary>
    /// Flattens Groups into one entry per listed word, each mapping to its group's symbol. For
    /// example, ("rainbow", ["rainbow", "colors", "colours"]) adds three keys that all map to
    /// "rainbow". The indexer assignment overwrites rather than throwing, so a word listed in two
    /// groups is kept once, mapped to the later group. Dictionary.Add would instead fail on such a
    /// repeat.
    /// </summary>
    static Dictionary<string, string> Build()
    {
        // The default string comparer is ordinal and case-sensitive. Lookups match only because
        // Symbol lower-cases its input and every word listed in Groups is already lower-case. An
        // upper-case word added to a group would never be found.
        var dict = new Dictionary<string, string>();
        // Iteration follows table order, so for any repeated word the last group listed decides
        // its symbol. Reordering groups can therefore change which picture a shared word gets,
        // even though nothing else about the table changes.
        foreach (var (symbol, words) in Groups)
            foreach (var word in words) dict[word] = symbol;
        // Nothing in this class changes the dictionary after it is returned, and Symbol only reads
        // from it.
        return dict;
    }
}
