using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Needle.Licensing;

namespace Needle.Platform;

/// <summary>Authenticode checks of Needle's own files (WinVerifyTrust), and the policy they are judged by.</summary>
public static class CodeSigning
{
	static readonly Lazy<SigningPolicy> policy = new(() => new SigningPolicy(SignedBuild.BakedPublishers,
		SignedBuild.BakedCertificates, Environment.ProcessPath is { } exe ? Check(exe) : null, SignedBuild.DevBuild));

	/// <summary>The baked publishers, with the running exe's own signature.</summary>
	public static SigningPolicy Policy => policy.Value;

	/// <summary>The file's embedded signature: verdict, and its signer when signed.</summary>
	public static SignatureCheck Check(string path)
	{
		int result;
		try { result = Native.VerifyEmbedded(path); }
		catch (Exception) { return new SignatureCheck(SignatureVerdict.Unknown); }
		var verdict = SignedBuild.VerdictOf(result);
		if (verdict != SignatureVerdict.Signed) return new SignatureCheck(verdict);
		try
		{
#pragma warning disable SYSLIB0057
			using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
			return new SignatureCheck(verdict, new SignedBuild.Signer(cert.Subject, cert.Thumbprint));
		}
		catch (Exception) { return new SignatureCheck(SignatureVerdict.Unknown); }
	}

	/// <summary>Every file of the install that runs code, or only the named ones, with its check.</summary>
	public static IEnumerable<(string File, SignatureCheck Check)> CheckInstall(IReadOnlyList<string>? only)
	{
		var folder = AppContext.BaseDirectory;
		var files = only?.Select(f => Path.Combine(folder, f))
			?? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Where(f => SignedBuild.CanRunCode(Path.GetFileName(f)));
		return files.Select(f => (Path.GetRelativePath(folder, f), Check(f))).ToList();
	}

	/// <summary>The runtime's startup-hook switch as this process runs it; null when the runtime config doesn't say.</summary>
	public static bool? StartupHooksSwitch() =>
		AppContext.TryGetSwitch("System.StartupHookProvider.IsSupported", out var on) ? on : null;
}
