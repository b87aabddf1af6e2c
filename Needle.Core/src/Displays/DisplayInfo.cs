namespace Needle.Displays;

/// <summary>One monitor as the core tells the Interface of it: its device id, friendly name, bounds in
/// pixels, scale, whether it is the main one or built in, and its stable key (empty when unknown).</summary>
public sealed record DisplayInfo(
    string Id,
    string Name,
    int Left,
    int Top,
    int Width,
    int Height,
    double Scale,
    bool Main,
    bool BuiltIn,
    string Key);
