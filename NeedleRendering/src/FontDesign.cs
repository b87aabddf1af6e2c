/*
 * Names the font design styles that a font can be asked for.
 */
namespace Needle.Rendering;

public enum FontDesign
{
	Default,
	Rounded,
	Serif,
	Monospaced,
	Compressed,
	CompressedAlt,
}
