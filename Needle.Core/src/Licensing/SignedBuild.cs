using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Needle.Localization;

namespace Needle.Licensing;

// Release builds carry the publisher names and certificate thumbprints they were
// signed with as assembly metadata (NeedlePublishers, NeedleCertificates). Dev
// builds carry none and mark themselves with NeedleDevBuild.

/// <summary>
/// The publisher of the code actually running, and the set it is acceptable to.
/// </summary>
public static class SignedBuild
{
    // Computed on first use rather than from a static constructor.
    private static readonly Lazy<(string[] Publishers, string[] Certificates, bool DevBuild)> baked = new(() =>
    {
        // Read once per process; metadata cannot change while the assembly is loaded, so the
        // cached tuple stays valid.
        var all = typeof(SignedBuild).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToList();
        return (MetadataValues("NeedlePublishers", all), MetadataValues("NeedleCertificates", all),
                all.Any(a => a.Key == "NeedleDevBuild" && a.Value == "1"));
    });

    /// <summary>
    /// Every attribute with the key counts and each value may hold several entries split on '|';
    /// blanks are dropped, so "A| |B" gives two entries and a missing key gives an empty array.
    /// </summary>
    private static string[] MetadataValues(string key, List<AssemblyMetadataAttribute> all)
        => all.Where(a => a.Key == key).SelectMany(a => (a.Value ?? "").Split('|'))
              .Select(v => v.Trim()).Where(v => v.Length > 0).ToArray();

    /// <summary>The publisher names a release build was signed with.</summary>
    public static IReadOnlyList<string> BakedPublishers => baked.Value.Publishers;

    /// <summary>The thumbprints those publishers signed with.</summary>
    public static IReadOnlyList<string> BakedCertificates => baked.Value.Certificates;

    /// <summary>
    /// Whether the code running is a dev build (<c>NeedleDevBuild</c>).
    /// </summary>
    public static bool DevBuild => baked.Value.DevBuild;

    /// <summary>Signer found in embedded metadata. A certificate, not an authenticode trust decision.</summary>
    public sealed record Signer(string Subject, string Thumbprint);

    /// <summary>
    /// Maps a signature check's result code to a verdict.
    /// </summary>
    public static SignatureVerdict VerdictOf(int result) => unchecked((uint)result) switch
    {
        0 => SignatureVerdict.Signed,
        // An untrusted root, a broken chain or an untrusted CA: the signature is
        // there, but its chain is not established.
        0x800B0109 or 0x800B010A or 0x800B0112 => SignatureVerdict.Unchained,
        0x80096002 or 0x80096004 or 0x80096005 or 0x80096010
            or 0x800B0004 or 0x800B0100 => SignatureVerdict.NotSigned,
        >= 0x800B0101 and <= 0x800B0114 and not 0x800B010B and not 0x800B010E => SignatureVerdict.NotSigned,
        _ => SignatureVerdict.Unknown,
    };

    /// <summary>
    /// The CN, O and C a signer subject names, read as whole RDNs rather than
    /// split on commas, since a value may itself contain a comma. A subject with
    /// neither CN nor O is returned trimmed.
    /// </summary>
    public static string Publisher(string subject)
    {
        var (cn, o, c) = Parts(subject);
        // A subject that has only a C, or that fails to parse, comes back as the trimmed raw
        // string, so such subjects match only by exact text.
        if (cn is null && o is null) return subject.Trim();

        // The fixed CN, O, C order and the "; " separator make the same subject always give the
        // same string, whatever its RDN order, so it can serve as a set key.
        return string.Join("; ", new[] { cn is null ? null : "CN=" + cn,
                                         o is null ? null : "O=" + o,
                                         c is null ? null : "C=" + c }.Where(p => p is not null));
    }

    private static (string? Cn, string? O, string? C) Parts(string subject)
    {
        string? cn = null, o = null, c = null;
        try
        {
            foreach (var rdn in new X500DistinguishedName(subject).EnumerateRelativeDistinguishedNames())
            {
                // A multivalued RDN could hide a CN or O beside another attribute, so it is
                // skipped as a whole.
                if (rdn.HasMultipleElements) continue; // a multivalued RDN is no attribute this reader trusts
                var value = rdn.GetSingleElementValue()?.Trim();
                switch (rdn.GetSingleElementType().Value)
                {
                    // The first occurrence wins; a later duplicate CN cannot replace it.
                    case "2.5.4.3": cn ??= value; break;
                    case "2.5.4.10": o ??= value; break;
                    // Country is upper-cased, so "us" and "US" compare equal in IsMicrosoft.
                    case "2.5.4.6": c ??= value?.ToUpperInvariant(); break;
                }
            }
        }
        catch (System.Security.Cryptography.CryptographicException) { return (null, null, null); }
        // A malformed subject yields all nulls, which IsMicrosoft reads as not Microsoft.
        return (cn, o, c);
    }

    /// <summary>
    /// Whether a signer's subject names Microsoft Corporation in the US, read as
    /// two whole RDNs rather than from a bare string.
    /// </summary>
    public static bool IsMicrosoft(Signer s)
    {
        var (_, o, c) = Parts(s.Subject);
        // Both O and C must match exactly, case included for O; a CN saying Microsoft counts for
        // nothing.
        return o == "Microsoft Corporation" && c == "US";
    }

    /// <summary>
    /// Whether a file's extension is one Windows would run as code. Only the
    /// extension is checked, not the file's contents.
    /// </summary>
    public static bool CanRunCode(string fileName) =>
        Path.GetExtension(fileName).ToLowerInvariant() is ".exe" or ".dll" or ".scr" or ".sys"
                   or ".ocx" or ".cpl" or ".node";
}

