namespace CanKingService.Data;

/// <summary>
/// Represents the evaluated status of the hardware, if it is OK, Warning or Error
/// </summary>
public enum StatusLevel
{
    /// <summary>
    /// Not set
    /// </summary>
    None,
    /// <summary>
    /// Everything is OK and ready for action
    /// </summary>
    Ok,
    /// <summary>
    /// There is a problem with the hardware
    /// </summary>
    Warning,
    /// <summary>
    /// There is a error with the hardware, 
    /// </summary>
    Error,
}
