/*
 * Holds a fixed list of keycap color entries and looks one up by its id string.
 */
namespace Needle.Keys;

/// <summary>
/// Phones is optional and null by default; in the list below only the first entry sets it.
/// </summary>
public sealed record KeycapColor(string Id, string Name, string Buddy,
	uint Shine, uint Top, uint Side, uint Legend, uint Light, uint? Phones = null)
{
	/// <summary>
	/// Order matters: Find returns All[0] for an unknown id, and ids are compared case-sensitively,
	/// so "Sage" yields graphite.
	/// </summary>
	public static readonly IReadOnlyList<KeycapColor> All =
	[
		new("graphite", "Graphite", "Michael", 0x4A4B51u, 0x3B3C41u, 0x25262Au, 0xEDEDEDu, 0x7CC4FFu, 0x141416u),
		new("milk", "Milk", "Mochi", 0xFBF8F1u, 0xEFEADFu, 0xCFC7B6u, 0x46423Bu, 0xFF9F43u),
		new("sage", "Sage", "Basil", 0xC3D4BDu, 0xAFC3A8u, 0x879E80u, 0x26331Fu, 0x8CFF6Bu),
		new("lilac", "Lilac", "Luna", 0xDBD0F2u, 0xC9BAE8u, 0xA090C6u, 0x30254Au, 0xD08CFFu),
		new("peach", "Peach", "Penny", 0xFAD5C0u, 0xF5C2A5u, 0xD5997Cu, 0x4D2816u, 0xFF6B5Au),
		new("ocean", "Ocean", "Finn", 0x3A6A98u, 0x2D5882u, 0x1D3C5Cu, 0xE8F2FFu, 0x52E0FFu)
	];

	// A stored id that names nothing falls back to the first color.
	public static KeycapColor Find(string id) => All.FirstOrDefault(c => c.Id == id) ?? All[0];
}
