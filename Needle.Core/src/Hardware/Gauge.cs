/*
 * Holds four small enums for circle clicks, faces, hardware readouts and rate units.
 */
namespace Needle.Hardware;

public enum CircleClick { Wait, Double, SingleThenWait }

public enum CircleFace { Mirror, Hardware }

public enum HardwareReadout { Cpu, Gpu, Ram, Disk, Network }

public enum RateUnit { KBs, MBs, GBs }   // kilobytes, megabytes, gigabytes — per second
