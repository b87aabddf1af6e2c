/*
 * Exposes the taskbar auto-hide value kept in the settings' Other store as an IAutoHideMemory,
 * read through TaskbarHide.Kept.
 */
using Needle.Settings;
using Needle.Taskbar;

namespace Needle.App;

internal sealed partial class App
{
    private sealed class KeptTaskbarHide : IAutoHideMemory
    {
        private readonly NeedleSettings settings;

        public KeptTaskbarHide(NeedleSettings s)
        {
            settings = s;
        }

        public int? Before
        {
            get => TaskbarHide.Kept(settings.Other);
            // The setter is empty, so values written through the interface are discarded.
            set { }
        }
    }
}
