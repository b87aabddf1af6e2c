namespace Needle.Mirror;

// The HRESULTs a camera can fail with when starting or streaming, and the kind of trouble each stands for.
public static class CameraErrors
{
  /// <summary>
  /// Constants are uint so hex literals above 0x7FFFFFFF need no unchecked cast from int.
  /// </summary>
  public const uint AccessDenied = 0x80070005;
  public const uint NoCaptureDevices = 0xC00DABE0;
  public const uint NotFound = 0x80070490;
  public const uint FailedStartStreaming = 0xC00D3704;
  public const uint DeviceInvalidated = 0xC00D3E82;
  public const uint DevicePreempted = 0xC00D3E83;
  public const uint NoSystemResources = 0x800705AA;
  public const uint SharingViolation = 0x80070020;
  public const uint Busy = 0x800700AA;

  // The kind of trouble a raw HRESULT stands for when the attempt that met it was starting or already streaming.
  // DeviceInvalidated means a busy camera while starting and a lost one while streaming.
  public static MirrorTrouble Classify(uint hr, bool starting) => hr switch
  {
    AccessDenied => MirrorTrouble.Denied,
    NotFound or NoCaptureDevices => MirrorTrouble.NoCamera,
    SharingViolation or DevicePreempted or Busy or NoSystemResources or FailedStartStreaming => MirrorTrouble.Busy,
    DeviceInvalidated => starting ? MirrorTrouble.Busy : MirrorTrouble.Lost,
    _ => starting ? MirrorTrouble.Failed : MirrorTrouble.Lost,
  };
}
