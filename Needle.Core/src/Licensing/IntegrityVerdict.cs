using System.Text.Json;

namespace Needle.Licensing;

/// <summary>
/// The outcome of checking a release against its manifest, with the first file that
/// caused it when there is one.
/// </summary>
public sealed record IntegrityVerdict(IntegrityResult Result, string? File = null)
{
    /// <c>True</c> when this build did not come out of its own release folder, intact. An
    /// unreadable file counts: an instrument that cannot say, must not be taken at its word.
    public bool Tampered => Result is IntegrityResult.Mismatch or IntegrityResult.Unreadable;
}

/// <summary>
/// Reads a release's manifest and tells whether this build is the build it carried:
/// every file the manifest names hashes to what it promises, and the manifest is signed with
/// the release key. Nothing here touches the network or the licence.
/// </summary>
public static class IntegrityVerifier
{
    /// <summary>
    /// Checks what <paramref name="read"/> returns for each file the manifest names against
    /// the hash the manifest carries for it, and the manifest itself against its signature.
    /// <para>
    /// The manifest arrives as raw bytes and its file list is parsed only after its
    /// signature has been checked — so it is precisely the bytes the key signed that are
    /// acted on, and nothing else.
    /// <c>null</c> from <paramref name="read"/>, or a read that fails, means the file could
    /// not be read.
    /// </para>
    /// </summary>
    public static IntegrityVerdict Verify(
        byte[]? manifestFile, byte[] releasePublicKey, Func<string, byte[]?> read)
    {
        // A null or zero-length manifest is its own verdict, kept apart from a manifest that is
        // present but fails its signature.
        if (manifestFile is not { Length: > 0 })
            return new IntegrityVerdict(IntegrityResult.NoManifest);

        byte[] signed, signature;
        try
        {
            using var envelope = JsonDocument.Parse(manifestFile);
            var root = envelope.RootElement;
            // Any envelope shape other than an object with string payload and signature is treated
            // as a bad signature, never as missing.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("payload", out var payloadElement) || payloadElement.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("signature", out var signatureElement) || signatureElement.ValueKind != JsonValueKind.String)
                return new IntegrityVerdict(IntegrityResult.BadSignature);

            // The payload bytes are kept exactly as decoded, because the signature is checked over
            // them and they alone are parsed afterwards.
            signed = Convert.FromBase64String(payloadElement.GetString()!);
            signature = Convert.FromBase64String(signatureElement.GetString()!);
        }
        catch (Exception e) when (e is JsonException or FormatException)
        {
            return new IntegrityVerdict(IntegrityResult.BadSignature);
        }

        // Signature first, signed bytes as parsed: until checked the manifest is arbitrary.
        if (!Ed25519Check.Verify(releasePublicKey, signed, signature))
            return new IntegrityVerdict(IntegrityResult.BadSignature);

        List<KeyValuePair<string, string>> files;
        try
        {
            using var payload = JsonDocument.Parse(signed);
            if (!payload.RootElement.TryGetProperty("files", out var filesElement) || filesElement.ValueKind != JsonValueKind.Object)
                return new IntegrityVerdict(IntegrityResult.BadSignature);

            // A non-string hash value makes GetString throw, which is reported as a bad signature;
            // a JSON null becomes an empty hash that no file matches.
            files = filesElement.EnumerateObject().Select(e => new KeyValuePair<string, string>(e.Name, e.Value.GetString() ?? "")).ToList();
        }
        catch (JsonException)
        {
            return new IntegrityVerdict(IntegrityResult.BadSignature);
        }

        string? missing = null;
        // Ordinal order makes the reported file the same on every run, whatever order the manifest
        // lists them in.
        foreach (var (file, expected) in files.OrderBy(e => e.Key, StringComparer.Ordinal))
        {
            byte[]? bytes;
            try
            {
                bytes = read(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only IO and access failures count as unreadable; any other exception from the
                // read callback propagates to the caller.
                bytes = null;
            }
            // Only the first unreadable file is remembered, and checking continues so a later
            // changed file still reports a mismatch.
            if (bytes is null) { missing ??= file; continue; }

            var actual = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
            // Surrounding whitespace and the case of the manifest's hex are ignored; any other
            // difference is a mismatch.
            if (!string.Equals(actual, expected.Trim(), StringComparison.OrdinalIgnoreCase))
                return new IntegrityVerdict(IntegrityResult.Mismatch, file);
        }

        // An absent file says less about the build than a present file that has been changed.
        return missing is null
            ? new IntegrityVerdict(IntegrityResult.Ok)
            : new IntegrityVerdict(IntegrityResult.Unreadable, missing);
    }
}
