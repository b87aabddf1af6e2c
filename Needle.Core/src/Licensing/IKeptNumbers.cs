namespace Needle.Licensing;

/// <summary>Numbers kept per account, or null where none has been kept yet.</summary>
public interface IKeptNumbers
{
    /// <summary>
    /// Null here means nothing has been kept for that account yet.
    /// </summary>
    double? Get(string account);

    void Set(string account, double value);
}
