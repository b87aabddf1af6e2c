namespace Needle.Taskbar;

/// <summary>
/// Where the taskbar's auto-hide preference from before Needle switched it is kept between runs.
/// Platform bindings implement it.
/// </summary>
public interface IAutoHideMemory
{
    /// <summary>The preference before the first hide, or <see langword="null"/> when none is kept.</summary>
    int? Before { get; set; }

    /// <summary>Whether the taskbar's windows were left hidden; a read-only memory keeps none.</summary>
    bool Vanished { get => false; set { } }
}
