using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Needle.Licensing;

/// <summary>what makes this install answer for this computer, everywhere both helpers look at it.</summary>
public static class LicenceDevice
{
    // firmware uuids that many boards ship unchanged, so they name no single machine.
    private static readonly HashSet<Guid> KnownPlaceholders = new()
    {
        new("03000200-0400-0500-0006-000700080009"),
        new("00020003-0004-0005-0006-000700080009"),
        new("12345678-1234-5678-90AB-CDDEEFAABBCC"),
        new("00010203-0405-0607-0809-0A0B0C0D0E0F"),
    };

    public static bool IsPlaceholder(Guid uuid)
    {
        Span<byte> b = stackalloc byte[16];
        uuid.TryWriteBytes(b);
        var repetitive = true;
        // Sixteen equal bytes, zeros or FFs included, marks a placeholder.
        for (var i = 1; i < 16; i++) repetitive &= b[i] == b[0]; // sixteen equal bytes is not a board.
        return repetitive || KnownPlaceholders.Contains(uuid);
    }

    /// <summary>the uuid in a raw smbios table, or null. type 1 holds it, type 127 ends the table.</summary>
    public static string? SystemUuid(ReadOnlySpan<byte> raw)
    {
        if (raw.Length < 8) return null;
        // The header is eight bytes with the table length at offset four; the length is capped at
        // what arrived, so a large claim cannot read past the buffer.
        var length = (int)Math.Min(BitConverter.ToUInt32(raw.Slice(4, 4)), (uint)(raw.Length - 8));
        var table = raw.Slice(8, length);
        var at = 0;
        while (at + 4 <= table.Length)
        {
            var type = table[at];
            var size = table[at + 1];
            // A structure shorter than its own four byte header, or running past the table, ends
            // the search with no answer.
            if (size < 4 || at + size > table.Length) return null;
            // Type 1 needs 25 bytes to hold the 16 byte uuid at offset eight.
            if (type == 1 && size >= 25) return new Guid(table.Slice(at + 8, 16)).ToString("D").ToUpperInvariant();
            if (type == 127) return null;
            var end = at + size;
            while (end + 1 < table.Length && (table[end] != 0 || table[end + 1] != 0)) end++; // the strings after it end in two zeros.
            // Skipping both zeros lands on the next structure's header.
            at = end + 2;
        }
        return null;
    }

    public static string From(string machineGuid) => Hash("needle-win:" + machineGuid);
    /// <summary>
    /// Upper case keeps one uuid on one id however it was written.
    /// </summary>
    public static string FromSystemUuid(string uuid) => Hash("needle-win:uuid:" + uuid.ToUpperInvariant());

    /// <summary>same recipe, no uuid, one short word added.</summary>
    public static string FromInstallId(double id) => Hash("needle-win:install:" + id.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>
    /// Only the first 16 hash bytes are kept, so every id is 32 lowercase hex characters.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))[..16]);

    /// <summary>the firmware uuid first, then the machine guid, then this install's own number.</summary>
    public static DeviceIds Choose(string? systemUuid, string? machineGuid, Func<double> installId)
    {
        // The machine guid id is computed even when the uuid wins, so grants made under it still
        // match through Old.
        var old = string.IsNullOrWhiteSpace(machineGuid) ? null : From(machineGuid);
        if (Guid.TryParse(systemUuid, out var uuid) && !IsPlaceholder(uuid))
            return new(FromSystemUuid(uuid.ToString("D")), old, "system uuid");
        return old is not null ? new DeviceIds(old, null, "machine guid") : new DeviceIds(FromInstallId(installId()), null, "install id");
    }

    /// <summary>the smallest valid id any place already keeps; failing that, 53 random bits.
    /// every place that holds a different number gets the winner written in.</summary>
    public static double InstallId(IReadOnlyList<IKeptNumbers> places)
    {
        double? winner = null;
        foreach (var place in places)
        {
            try
            {
                // Taking the smallest valid value means every place settles on the same number
                // whatever order they are read in.
                if (place.Get("install-id") is { } v && IsInstallId(v)) winner = winner is null ? v : Math.Min(winner.Value, v);
            }
            catch (Exception ex) { Diagnostics.Log.Warn("licence: a place didn't answer: " + ex.Message); } // one place failing stops nothing
        }
        if (winner is null)
        {
            // Masking to 53 bits keeps the number exact in a double; Max makes a zero draw into
            // one, since IsInstallId needs at least one.
            var n = BitConverter.ToInt64(RandomNumberGenerator.GetBytes(8)) & ((1L << 53) - 1);
            winner = Math.Max(1, n);
            Diagnostics.Log.Info("licence: no firmware UUID and no MachineGuid: this install's own id is made");
        }
        foreach (var place in places)
        {
            try
            {
                // Writing only where the value differs spares places that already agree.
                if (place.Get("install-id") != winner) place.Set("install-id", winner.Value);
            }
            catch (Exception ex) { Diagnostics.Log.Warn("licence: a place couldn't keep install-id: " + ex.Message); }
        }
        return winner.Value;
    }

    // a whole number of at least one that a double keeps exactly.
    private static bool IsInstallId(double v) => double.IsFinite(v) && v >= 1 && v < (1L << 53) && Math.Floor(v) == v;
}

/// <param name="Old">what this device was before it had a uuid: its machine guid id, every grant made then still answers as.</param>
/// <param name="Source">which layer chose it, for the log</param>
public sealed record DeviceIds(string Device, string? Old, string Source);

public sealed record LicenceOptions(bool Selling = true, bool Trying = false, int? TrialDays = null,
    bool TestTrialOver = false, bool TestTrial = false);
