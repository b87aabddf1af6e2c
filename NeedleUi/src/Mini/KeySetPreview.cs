using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Controls;
using Needle.Keys;

namespace Needle.Ui.Mini;

/// <summary>
/// The preview a key set's card shows while the pointer rests on it: the set's detail in a tooltip.
/// Picking a set closes every open one, so no preview lingers over the repainted cards.
/// </summary>
internal static class KeySetPreview
{
    static readonly ConditionalWeakTable<KeySet, ToolTip> previews = new();

    public static ToolTip For(KeySet set) => previews.GetValue(set, x => new ToolTip { Content = x.Detail });

    public static void CloseControllerPreview(this KeySet set)
    {
        if (previews.TryGetValue(set, out var tip)) tip.IsOpen = false;
    }
}
