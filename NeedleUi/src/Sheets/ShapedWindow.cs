using Needle.Diagnostics;

namespace Needle.Ui.Sheets;

/// <summary>What the Interface's own windows share.</summary>
public static class ShapedWindow
{
    /// <summary>Wraps a handler so that a failure in it is logged under its name instead of ending the Interface.</summary>
    public static Action Guarded(string what, Action a) => () =>
    {
        try { a(); }
        catch (Exception e) { Log.Error("ui: " + what, e); }
    };
}
