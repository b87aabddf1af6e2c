using System.Runtime.InteropServices;

namespace Needle.Platform;

/// <summary>
/// The displays' own names, read from the display configuration: for each GDI device name (\\.\DISPLAY1) the
/// monitor's friendly name, whether it is the built-in panel, and its device path (DISPLAY#model#…), the key a
/// display choice is remembered by.
/// </summary>
internal static unsafe partial class DisplayNames
{
    const uint QDC_ONLY_ACTIVE_PATHS = 2;
    const int GET_SOURCE_NAME = 1;
    const int GET_TARGET_NAME = 2;
    const uint TechnologyLvds = 6;
    const uint TechnologyDisplayPortEmbedded = 11;
    const uint TechnologyUdiEmbedded = 13;
    const uint TechnologyInternal = 0x80000000;

    [StructLayout(LayoutKind.Sequential)]
    struct Header
    {
        public int type;
        public int size;
        public uint adapterLow;
        public int adapterHigh;
        public uint id;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PathInfo
    {
        public uint sourceAdapterLow;
        public int sourceAdapterHigh;
        public uint sourceId;
        public uint sourceModeIndex;
        public uint sourceFlags;
        public uint targetAdapterLow;
        public int targetAdapterHigh;
        public uint targetId;
        public uint targetModeIndex;
        public uint outputTechnology;
        public uint rotation;
        public uint scaling;
        public uint refreshNumerator;
        public uint refreshDenominator;
        public uint scanLineOrdering;
        public int targetAvailable;
        public uint targetFlags;
        public uint flags;
    }

    /// <summary>
    /// Only infoType is read, but the array's stride must match the native mode entry, which is 64
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    struct ModeInfo
    {
        public uint infoType;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SourceName
    {
        public Header header;
        public fixed char gdiDeviceName[32];
    }

    [StructLayout(LayoutKind.Sequential)]
    struct TargetName
    {
        public Header header;
        public uint flags;
        public uint outputTechnology;
        public ushort edidManufacturer;
        public ushort edidProduct;
        public uint connectorInstance;
        public fixed char friendlyName[64];
        public fixed char devicePath[128];
    }

    [LibraryImport("user32.dll")]
    private static partial int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);

    [LibraryImport("user32.dll")]
    private static partial int QueryDisplayConfig(uint flags, ref uint pathCount, PathInfo* paths, ref uint modeCount, ModeInfo* modes, nint topology);

    [LibraryImport("user32.dll")]
    private static partial int DisplayConfigGetDeviceInfo(Header* packet);

    /// <summary>By GDI device name, case-insensitive; empty when the configuration can't be read.</summary>
    public static Dictionary<string, (string Friendly, bool BuiltIn, string Key)> Read()
    {
        var names = new Dictionary<string, (string Friendly, bool BuiltIn, string Key)>(StringComparer.OrdinalIgnoreCase);
        // These counts are an upper bound. QueryDisplayConfig writes back how many entries it
        // filled.
        if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out var pathCount, out var modeCount) != 0)
            return names;
        var paths = new PathInfo[pathCount];
        var modes = new ModeInfo[modeCount];
        // The arrays stay pinned only while QueryDisplayConfig writes into them.
        fixed (PathInfo* p = paths)
        fixed (ModeInfo* m = modes)
            if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pathCount, p, ref modeCount, m, 0) != 0)
                return names;

        // Only the first pathCount entries were filled, which may be fewer than were allocated.
        foreach (var path in paths.AsSpan(0, (int)pathCount))
        {
            // The size field tells DisplayConfigGetDeviceInfo how big the packet is, so it must
            // cover the whole struct, not just the header.
            var source = new SourceName { header = { type = GET_SOURCE_NAME, size = sizeof(SourceName),
                adapterLow = path.sourceAdapterLow, adapterHigh = path.sourceAdapterHigh, id = path.sourceId } };
            var target = new TargetName { header = { type = GET_TARGET_NAME, size = sizeof(TargetName),
                adapterLow = path.targetAdapterLow, adapterHigh = path.targetAdapterHigh, id = path.targetId } };
            // A path whose names can't be read is skipped, and the other displays are still
            // returned.
            if (DisplayConfigGetDeviceInfo(&source.header) != 0 || DisplayConfigGetDeviceInfo(&target.header) != 0)
                continue;
            // The string ends at the first null character of the fixed buffer.
            var device = new string(source.gdiDeviceName);
            var builtIn = target.outputTechnology is TechnologyInternal or TechnologyLvds
                or TechnologyDisplayPortEmbedded or TechnologyUdiEmbedded;
            // A path set mirrors one source to several targets; the first target names it.
            names.TryAdd(device, (new string(target.friendlyName), builtIn, new string(target.devicePath)));
        }
        return names;
    }
}
