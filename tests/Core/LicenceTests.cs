using System.Text;
using Needle.Licensing;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Needle.Tests.Core;

public class LicenceTests
{
	sealed class Place : IKeptNumbers
	{
		public readonly Dictionary<string, double> Kept = [];
		public double? Get(string account) => Kept.TryGetValue(account, out var v) ? v : null;
		public void Set(string account, double value) => Kept[account] = value;
	}

	sealed class Vault : IGrantVault
	{
		public byte[]? Bytes;
		public byte[]? Load() => Bytes;
		public void Save(byte[] data) => Bytes = data;
		public void Remove() => Bytes = null;
	}

	/// <summary>A helper that answers every ask with the same reply.</summary>
	sealed class Helper(int status, byte[] body) : ILicenceServer
	{
		public Task<(int Status, byte[] Body)> AskAsync(string action, string code, string device) => Task.FromResult((status, body));
		public Task<(int Status, byte[] Body)> AskTrialAsync(string device, double? start) => Task.FromResult((status, body));
		public Task<(int Status, byte[] Body)> AskCheckAsync(string code, string device, string nonce) => Task.FromResult((status, body));
		public Task<(int Status, byte[] Body)> AskMoveAsync(string code, string from, string to) => Task.FromResult((status, body));
	}

	static readonly DateTimeOffset Start = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

	/// <summary>A grant for <paramref name="device"/>, signed with a key this test makes (not the helper's).</summary>
	static byte[] ForeignGrant(string device, string code = "ABCD-EFGH")
	{
		// A fresh random key makes a signature that is valid in itself but does not come from the
		// helper's key.
		var key = new Ed25519PrivateKeyParameters(new SecureRandom());
		var payload = Encoding.UTF8.GetBytes($$"""{"code":"{{code}}","device":"{{device}}","issued":"2026-02-01T00:00:00Z"}""");
		var signer = new Ed25519Signer();
		signer.Init(true, key);
		signer.BlockUpdate(payload, 0, payload.Length);
		return GrantVerifier.Serialize(new SignedGrant(Convert.ToBase64String(payload), Convert.ToBase64String(signer.GenerateSignature())));
	}

	static Licence Make(Func<DateTimeOffset> clock, Place place, Vault vault, ILicenceServer? server = null)
		=> new("device-1", [place], vault, server ?? new Helper(0, []), clock: clock, ticks: () => 0);

	[Fact]
	public void TheTrialRunsTwoDaysThenEndsAndSettingTheClockBackDoesNotBringItBack()
	{
		var now = Start;
		var place = new Place();
		var licence = Make(() => now, place, new Vault());
		licence.Refresh();
		Assert.Equal(LicenceStatus.Trial, licence.Status);
		Assert.Equal(Licence.TrialDays, licence.DaysLeft);
		Assert.True(licence.Allowed);

		// One minute past the trial's last day.
		now = Start.AddDays(Licence.TrialDays).AddMinutes(1);
		licence.Refresh();
		Assert.Equal(LicenceStatus.TrialOver, licence.Status);
		Assert.False(licence.Allowed);

		// The clock is set back, and a new licence reads the same Place. The stored trial start
		// still makes the trial over.
		now = Start.AddHours(1);
		var later = Make(() => now, place, new Vault());
		later.Refresh();
		Assert.Equal(LicenceStatus.TrialOver, later.Status);
	}

	[Fact]
	public void AGrantSignedWithAnotherKeyIsRefused()
	{
		var now = Start;
		var vault = new Vault { Bytes = ForeignGrant("device-1") };
		var licence = Make(() => now, new Place(), vault);
		licence.Refresh();
		Assert.NotEqual(LicenceStatus.Activated, licence.Status);
		Assert.Null(licence.Code);
	}

	[Fact]
	public async Task AnActivationAnsweredWithAForeignGrantIsNotKept()
	{
		var now = Start;
		var vault = new Vault();
		var licence = Make(() => now, new Place(), vault, new Helper(200, ForeignGrant("device-1")));
		licence.Refresh();
		await licence.ActivateAsync("ABCD-EFGH");
		// The foreign grant from the server must not reach the vault.
		Assert.Null(vault.Bytes);
		Assert.Equal(LicenceProblem.Server, licence.Problem);
		Assert.NotEqual(LicenceStatus.Activated, licence.Status);
	}

	[Fact]
	public void AManifestSignedWithAnotherKeyIsABadSignature()
	{
		var key = new Ed25519PrivateKeyParameters(new SecureRandom());
		var payload = """{"files":{}}"""u8.ToArray();
		var signer = new Ed25519Signer();
		signer.Init(true, key);
		signer.BlockUpdate(payload, 0, payload.Length);
		var manifest = Encoding.UTF8.GetBytes($$"""{"payload":"{{Convert.ToBase64String(payload)}}","signature":"{{Convert.ToBase64String(signer.GenerateSignature())}}"}""");
		var release = Convert.FromBase64String(ReleasePublicKey);

		// The payload is well formed, but the signature is not the release key's.
		Assert.Equal(IntegrityResult.BadSignature, IntegrityVerifier.Verify(manifest, release, _ => null).Result);
		Assert.Equal(IntegrityResult.NoManifest, IntegrityVerifier.Verify(null, release, _ => null).Result);
		// JSON that is not a signed manifest object counts as a bad signature, not as a missing
		// manifest.
		Assert.Equal(IntegrityResult.BadSignature, IntegrityVerifier.Verify("[]"u8.ToArray(), release, _ => null).Result);
	}

	/// <summary>The release key as Needle ships it.</summary>
	const string ReleasePublicKey = "YSEd/l7o+EZRaw2y3ZPrmLM4THYKkhlGKb0flD5N+yk=";
}
