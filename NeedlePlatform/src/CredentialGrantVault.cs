using System.ComponentModel;
using System.Runtime.InteropServices;
using Needle.Licensing;

namespace Needle.Platform;

/// <summary>The licence's grants in the user's Windows Credential Manager, as one generic credential.</summary>
public sealed class CredentialGrantVault : IGrantVault
{
	const string Target = "Needle/licence-grants";
	/// <summary>
	/// The Win32 error for a missing credential with this target: Load returns null for it and
	/// Remove ignores it.
	/// </summary>
	const int NotFound = 1168;

	public unsafe byte[]? Load()
	{
		if (!Native.CredRead(Target, Native.CRED_TYPE_GENERIC, 0, out var found))
		{
			int error = Marshal.GetLastPInvokeError();
			return error == NotFound ? null : throw new Win32Exception(error);
		}
		try
		{
			var cred = (Native.CREDENTIAL*)found;
			// Copied into a managed array because Windows' buffer is freed by CredFree in the
			// finally.
			return new ReadOnlySpan<byte>((void*)cred->CredentialBlob, (int)cred->CredentialBlobSize).ToArray();
		}
		finally { Native.CredFree(found); }
	}

	public unsafe void Save(byte[] data)
	{
		// Both pointers stay pinned only inside these blocks, which cover the CredWrite call.
		fixed (char* target = Target)
		fixed (byte* blob = data)
		{
			var cred = new Native.CREDENTIAL
			{
				Type = Native.CRED_TYPE_GENERIC, TargetName = (nint)target, CredentialBlobSize = (uint)data.Length,
				CredentialBlob = (nint)blob, Persist = Native.CRED_PERSIST_LOCAL_MACHINE,
			};
			if (!Native.CredWrite(in cred, 0)) throw new Win32Exception(Marshal.GetLastPInvokeError());
		}
	}

	public void Remove()
	{
		if (!Native.CredDelete(Target, Native.CRED_TYPE_GENERIC, 0) && Marshal.GetLastPInvokeError() is var error and not NotFound)
			throw new Win32Exception(error);
	}
}
