namespace Kvaser.Sdk.Lin;

/// <summary>
/// The LIN channel modes.
/// </summary>
public enum LinMode
{
    /// <summary>
    /// The LIN channel is opened as a LIN master.
    /// </summary>
    Master = 1,

    /// <summary>
    /// The LIN channel is opened as a LIN slave.
    /// </summary>
    Slave = 2
}
