using Kvaser.CanLib;
using Kvaser.Sdk.Can;

namespace Kvaser.Sdk.Can
{
    /// <summary>
    /// The receive side of a CAN channel. Open comes before BusOn, and BusOff comes before Close.
    /// </summary>
    internal interface ICanInputChannel
    {
        /// <summary>
        /// Indicates that bus is on, i.e. messages can be sent and received.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        bool IsBusOn { get; }

        /// <summary>
        /// Indicates that channel is opened.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        bool IsOpen { get; }

        /// <summary>
        /// Indicates that channel is started.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        bool IsStarted { get; }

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
        /// Closes the channel.
        /// </summary>
        /// <param name="timeDomain">An optional timestamp time domain (<see cref="TimeDomain"/>) instance.</param>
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
        /// Reads CAN frames. When no CAN frames are available then the method awaits<br />
        /// CAN frames.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>Array of CAN frames.</returns>
        System.Threading.Tasks.ValueTask<CanFrame[]> ReadWaitAsync(System.Threading.CancellationToken cancellationToken = default);
    }
}
