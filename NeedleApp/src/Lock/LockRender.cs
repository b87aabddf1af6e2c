using Needle.Lock;

namespace Needle.App.Lock;

internal static partial class LockRender
{
    private sealed partial class Placeholder
    {
        /// <summary>
        /// Set once by the constructor, so Changed never needs to fire.
        /// </summary>
        public IReadOnlyList<LockLyricLine> Lines { get; }
    }
}
