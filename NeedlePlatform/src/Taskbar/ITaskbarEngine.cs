using Needle.Taskbar;

namespace Needle.Platform.Taskbar;

/// <summary>What paints the taskbars: one look per bar, the line above the bar hidden or not, and the theme behind it (true dark).</summary>
public interface ITaskbarEngine : IDisposable
{
	void Apply(IReadOnlyList<(TaskbarBar Bar, TaskbarAppearance Look)> rows, bool hideLine, bool? dark);

	/// <summary>The last apply took on every bar.</summary>
	bool Applied { get; }
}
