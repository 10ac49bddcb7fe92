using Kvaser.Sdk.Database;
using System.Threading;
using System.Threading.Tasks;

namespace Kvaser.Sdk.Lin;

/// <summary>
/// The LIN channel interfaces provides the means to communicate on a LIN Bus.
/// All communication is controlled by the LIN master node which is specified by the used when opening a channel. 
/// <para/>
/// This functionality is only available for selected Kvaser hardware products. Check with the
/// Support department for further information.
/// </summary>
public interface ILinChannel : IChannel
{
    /// <summary>
    /// Indicates whether transmitted data should be included in the received messages.
    /// </summary>
    bool SaveMsgInfo { get; set; }

    /// <summary>
    /// Open the LIN channel.
    /// </summary>
    /// <param name="linMode">The LIN mode, sets the LIN channel to <see cref="LinMode.Master"/> or <see cref="LinMode.Slave"/>.</param>
    /// <param name="bitRate">The bit rate of the LIN bus (1000-20000 bits/s).</param>
    /// <param name="timeDomain">The timebase, see <see cref="ChannelData.TimeDomain"/> in the Manager API.</param>
    /// <param name="scheduleTable">The schedule information, see <see cref="ScheduleTable"/>.</param>
    /// <returns>True on success False on failure.</returns>
    bool Open(LinMode linMode, int bitRate, object? timeDomain = null, ScheduleTable? scheduleTable = null);

    /// <summary>
    /// Take the channel bus on state.
    /// </summary>
    /// <param name="enhancedChecksum">True if LIN 2.0 checksum is used, false otherwise.</param>
    /// <param name="variableDlc">True if variable DLC should be used, false otherwise.</param>
    /// <returns>True on success False on failure.</returns>
    bool BusOn(bool enhancedChecksum, bool variableDlc);
    
    /// <summary>
    /// Take the channel bus off state.
    /// </summary>
    void BusOff();
    
    /// <summary>
    /// Close the LIN channel.
    /// </summary>
    void Close();
    
    /// <summary>
    /// A blocking call waiting for one or more message are available, or a timeout specified
    /// in the channel's <see cref="ChannelData.TimeDomain"/> has occurred.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The received frames.</returns>
    ValueTask<LinFrame[]> ReadWaitAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Send a LIN message.
    /// </summary>
    /// <param name="id">Identifier of the message (0-63).</param>
    /// <param name="data">A buffer with the data to send, or null if the LIN response comes from outside the program.</param>
    /// <param name="dataLength">The length of the buffer.</param>
    /// <returns>True on success False on failure.</returns>
    bool Write(int id, byte[] data, int dataLength);

    /// <summary>
    /// Send a LIN wakeup message (master) or idle message (slave).
    /// </summary>
    /// <param name="count">The number of requested wakeup messages (1-65535).</param>
    /// <param name="interval">The interval between wakeup messages in &#x3BC;s (20000-100000), set it to 0 to use the default values of 20000 µs.</param>
    /// <returns>True on success False on failure.</returns>
    bool WriteWakeup(int count, int interval);

    /// <summary>
    /// Requests a LIN message (master). Transfers a previously stored LIN message.
    /// Can be used to send a message with a checksum error.
    /// </summary>
    /// <param name="id">Identifier of the message (0-63).</param>
    /// <returns>True on success False on failure.</returns>
    bool RequestMessage(int id);
    
    /// <summary>
    /// Updates a LIN message (master or slave).
    /// </summary>
    /// <param name="id">Identifier of the message (0-63).</param>
    /// <param name="data">The data to update the LIN message with, or null if the LIN response comes from outside the program.</param>
    /// <param name="dataLength">The length of the buffer.</param>
    /// <returns>True on success False on failure.</returns>
    bool UpdateMessage(int id, byte[] data, int dataLength);

    /// <summary>
    /// Clears the response buffer (master or slave).
    /// </summary>
    /// <param name="id">Identifier of the LIN message (0-63).</param>
    /// <returns>True on success False on failure.</returns>
    bool ClearMessage(int id);
}
