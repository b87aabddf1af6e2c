/*
 * Declares four step outcomes as one enum, with Stay at zero.
 */
namespace Needle.Displays;

public enum FollowStep { Stay, Move, Wait, Again }
