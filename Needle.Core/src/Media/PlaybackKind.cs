/*
 * Three enums; each puts its first member at zero, so PlaybackKind defaults to Unknown.
 */
namespace Needle.Media;

public enum PlaybackKind { Unknown, Music, Video, Image }

public enum PlayerKind { Music, Browser }

public enum SeekCheck { Wait, Arrived, Missed }
