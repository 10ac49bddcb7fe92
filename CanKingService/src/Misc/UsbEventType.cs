namespace CanKingService.Misc;

/// <summary>
/// Connected is zero and is therefore the default value of this enum.
/// </summary>
public enum UsbEventType
{
    /// <summary>
    /// A device was connected to the system.
    /// </summary>
    Connected,

    /// <summary>
    /// A device was disconnected from the system.
    /// </summary>
    Disconnected,
}
