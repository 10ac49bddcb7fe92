using System;
using Kvaser.CanLib;

namespace Kvaser.Sdk.Can
{
    /// <summary>
    /// Represents a CAN channel.
    /// </summary>
    public interface ICanChannel : IChannel
    {
        /// <summary>
        /// Maximum bit rate, 1000, 2000 or 5000 kbit/s.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        int MaxBitRate { get; }

        /// <summary>
        /// Clock accuracy (in ppm), if known.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        int? ClockAccuracy { get; }

        /// <summary>
        /// Clock frequency (in Hz), if known.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        double? ClockFrequency { get; }

        /// <summary>
        /// Bus parameter limits, if known.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        Canlib.kvBusParamLimits? CanBusParamLimits { get; }

        /// <summary>
        /// Channel capabilities.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        CanChannelCapabilities CanChannelCapabilities { get; }

        /// <summary>
        /// Opens the channel.
        /// </summary>
        /// <param name="canMode">CAN mode.</param>
        /// <param name="canAccessMode">CAN access mode.</param>
        /// <param name="busConfig">Bus timing configuration.</param>
        /// <param name="silentMode">Indicates that silent mode should be used (no ACK; can only be sent when channel is in single shot).</param>
        /// <param name="timeDomain">An optional timestamp time domain (<see cref="TimeDomain"/>) instance.</param>
        /// <returns>True if successful; false otherwise.</returns>
        bool Open(CanMode canMode, CanAccessMode canAccessMode, CanBusTimingConfiguration busConfig, bool? silentMode = false, object? timeDomain = null);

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
        /// Closes the channel.
        /// </summary>
        void Close();

        /// <summary>
        /// Reads CAN frames. When no CAN frames are available then the method awaits<br />
        /// CAN frames.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>Array of CAN frames.</returns>
        System.Threading.Tasks.ValueTask<CanFrame[]> ReadWaitAsync(System.Threading.CancellationToken cancellationToken = default);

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
