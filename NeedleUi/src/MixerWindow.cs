using Microsoft.UI.Xaml;
using Needle.Ui.Mini;
using Needle.Ui.Sheets;
using Windows.Foundation;

namespace Needle.Ui;

/// <summary>The mixer popover by the tray icon: the compact MixerView, kept in step with Needle's mixer while it is up.</summary>
public sealed class MixerWindow
{
    readonly NotchSheetWindow window = new(new Size(340, 420)) { ByTray = true };
    readonly MixerView view;
    readonly Action follow;
    long putAwayAt = -10000;

    public bool Shown => window.Shown;

    public MixerWindow()
    {
        view = new MixerView(new Look(dark: true), compact: true, done: () => window.Close_());
        window.SetContent(view);
        follow = ShapedWindow.Guarded("mixer: state", () => { if (window.Shown) view.Update(App.State.Mixer); });
        App.StateChanged += follow;
        // A popover: a click elsewhere puts it away.
        window.Activated += (_, e) =>
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated || !window.Shown) return;
            putAwayAt = Environment.TickCount64;
            window.Close_();
        };
        window.Closed_ += () =>
        {
            ((App)Application.Current).WatchPeaks(this, false);
            view.Quiet();
            ((App)Application.Current).WindowClosed();
        };
    }

    /// <summary>Up by the tray icon, or away again if it was up.</summary>
    public void Toggle(int[]? anchor)
    {
        if (window.Shown)
        {
            window.Close_();
            return;
        }
        // The tray click that took the focus away already put it away: that click is the toggle.
        if (Environment.TickCount64 - putAwayAt < 400)
            return;
        view.Update(App.State.Mixer);
        window.Open(anchor);
        ((App)Application.Current).WatchPeaks(this, true);
    }

    /// <summary>Lets go of Needle's state and meters, as the Interface ends.</summary>
    public void Unhook()
    {
        App.StateChanged -= follow;
        ((App)Application.Current).WatchPeaks(this, false);
    }
}
