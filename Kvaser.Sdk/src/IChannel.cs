using System;

namespace Kvaser.Sdk
{
    /// <summary>
    /// Channel base type.
    /// </summary>
    public interface IChannel
    {
        /// <summary>
        /// Channel unique identifier.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        int Id { get; }

        /// <summary>
        /// Channel number.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        int Number { get; }

        /// <summary>
        /// Channel number on device. Physical devices have a channel number
        /// on device starting from 0 for raw channels, while virtual devices
        /// start from 64.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        int NumberOnDevice { get; }

        /// <summary>
        /// Channel name.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        string Name { get; }

        /// <summary>
        /// Indicates that this channel is virtual.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        bool IsVirtual { get; }

        /// <summary>
        /// Supported protocols.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        Protocols Protocols { get; }

        /// <summary>
        /// Channel device.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        IDevice Device { get; }

        /// <summary>
        /// Indicates that this channel is open.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        bool IsOpen { get; }

        /// <summary>
        /// Indicates that bus is on, i.e. messages can be sent and received.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        bool IsBusOn { get; }

        /// <summary>
        /// Channel error state.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        BusStatusData BusStatus { get; }

        /// <summary>
        /// Bus status changed event.
        /// </summary>
        event EventHandler BusStatusChanged;

        /// <summary>
        /// Clears the channel status.
        /// </summary>
        void ClearStatus();
    }
}
