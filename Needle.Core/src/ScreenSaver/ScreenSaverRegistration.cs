/*
 * Three enums naming screen saver run kinds, registration outcomes and restore results.
 */
namespace Needle.ScreenSaver;

public enum ScreenSaverKind { Show, Preview, Configure, Password, Unknown }

public enum ScreenSaverOutcome { Nothing, Registered, Restored, Tripped, ChangedOutside }

public enum ScreenSaverRestore { Restored, Cleared, NotOurs, Replaced }
