using System.Text;
using Needle.Ipc;
using Needle.Licensing;
using UiApp = Needle.Ui.App;
using RenderCli = Needle.Ui.RenderCli;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Needle.Tests.Ui;

public class AppTests
{
	static readonly byte[] Payload = Encoding.UTF8.GetBytes("""{"code":"ABCD-EFGH","device":"device-1","issued":"2026-02-01T00:00:00Z"}""");

	/// <summary>The command line as NeedleApp's UiHost.Start builds it, split as Windows hands it to NeedleUi.</summary>
	static string[] Started(string show, int[] anchor, string text)
		=> ("--pipe " + UiPipe.OwnName + " --show " + show + " --anchor " + string.Join(',', anchor) + " --text " + text).Split(' ');

	/// <summary>
	/// Wraps Payload and a signature in the serialized grant form the verifier reads.
	/// </summary>
	static string Grant(byte[] signature)
		=> Convert.ToBase64String(GrantVerifier.Serialize(new SignedGrant(Convert.ToBase64String(Payload), Convert.ToBase64String(signature))));

	[Fact]
	public void TheInterfaceOpensWhatUiHostAskedForOnNeedlesPipe()
	{
		// The anchor's numbers may be negative and must still parse.
		var argv = Started("mini.show", [-1920, 1040, -1880, 1080], "general");
		// Null means an ordinary interface run, not a render job.
		Assert.Null(RenderCli.Job(argv));
		// --pipe carries this process's id, which is what OwnName holds.
		Assert.Equal(Environment.ProcessId, int.Parse(UiApp.Arg(argv, "--pipe")!));
		Assert.Equal("mini.show", UiApp.Arg(argv, "--show"));
		Assert.Equal([-1920, 1040, -1880, 1080], UiApp.ParseAnchor(argv));
		Assert.Equal("general", UiApp.Arg(argv, "--text"));
		// A flag followed by the next flag, or last, has no value; an anchor is four numbers or none.
		string[] broken = ["--pipe", "1", "--show", "--anchor", "1,2,3", "--text"];
		Assert.Null(UiApp.Arg(broken, "--show"));
		Assert.Null(UiApp.Arg(broken, "--text"));
		Assert.Null(UiApp.ParseAnchor(broken));
	}

	[Fact]
	public void ARenderRunNamesItsFlagAndFolder()
	{
		Assert.Equal(("--render-now", "shots"), RenderCli.Job(["--render-now", "shots", "--pipe", "1"]));
		// --render-now as the last argument, with no folder after it, is no job.
		Assert.Null(RenderCli.Job(["--pipe", "1", "--render-now"]));
	}

	[Fact]
	public void ActivatedStandsOnlyOnAGrantTheHelperSigned()
	{
		// A key made fresh here is not the helper's, so its signature must not pass.
		var key = new Ed25519PrivateKeyParameters(new SecureRandom());
		var signer = new Ed25519Signer();
		signer.Init(true, key);
		signer.BlockUpdate(Payload, 0, Payload.Length);
		var foreign = Grant(signer.GenerateSignature());
		var tampered = Grant(new byte[64]);

		// An "activated" claim with a grant the helper did not sign, text that is not base64, a
		// bare payload or no grant at all counts as trialOver.
		foreach (var grant in new[] { foreign, tampered, "not base64!", Convert.ToBase64String(Payload), null })
		{
			UiApp.State.Licence = new LicenceState("activated", 0, Grant: grant);
			Assert.Equal("trialOver", UiApp.EntitledStatus());
		}
		// Trial status stands without a valid grant.
		UiApp.State.Licence = new LicenceState("trial", 2, Grant: foreign);
		Assert.Equal("trial", UiApp.EntitledStatus());
		// No licence state gives null.
		UiApp.State.Licence = null;
		Assert.Null(UiApp.EntitledStatus());
	}
}
