/*
 * One enum with two key profiles, Clicky and Thocky.
 */
namespace Needle.Keys;

public enum KeyProfile { Clicky, Thocky }  // (change 10)
