namespace Needle.Licensing;

public interface IGrantVault
{
    /// <summary>The stored grant bytes (a JSON list of Grant records), or null if there are none.
    /// Throws on a read failure - the caller decides what a failure means.</summary>
    byte[]? Load();

    /// <summary>
    /// Takes the same bytes Load returns.
    /// </summary>
    void Save(byte[] data);

    /// <summary>Delete the store. A missing store is not an error.</summary>
    void Remove();
}