/// <summary>
/// Which files may be loaded or installed as an update, judged against the
/// publishers and certificates the build trusts.
/// </summary>
public sealed class SigningPolicy
{
    private readonly HashSet<string> publishers;
    private readonly HashSet<string> certificates;
    private readonly bool devBuild;

    /// <summary>
    /// <paramref name="bakedPublishers"/> and <paramref name="bakedCertificates"/>
    /// are what the build carries. <paramref name="running"/> is the check of the
    /// code actually running, or null while it is unknown.
    /// </summary>
    public SigningPolicy(
        IReadOnlyList<string> bakedPublishers,
        IReadOnlyList<string> bakedCertificates,
        SignatureCheck? running,
        bool devBuild = true)
    {
        // A build is a release exactly when it names at least one publisher; thumbprints alone do
        // not make it one.
        Release = bakedPublishers.Count > 0;
        Running = running;
        this.devBuild = devBuild;

        // Without baked publishers the running signer becomes the only trusted publisher, so a dev
        // build signed by anyone enforces its own signer; an unsigned dev build enforces nothing.
        publishers = Release
            ? new HashSet<string>(bakedPublishers.Select(SignedBuild.Publisher))
            : running is { Verdict: SignatureVerdict.Signed, Signer: { } s }
                ? new HashSet<string> { SignedBuild.Publisher(s.Subject) }
                : new HashSet<string>();

        // The running signer's certificate is trusted too, in a release only when
        // its publisher is one the build names.
        certificates = new HashSet<string>(bakedCertificates, StringComparer.OrdinalIgnoreCase);
        // Checking against publishers keeps a release from trusting the certificate of a running
        // copy signed by some other publisher.
        if (running is { Verdict: SignatureVerdict.Signed, Signer: { } s2 }
            && (!Release || publishers.Contains(SignedBuild.Publisher(s2.Subject))))
            certificates.Add(s2.Thumbprint);
    }

    public bool Release { get; }
    public SignatureCheck? Running { get; }

    /// <summary>True once there is a publisher to enforce.</summary>
    public bool Enforced => publishers.Count > 0;

    /// <summary>Whether a file is ours: a trusted certificate, or a signed file from a trusted publisher.</summary>
    public bool Ours(SignatureCheck check) => check switch
    {
        { Verdict: SignatureVerdict.Signed, Signer: { } s } =>
            certificates.Contains(s.Thumbprint) || publishers.Contains(SignedBuild.Publisher(s.Subject)),
        { Verdict: SignatureVerdict.Unchained, Signer: { } s } => certificates.Contains(s.Thumbprint),
        _ => false,
    };

    /// <summary>
    /// Whether a file may be loaded: ours, or signed by Microsoft.
    /// </summary>
    public bool Allowed(SignatureCheck check) => Ours(check) || (check is { Verdict: SignatureVerdict.Signed, Signer: { } s }
        && SignedBuild.IsMicrosoft(s));

    /// <summary>
    /// Whether a release build's running copy has a definite verdict that is not ours.
    /// </summary>
    public bool RunningTampered => Release && Running is { } running && running.Verdict != SignatureVerdict.Unknown && !Ours(running);

    /// <summary>
    /// Whether this is a dev build.
    /// </summary>
    public bool DevBuild => devBuild;

    /// <summary>
    /// A setting that only a dev build honours.
    /// </summary>
    /// <returns>
    /// The setting when it is not blank, nothing is enforced and this is a dev
    /// build; otherwise null.
    /// </returns>
    public string? DevOnly(string? setting) =>
        !string.IsNullOrWhiteSpace(setting) && !Enforced && devBuild ? setting : null;

    /// <summary>
    /// Sorts files into the ones to refuse and the ones whose check could not
    /// answer. Nothing is sorted out while nothing is enforced.
    /// </summary>
    public (IReadOnlyList<string> Refused, IReadOnlyList<string> Uncertain) Sort(
        IEnumerable<(string File, SignatureCheck Check)> files)
    {
        // With no publisher known both lists stay empty, so an unsigned dev build refuses nothing.
        if (!Enforced) return (Array.Empty<string>(), Array.Empty<string>());

        var all = files.ToList();
        var refused = new List<string>();
        // Unknown verdicts are kept out of Refused and reported as Uncertain, so a check that
        // could not answer never counts as a refusal.
        refused.AddRange(all.Where(f => f.Check.Verdict != SignatureVerdict.Unknown && !Allowed(f.Check)).Select(f => f.File));
        var uncertain = new List<string>();
        uncertain.AddRange(all.Where(f => f.Check.Verdict == SignatureVerdict.Unknown).Select(f => f.File));
        return (refused, uncertain);
    }

    /// <summary>
    /// Whether a downloaded update may be installed: it must contain the main
    /// exe, and every file in it must be allowed with a definite verdict.
    /// </summary>
    public bool UpdateAllowed(IReadOnlyCollection<(string File, SignatureCheck Check)> files, string mainExe)
    {
        if (!Enforced) return true;
        // The main exe is matched by name ignoring case; an update missing it is refused even when
        // every file it does hold is allowed.
        if (!files.Any(f => string.Equals(f.File, mainExe, StringComparison.OrdinalIgnoreCase))) return false;
        var (refused, uncertain) = Sort(files);
        // Uncertain files block an update as well, so the update needs a definite verdict for
        // every file.
        return refused.Count == 0 && uncertain.Count == 0;
    }

    /// <summary>
    /// Whether a release build finds the startup-hooks switch anything other
    /// than explicitly off.
    /// </summary>
    public bool StartupHooksTampered(bool? startupHooksSwitch) => Release && startupHooksSwitch != false;
}
