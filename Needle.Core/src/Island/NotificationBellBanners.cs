namespace Needle.Island;

// The notification banners currently on screen, keyed by their window.
public sealed class NotificationBellBanners
{
	readonly Dictionary<nint, TimeSpan> up = [];

    public bool Any => up.Count > 0;

    /// <summary>
    /// Showing the same window again restarts its age.
    /// </summary>
    public void Shown(nint window, TimeSpan now) => up[window] = now;

    public void Hidden(nint window) => up.Remove(window);

    // Forgets banners shown for longer than a banner can stay; whether any remain.
    public bool Tick(TimeSpan now, TimeSpan longest)
    {
        // Iterates a copy so entries can be removed while walking.
        foreach (var (window, since) in up.ToList())
            if (now - since > longest) up.Remove(window);
        return up.Count > 0;
    }

    public void Clear() => up.Clear();
}
