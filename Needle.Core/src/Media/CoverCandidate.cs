namespace Needle.Media;

/// <summary> One phrasing for a track, with the artwork its sources have for it. </summary>
public sealed record CoverCandidate(string? Artist, string Title, string? Album, string? AlbumArtist, string? ArtworkUrl) {
    /// <summary> Which catalogue this phrasing is from. </summary>
    public CoverSource Source { get; init; }

    /// <summary> The artwork at the source's largest size, when it has one to name. </summary>
    public string? BigUrl { get; init; }

    /// <summary> The large side of <see cref="BigUrl"/>, in pixels. </summary>
    public int BigSide { get; init; }

    /// <summary> Whether the release being cited is one of <c>Various Artists</c>'. </summary>
    public bool Various { get; init; }
}
