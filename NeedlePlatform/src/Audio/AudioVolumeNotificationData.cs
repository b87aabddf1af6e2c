/*
 * Sequentially laid out interop record holding an event context, a mute flag, the master volume
 * and a channel count.
 */
using System;
using System.Runtime.InteropServices;

namespace Needle.Platform.Audio;

[StructLayout(LayoutKind.Sequential)]
internal struct AudioVolumeNotificationData
{
    public Guid guidEventContext;
    public int bMuted;
    public float fMasterVolume;
    public uint nChannels;
}
