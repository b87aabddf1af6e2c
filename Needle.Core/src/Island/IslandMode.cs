namespace Needle.Island;

public enum IslandMode
{
    /// <summary>
    /// When Closed, the 1px sensor has to be taken down along with the island.
    /// </summary>
    Closed,             // nothing — and the 1px sensor must go down with the island
    Peek,               // hovering: a pill under the last one seen
    Caption,            // the island's own subtitles (change 09 refinement) — the scene overhead, lines below
    Player,             // now playing
    Lock,               // locked — the lock glyph
    Device,             // the volume row at real width (change 04): drag the level
    /// <summary>
    /// The Peek, PeekOver and Open variants are separate members so a peek can sit over an open
    /// page.
    /// </summary>
    Headphones,         // peek — the page's last word, read straight off the endpoint
    HeadphonesPeek,     // peek over an open page (change 09)
    HeadphonesOpen,     // the headphones page itself (change 03)
    Weather,            // peek — the page's last word: where the weather is and what it said
    WeatherPeek,        // peek over an open page
    WeatherOpen,        // the weather page itself
    TimerOpen,          // the timer page (change 07)
    NotesOpen,          // the notes page (change 09-part-III-B)
    Big,                // the island grown out to the centre of the screen (change 08)
    Hud,                // a volume or brightness press (change 09)
    Level,              // headphone level while using them (change 09)
    Notice,             // something Needle needs the person to know (change 10-c)
    /// <summary>
    /// Appended at the end so existing values keep their numbers.
    /// </summary>
    Notification        // a Windows notification, read aloud (change 14)
}

public enum IslandPage { Home, Weather, Timer, Notes }

/// <summary>
/// The kinds of level shown by the Hud and Level modes.
/// </summary>
public enum LevelKind { Volume, Brightness, Focus, Charging }

public enum IslandShapeChoice { Classic, Floating }

public enum LockIndicator { None, Locked, Unlocking }

/// <summary>
/// EndTypingAndClose ends typing first, then closes.
/// </summary>
public enum OutsidePress { Ignore, Close, EndTypingAndClose }
