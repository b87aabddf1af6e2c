using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Needle.Settings;

namespace Needle.Ui;

/// <summary>A window's system backdrop as the performance setting allows for its theme: acrylic, or the cheaper Mica.</summary>
public static class PerformanceBackdrop
{
    /// <summary>Sets the backdrop now and again whenever Needle's state changes what it should be.</summary>
    public static void Follow(Window window, Func<string> theme)
    {
        bool? acrylic = null;
        void Apply()
        {
            var wanted = Performance.Current.Acrylic(theme());
            if (wanted == acrylic) return;
            acrylic = wanted;
            window.SystemBackdrop = wanted ? new DesktopAcrylicBackdrop() : new MicaBackdrop();
        }
        Apply();
        App.StateChanged += Apply;
        window.Closed += (_, _) => App.StateChanged -= Apply;
    }
}
