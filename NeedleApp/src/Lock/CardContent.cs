using Needle.Audio;
using Needle.Lock;
using Needle.Media;

namespace Needle.App.Lock;

/// <summary>
/// What the player card shows: the track, the output devices and the volume, with its glass
/// and opacity.
/// </summary>
internal sealed class CardContent
{
	public Track? Track { get; set; }
	/// <summary>
	/// Starts as an empty list, so Outputs.Count is safe before any device is known.
	/// </summary>
	public IReadOnlyList<OutputDevice> Outputs { get; set; } = Array.Empty<OutputDevice>();
	public string? CurrentOutput { get; set; }
	public bool Output { get; set; } = true;
	public double Volume { get; set; }
	public bool Portable { get; set; }
	public int DeviceTop { get; set; }
	public bool ShowDevices { get; set; }
	/// <summary>The volume slider is being dragged.</summary>
	public bool VolumeHeld { get; set; }

	/// <summary>Its transport, out of what it shows and how far the list is scrolled.</summary>
	public CardState State(CardShape shape) => new(ShowDevices, Outputs.Count, DeviceTop,
		shape.Roomy && Track is { Video: false, Shuffle: not null }, Output, Track?.Duration ?? 0);

	public string Glass { get; set; } = "liquid";
	public double Opacity { get; set; } = 1;
}
