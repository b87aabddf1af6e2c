namespace Needle.Licensing;

/// <summary>
/// Licence stores and a licence server handed out for reading and nothing else.
/// The running wallpaper may read the kept numbers and the stored grant, but it
/// never writes, removes or asks for a grant itself.
/// </summary>
public static class LicenceReadOnly
{
    /// <summary>
    /// Each wrapper holds its inner store and exposes only its read.
    /// </summary>
    private sealed class Numbers(IKeptNumbers inner) : IKeptNumbers
    {
        /// <summary>
        /// Reads pass straight through to the wrapped store.
        /// </summary>
        public double? Get(string account) => inner.Get(account);
        /// <summary>
        /// Writes are dropped without error, so callers that store numbers keep running.
        /// </summary>
        public void Set(string account, double value) { /* read only */ }
    }

    /// <summary>
    /// Loading returns whatever the wrapped vault returns.
    /// </summary>
    private sealed class ReadVault(IGrantVault inner) : IGrantVault
    {
        public byte[] Load() => inner.Load();
        /// <summary>Reading a grant is allowed; storing or forgetting one is not.</summary>
        public void Save(byte[] data) { /* read only */ }
        public void Remove() { /* read only */ }
    }

    /// <summary>
    /// A server that asks nothing: every request answers at once with status 0
    /// and an empty body.
    /// </summary>
    private sealed class Quiet : ILicenceServer
    {
        /// <summary>
        /// Status 0 is not a server reply. Callers see an empty answer and no request is ever sent.
        /// </summary>
        public Task<(int Status, byte[] Body)> AskAsync(string action, string code, string device) =>
            Task.FromResult<(int, byte[])>((0, []));

        /// <summary>
        /// The trial start is ignored, like every other argument.
        /// </summary>
        public Task<(int Status, byte[] Body)> AskTrialAsync(string device, double? start) =>
            Task.FromResult<(int, byte[])>((0, []));

        public Task<(int Status, byte[] Body)> AskCheckAsync(string code, string device, string nonce) =>
            Task.FromResult<(int, byte[])>((0, []));

        public Task<(int Status, byte[] Body)> AskMoveAsync(string code, string from, string to) =>
            Task.FromResult<(int, byte[])>((0, []));
    }

    /// <summary>The places handed out as the read-only view of themselves.</summary>
    public static IReadOnlyList<IKeptNumbers> Places(IEnumerable<IKeptNumbers> places) =>
        places.Select<IKeptNumbers, IKeptNumbers>(p => new Numbers(p)).ToList();

    /// <summary>One grant file handed out, only to be read.</summary>
    public static IGrantVault Vault(IGrantVault vault) => new ReadVault(vault);

    /// <summary>A server that asks nothing and touches nothing.</summary>
    public static ILicenceServer NoServer { get; } = new Quiet();
}
