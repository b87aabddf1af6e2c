namespace Needle.Keys;

/// <summary>
/// Every take the key player round-robins through, keyed by (down, kind). Made locally
/// it renders the five pitched rungs of <see cref="KeyRecipe.Pitches"/>; built from
/// recordings, the takes of each key are ordered by level. A key missing from the bank
/// falls back to the letter takes.
/// </summary>
public sealed class KeyBank
{
    public Dictionary<(bool Down, KeyKind Kind), List<float[]>> Takes { get; } = [];

    /// <summary>Synthesise one take per pitch rung for every key kind and direction.</summary>
    public static KeyBank Made(KeyProfile profile)
    {
        var bank = new KeyBank();
        foreach (var press in new[] { true, false })
            foreach (KeyKind kind in Enum.GetValues<KeyKind>())
            {
                var recipe = KeyRecipe.For(profile, kind, press);
                // Seeds differ per rung (step 7919) and between press and release (offset 104729),
                // so no two takes share noise, yet every run rebuilds the same bank.
                bank.Takes[(press, kind)] = [.. KeyRecipe.Pitches
                    .Select((p, i) => recipe.Render(p, (uint)(1 + i * 7919 + (press ? 0 : 104729))))];
            }
        return bank;
    }

    /// <summary>
    /// The real keyboard: one .caf per take, named kind-direction-take.
    /// <see cref="KeyKinds.Named"/> maps the name; the direction is <c>down</c> or
    /// <c>up</c>. Unreadable files are skipped rather than played, so a partial folder
    /// stays correct.
    /// </summary>
    public static KeyBank Recorded(string folder)
    {
        var bank = new KeyBank();
        // Gather first, then order by level: take index 0 is the loudest, which Pick
        // relies on, and a recording's file order means nothing for that.
        var gathered = new Dictionary<(bool, KeyKind), List<(float Level, float[] Wav)>>();
        foreach (var file in Directory.EnumerateFiles(folder, "*.caf"))
        {
            var parts = Path.GetFileNameWithoutExtension(file).Split('-');
            if (parts.Length != 3 || KeyKinds.Named(parts[0]) is not { } kind) continue;
            float[] wav;
            try { wav = Caf.Read(File.ReadAllBytes(file), KeyRecipe.Rate); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            { continue; } // an unreadable take shortens the round-robin; a wrong one would lie
            // An empty recording is dropped so Max below never sees an empty sequence.
            if (wav is not [_, ..]) continue;
            // Anything other than "down", including a misspelt direction, is filed as a release.
            var key = (parts[1] == "down", kind);
            if (!gathered.TryGetValue(key, out var list)) gathered[key] = list = [];
            // Level is the absolute peak, used only to order takes loudest first.
            list.Add((wav.Max(Math.Abs), wav));
        }
        foreach (var ((press, kind), list) in gathered)
            bank.Takes[(press, kind)] = [.. list.OrderByDescending(x => x.Level).Select(x => x.Wav)];
        return bank;
    }

    /// <summary>Takes and gain range for a key, falling back to the letter takes.</summary>
    public (List<float[]> Takes, float GainLo, float GainHi) For(KeyKind kind, bool press)
    {
        // A key's own takes play at fixed gain; the spread is only for borrowed ones.
        if (Takes.TryGetValue((press, kind), out var t) && t.Count > 0)
            return (t, 1, 1);
        // With no letter takes either, an empty list comes back and the caller has nothing to
        // play.
        if (!Takes.TryGetValue((press, KeyKind.Letter), out t) || t.Count == 0) return ([], 1, 1);
        // Borrowed letter takes get a wider gain spread so the key still varies.
        return kind == KeyKind.Space ? (t, 0.82f, 1.15f) :
            (t, 0.9f, 1.1f);
    }

    /// <remarks>
    /// The gap decides both the take and its level. A quick same-key repeat
    /// (<c>ss</c>/<c>dd</c>, ~0.09-0.18s) lands near the last take and plays softer,
    /// while gaps of 0.56s and more reach take 0 at full level. The level runs 0.7-1.
    /// </remarks>
    public static (int Index, float Mod) Pick(int count, double gap, int jitter)
    {
        // Gap maps linearly from 0.06 s (t=0) to 0.56 s (t=1); for example 0.31 s gives t=0.5.
        double t = Math.Clamp((gap - 0.06) / 0.5, 0, 1);
        // With five takes and t=0.5 the index is 2 before jitter, and level is 0.85; the clamp
        // keeps jitter inside the list. Count must be at least 1, or Clamp throws because max is
        // below min.
        return (Math.Clamp((int)Math.Round((1 - t) * (count - 1), MidpointRounding.AwayFromZero) + jitter, 0, count - 1), (float)(0.7 + 0.3 * t));
    }
}
