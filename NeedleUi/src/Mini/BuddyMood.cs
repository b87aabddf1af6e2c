/*
 * Names the buddy's five states, with no values or behaviour attached.
 */
using Needle.Ipc;

namespace Needle.Ui.Mini;

/// <summary>The buddy's states.</summary>
public enum BuddyMood
{
    Resting,
    Typing,
    Record,
    Celebrating,
    Sleepy,
}
