namespace Needle.Launch;

public enum StartKind
{
    Manual,             // Needle was started by hand
    Login,              // it now throws its work at the desktop (Series 2, change 03)
    UpdateRestart,      // it relaunched itself after an update and wants its picture back
    /// <summary>
    /// Launched with /s: show the saver rather than start a second instance.
    /// </summary>
    ScreenSaverHost,    // Windows ran .scr /s — show the saver, don't make a second Needle
    /// <summary>
    /// A child process hands off to its parent rather than running on its own.
    /// </summary>
    Tool,               // a child process handed off to its parent
    Restart             // the person chose to restart from settings (change 08)
}
