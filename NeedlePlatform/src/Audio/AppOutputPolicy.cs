using System.Runtime.InteropServices;

namespace Needle.Platform.Audio;

/// <summary>
/// Per-application output routing through the undocumented Windows.Media.Internal.AudioPolicyConfig
/// class, reached with <c>RoGetActivationFactory</c>. Builds before 17134 do not have it; its interface
/// id changed with build 21390.
/// </summary>
internal sealed class AppOutputPolicy : IDisposable {
    private const string ClassName = "Windows.Media.Internal.AudioPolicyConfig";
    /// <summary>
    /// Device interface paths carry this prefix and the suffix below; the policy class wants the
    /// bare endpoint id.
    /// </summary>
    private const string MmDevApiToken = @"\\?\SWD#MMDEVAPI#";
    private const string RenderInterface = "#{e6327cad-dcec-4949-ae8a-991e976a79d2}";

    private static readonly Guid IidFrom21390 = new("ab3d4648-e242-459f-b02f-541c70306324");
    private static readonly Guid IidFrom17134 = new("2a59116d-6c4f-45e0-a74f-707e3fef9258");

    /// <summary>
    /// Vtable slots of the set and get default-endpoint methods on the policy interface, counted
    /// from the start of the vtable.
    /// </summary>
    private const int SlotSet = 25;
    private const int SlotGet = 26;

    private nint factory;
    private bool broken;

    private AppOutputPolicy(nint factory) {
        this.factory = factory;
    }

    public static unsafe AppOutputPolicy? Create() {
        var build = Environment.OSVersion.Version.Build;
        if (build < 17134) {
            return null;
        }

        // Both sides of each build boundary must use the matching interface id, or activation
        // returns an error.
        var iid = build >= 21390 ? IidFrom21390 : IidFrom17134;

        nint name = 0;
        try {
            fixed (char* p = ClassName) {
                // RoGetActivationFactory takes an HSTRING, so the class name is turned into one
                // and freed in finally.
                if (AudioNative.WindowsCreateString(p, (uint)ClassName.Length, out name) != 0) {
                    return null;
                }
            }

            var hr = AudioNative.RoGetActivationFactory(name, in iid, out var raw);
            if (hr != 0 || raw == 0) {
                Needle.Diagnostics.Log.Warn($"audio: per-app output unavailable on build {build} (0x{hr:X8})");
                return null;
            }

            return new(raw);
        } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) {
            return null;
        } finally {
            if (name != 0) {
                AudioNative.WindowsDeleteString(name);
            }
        }
    }

    public bool Works => factory != 0 && !broken;

    /// <summary>
    /// Strips the MMDEVAPI device-path prefix and the render interface suffix, leaving the bare endpoint id.
    /// </summary>
    internal static string Unpack(string id) {
        if (id.StartsWith(MmDevApiToken, StringComparison.OrdinalIgnoreCase)) {
            id = id[MmDevApiToken.Length..];
        }

        if (id.EndsWith(RenderInterface, StringComparison.OrdinalIgnoreCase)) {
            id = id[..^RenderInterface.Length];
        }

        return id;
    }

    /// <summary>Routes a process's output to an endpoint, for the console and multimedia roles; an empty id puts it back on the default.</summary>
    public unsafe void Set(uint pid, string outputId) {
        if (!Works) {
            return;
        }

        nint id = 0;
        try {
            // The class takes the endpoint as a device interface path; no string (a null HSTRING) clears the choice.
            if (outputId.Length > 0) {
                var packed = MmDevApiToken + outputId + RenderInterface;
                fixed (char* p = packed) {
                    var made = AudioNative.WindowsCreateString(p, (uint)packed.Length, out id);
                    if (made != 0) {
                        Fail("set", made);
                        return;
                    }
                }
            }

            var set = (delegate* unmanaged[Stdcall]<nint, uint, EDataFlow, ERole, nint, int>)(*(nint**)factory)[SlotSet];
            foreach (var role in new[] { ERole.eConsole, ERole.eMultimedia }) {
                var hr = set(factory, pid, EDataFlow.eRender, role, id);
                if (hr != 0) {
                    Fail("set", hr);
                    return;
                }
            }
        } finally {
            if (id != 0) {
                AudioNative.WindowsDeleteString(id);
            }
        }
    }

    /// <summary>The endpoint a process is routed to, as a bare endpoint id; null when it follows the default.</summary>
    public unsafe string? Get(uint pid) {
        if (!Works) {
            return null;
        }

        nint id = 0;
        var get = (delegate* unmanaged[Stdcall]<nint, uint, EDataFlow, ERole, nint*, int>)(*(nint**)factory)[SlotGet];
        var hr = get(factory, pid, EDataFlow.eRender, ERole.eMultimedia, &id);
        if (hr != 0) {
            Fail("get", hr);
            return null;
        }

        if (id == 0) {
            return null;
        }

        try {
            var raw = AudioNative.WindowsGetStringRawBuffer(id, out var length);
            return length == 0 ? null : Unpack(new string(raw, 0, (int)length));
        } finally {
            AudioNative.WindowsDeleteString(id);
        }
    }

    private void Fail(string what, int hr) {
        // These answers are expected and do not mean the class is unusable.
        var expected = hr == unchecked((int)0x80070005) || // E_ACCESSDENIED
                       hr == unchecked((int)0x80070057);  // E_INVALIDARG

        if (!expected) {
            Needle.Diagnostics.Log.Warn($"audio: AudioPolicyConfig {what} 0x{hr:X8} — per-app output off for this session");
            // Any other failure turns routing off for the rest of this instance through Works.
            broken = true;
        }
    }

    public void Dispose() {
        var raw = factory;
        // Clearing the field first makes a second Dispose release nothing.
        factory = 0;

        if (raw != 0) {
            Marshal.Release(raw);
        }
    }
}
