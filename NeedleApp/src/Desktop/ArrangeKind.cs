/*
 * Lists the two arrange kinds. Clock is zero, so it is the default value.
 */
namespace Needle.App.Desktop;

internal enum ArrangeKind
{
    Clock = 0,
    Player = 1,
}
