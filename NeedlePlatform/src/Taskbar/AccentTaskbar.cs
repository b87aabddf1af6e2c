using System.Runtime.InteropServices;
using Needle.Taskbar;

namespace Needle.Platform.Taskbar;

/// <summary>Paints each taskbar through its window's accent policy (SetWindowCompositionAttribute), on builds before the XAML taskbar.</summary>
public sealed class AccentTaskbar : ITaskbarEngine
{
	const int WCA_ACCENT_POLICY = 19;
	const uint WM_DWMCOLORIZATIONCOLORCHANGED = 0x0320;
	readonly HashSet<nint> painted = [];

	public bool Applied { get; private set; }

	public void Apply(IReadOnlyList<(TaskbarBar Bar, TaskbarAppearance Look)> rows, bool hideLine, bool? dark)
	{
		bool all = true;
		foreach (var (bar, look) in rows)
		{
			if (AccentPolicy.For(look) is not { } policy) { Restore(bar.Handle); continue; }
			all &= Set(bar.Handle, new Native.ACCENT_POLICY { AccentState = policy.State, AccentFlags = policy.Flags, GradientColor = policy.GradientAbgr });
			painted.Add(bar.Handle);
		}
		Applied = all;
	}

	static unsafe bool Set(nint bar, Native.ACCENT_POLICY policy)
	{
		var data = new Native.WINDOWCOMPOSITIONATTRIBDATA { Attrib = WCA_ACCENT_POLICY, pvData = (nint)(&policy), cbData = sizeof(Native.ACCENT_POLICY) };
		return Native.SetWindowCompositionAttribute(bar, ref data);
	}

	/// <summary>Explorer's own look back: the accent cleared, and the bar told to paint itself again.</summary>
	void Restore(nint bar)
	{
		if (!painted.Remove(bar)) return;
		Set(bar, default);
		Native.PostMessage(bar, WM_DWMCOLORIZATIONCOLORCHANGED, 0, 0);
	}

	public void Dispose()
	{
		foreach (var bar in painted.ToList()) Restore(bar);
		Applied = false;
	}
}
