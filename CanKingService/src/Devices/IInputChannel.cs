using CanKingService.Data;

namespace CanKingService.Devices;

/// <summary>
/// Receive side of a channel: Open creates the receive queue and must come before BusOn; ReadWait
/// can then block for frames.
/// </summary>
public interface IInputChannel
{
    /// <summary>
    /// Specifies if, the channel was started. When true, messages will reach OnMessageReceived
    /// event.
    /// </summary>
    bool IsStarted { get; }

    /// <summary>
    /// Clears the status of the receive queues
    /// </summary>
    void ClearStatus();

    /// <summary>
    /// Open the channel, creates the receive queue
    /// </summary>
    /// <returns>True if success</returns>
    bool Open();

    /// <summary>
    /// Close the channel and receive queue
    /// </summary>
    void Close();

    /// <summary>
    /// Puts the channel onBus
    /// </summary>
    /// <returns></returns>
    bool BusOn();

    /// <summary>
    /// Turn off the bus
    /// </summary>
    void BusOff();

    /// <summary>
    /// Block, if there are no messages, otherwise return messages.
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns>Received datarecords, a zero length array of is returned on timeout or busoff event.</returns>
    CanFrameRecord[] ReadWait(CancellationToken cancellationToken = default);
}
