namespace Needle.Licensing;

/// Talks to the Worker the way the verification client expects. The app's one 
/// HTTP client; the engine is tested against a fake.
public interface ILicenceServer
{
    /// <summary>
    /// Every call returns the raw status and body; the caller interprets them.
    /// </summary>
    Task<(int Status, byte[] Body)> AskAsync(string action, string code, string device);
    /// <summary>
    /// A null start means no trial start is known on this side.
    /// </summary>
    Task<(int Status, byte[] Body)> AskTrialAsync(string device, double? start);
    Task<(int Status, byte[] Body)> AskCheckAsync(string code, string device, string nonce);
    Task<(int Status, byte[] Body)> AskMoveAsync(string code, string from, string to);
}

public enum LicenceProblem
{
    WrongCode,
    TooManyDevices,
    Refunded,
    Offline,
    Server,
    /// <summary>
    /// Separate from WrongCode so the message can say which kind of code was given.
    /// </summary>
    MacCode
}

/// <summary>
/// TrialOver is a state apart from Free.
/// </summary>
public enum LicenceStatus { Free, Trial, TrialOver, Activated }
