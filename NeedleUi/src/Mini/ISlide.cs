using System;

namespace Needle.Ui.Mini;

/// <summary>A slider's value, its drag state, and the change it reports.</summary>
public interface ISlide
{
    double Value { get; }
    bool Dragging { get; }
    /// <summary>The slider's own opacity, dimmed while what it sets is muted.</summary>
    double Opacity { get; set; }
    /// <summary>
    /// Changes Value from code; whether Changed fires here is up to the implementer.
    /// </summary>
    void Set(double v);
    event Action<double> Changed;
}
