/*
 * Helpers the CoreAudio wrappers share for releasing COM objects, activating interfaces on a
 * device, reading string and unsigned properties, and listing render endpoints and the default
 * one. A failed HRESULT turns into null or an empty list here rather than an exception.
 */
using System.Runtime.InteropServices;

namespace Needle.Platform.Audio;

/// <summary>Small helpers shared by the CoreAudio wrappers.</summary>
internal static class ComUtil {
    /// <summary>
    /// 23 is CLSCTX_ALL, the in-process, handler and local server contexts combined; 1 is
    /// DEVICE_STATE_ACTIVE.
    /// </summary>
    private const uint ClsctxAll = 23;
    private const uint DeviceStateActive = 1;

    /// <summary>
    /// Objects that are not COM objects are ignored and release errors are swallowed, so this can
    /// sit in any finally block.
    /// </summary>
    public static void Release(object? o) {
        if (o is not null && Marshal.IsComObject(o)) {
            try {
                Marshal.ReleaseComObject(o);
            } catch (Exception) {

            }
        }
    }

    public static T? Activate<T>(IMMDevice device, Guid iid) where T : class {
        int hr = device.Activate(iid, ClsctxAll, 0, out var raw);
        if (hr != HResult.S_OK) {
            return null;
        }

        // The as cast gives null when the object lacks T, the same answer a failed activation
        // gives.
        return raw as T;
    }

    public static string? Id(IMMDevice device) => device.GetId(out var id) == HResult.S_OK ? id : null;

    public static string? ReadString(IPropertyStore store, PropertyKey key) {
        if (store.GetValue(key, out var value) != HResult.S_OK) {
            return null;
        }

        try {
            // Only a non-null wide string is returned; any other variant type gives null, and the
            // variant is cleared in every case.
            return value.vt == AudioNative.VT_LPWSTR && value.pointer != 0 ? Marshal.PtrToStringUni(value.pointer) : null;
        } finally {
            AudioNative.PropVariantClear(ref value);
        }
    }

    public static uint? ReadUInt(IPropertyStore store, PropertyKey key) {
        if (store.GetValue(key, out var value) != HResult.S_OK) {
            return null;
        }

        try {
            return value.vt == AudioNative.VT_UI4 ? value.uintValue : null;
        } finally {
            AudioNative.PropVariantClear(ref value);
        }
    }

    /// <summary>
    /// The caller owns each returned device and must release it; items that fail to load are
    /// skipped.
    /// </summary>
    public static List<IMMDevice> ActiveOutputs(IMMDeviceEnumerator enumerator) {
        var outputs = new List<IMMDevice>();

        if (enumerator.EnumAudioEndpoints(EDataFlow.eRender, DeviceStateActive, out var collection) != HResult.S_OK) {
            return outputs;
        }

        try {
            collection.GetCount(out uint count);
            for (uint i = 0; i < count; i++) {
                if (collection.Item(i, out var device) == HResult.S_OK) {
                    outputs.Add(device);
                }
            }
        } finally {
            Release(collection);
        }

        return outputs;
    }

    public static string? DefaultOutputId(IMMDeviceEnumerator enumerator) {
        // The multimedia role is the one asked for here.
        if (enumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out var device) != HResult.S_OK) {
            return null;
        }

        try {
            return Id(device);
        } finally {
            Release(device);
        }
    }
}
