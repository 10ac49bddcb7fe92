using CanKingService.Data;

namespace CanKingService.Devices;

/// <summary>
/// Transmit side of a channel: Open must succeed before BusOn, and Write only accepts a record to
/// send.
/// </summary>
public interface IOutputChannel
{
    /// <summary>
    /// Specifies if, the channel was started. When true, the channel will read messages from the output queue that
    /// we have created.
    /// </summary>
    bool IsStarted { get; }

    /// <summary>
    /// Open the output channel, uses the data specified in data field.
    /// </summary>
    /// <returns>True on success, otherwise false.</returns>
    bool Open();

    /// <summary>
    /// Close the output channel.
    /// </summary>
    void Close();

    /// <summary>
    /// Start the bus
    /// </summary>
    /// <returns></returns>
    bool BusOn();

    /// <summary>
    /// Turn off the bus
    /// </summary>
    void BusOff();

    /// <summary>
    /// Write message on the bus
    /// </summary>
    /// <param name="record">Data to write on the bus</param>
    /// <returns>True on valid intent, false otherwise</returns>
    bool Write(CanFrameRecord record);
}
