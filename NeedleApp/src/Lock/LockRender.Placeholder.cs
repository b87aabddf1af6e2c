/*
 * Implements ILockLyrics with fixed values: the status is synced, there is no word style or white
 * backdrop, lyrics do not open on lock, and the screen is kept on.
 */
using Needle.Lock;

namespace Needle.App.Lock;

internal static partial class LockRender
{
    private sealed partial class Placeholder : ILockLyrics
    {
        public LockLyricsStatus Status => LockLyricsStatus.Synced;

        public bool WordStyle => false;

        public bool WhiteBackdrop => false;

        public bool OpenOnLock => false;

        public bool KeepScreenOn => true;

        /// <summary>
        /// Both accessors are empty, so handlers are never stored or called.
        /// </summary>
        public event Action Changed
        {
            add { }
            remove { }
        }

        public Placeholder()
        {
            // Builds twelve lines. Line i gets 66 + 4i as its second value (66, 70 … 110) and text
            // numbered from 1.
            Lines = Enumerable.Range(0, 12)
                .Select(i => new LockLyricLine(i, 66 + i * 4, $"Placeholder lyric line {i + 1}"))
                .ToList();
        }
    }
}
