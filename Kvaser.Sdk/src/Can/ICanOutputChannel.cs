namespace Kvaser.Sdk.Can
{
    /// <summary>
    /// The transmit side of a CAN channel. Write only succeeds after BusOn has started the channel.
    /// </summary>
    internal interface ICanOutputChannel
    {
        /// <summary>
        /// Indicates that channel is started.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        bool IsStarted { get; }

        /// <summary>
        /// Opens the channel
        /// </summary>
        /// <param name="canMode">CAN mode.</param>
        /// <param name="timeDomain">An optional timestamp time domain instance.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool Open(CanMode canMode, object? timeDomain);

        /// <summary>
        /// Closes the channel.
        /// </summary>
        void Close(object? timeDomain);

        /// <summary>
        /// Turns bus on.
        /// </summary>
        /// <returns>True if successful; false otherwise.</returns>
        bool BusOn();

        /// <summary>
        /// Turns bus off.
        /// </summary>
        void BusOff();

        /// <summary>
        /// Writes a CAN frames.
        /// </summary>
        /// <param name="id">CAN frame ID.</param>
        /// <param name="data">CAN frame payload data as a byte array.</param>
        /// <param name="dataLength">Length of the data array. The frame will have
        /// a data length equal to the least valid (see <see cref="CanFrame.ValidCanFdDataLengths"/>)
        /// with at least the specified data length.</param>
        /// <param name="flags">CAN frame flags.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool Write(int id, byte[] data, int dataLength, CanFrameFlags flags = CanFrameFlags.None);
    }
}
