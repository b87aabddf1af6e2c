using Needle.Licensing;

namespace Needle.App;

/// The shipped files against the release's signed manifest, which lies beside the exe.
static class Integrity
{
	private const string Manifest = "integrity.json";

	public static IntegrityVerdict Check()
	{
		string folder = AppContext.BaseDirectory;
		string manifest = Path.Combine(folder, Manifest);
		return IntegrityVerifier.Verify(File.Exists(manifest) ? File.ReadAllBytes(manifest) : null,
			App.ReleasePublicKey, file => File.ReadAllBytes(Path.Combine(folder, file)));
	}
}
