/*
 * Lists the hit-test outcomes for arranging. None is zero, so it is the default value.
 */
namespace Needle.App.Desktop;

internal enum ArrangeHit
{
    None = 0,
    Block = 1,
    Done = 2,
    Cancel = 3,
}
