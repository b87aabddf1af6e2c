/*
 * Declares four small enums for calendar access, widgets, tabs and zones.
 */
namespace Needle.Island;

public enum CalendarAccess { Unknown, Granted, Denied }

public enum BigWidget { Calendar, Weather, Notes, Timer, Tasks }

public enum BigTab { Need, Ley }

public enum LeyZone { Keep, Share }
