namespace Needle.Licensing;

/// <summary>helpers for keys the person typed into a box.</summary>
public static class LicenceCode
{
    /// <summary>so forms and strict json both match, whatever the hands typed.</summary>
    public static string Normalized(string typed) => new(typed.ToUpperInvariant().Where(static c => c < 128 && char.IsAsciiLetterOrDigit(c)).ToArray());

    /// <summary>NDL23ABC9XTWGZ123456 → NDL-23AB-C9XT-WGZ1-2345-6, just for letters, never for data.</summary>
    public static string Pretty(string code)
    {
        // A code that is only the prefix, or lacks it, comes back unchanged, so nothing not ours
        // gets dashes.
        if (!code.StartsWith("NDL", StringComparison.Ordinal) || code.Length <= 3) return code;
        var parts = new List<string> { "NDL" };
        // The last group may be shorter than four; twenty characters give groups of 4,4,4,4,1
        // after the prefix.
        for (var i = 3; i < code.Length; i += 4) parts.Add(code.Substring(i, Math.Min(4, code.Length - i)));
        return string.Join('-', parts);
    }
}
