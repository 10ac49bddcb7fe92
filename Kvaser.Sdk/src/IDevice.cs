using System.Collections.Generic;

namespace Kvaser.Sdk
{
    /// <summary>
    /// Device base type.
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Device unique identifier, derived from CardType and CardNumber (or
        /// DriverId in previous versions). A Lightbridge 4xHS device,
        /// for example, will have four device representative objects,
        /// with identical Id properties but different ChannelNumberOnDevice.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        int Id { get; }

        /// <summary>
        /// Device type (physical is 0, and virtual is 10).
        /// </summary>
        /// <remarks>Read-only.</remarks>
        int CardType { get; }

        /// <summary>
        /// Device number (used for virtual devices).
        /// </summary>
        /// <remarks>Read-only.</remarks>
        int CardNumber { get; }

        /// <summary>
        /// Device product code (e.g. "Memorator Pro, 2xHS, v2").
        /// </summary>
        /// <remarks>Read-only.</remarks>
        string ProductCode { get; }

        /// <summary>
        /// Device serial number.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        string SerialNumber { get; }

        /// <summary>
        /// Device name.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        string Name { get; }

        /// <summary>
        /// Indicates that this is a virtual device.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        bool IsVirtual { get; }

        /// <summary>
        /// Supported protocols.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        Protocols Protocols { get; }

        /// <summary>
        /// Device channels.
        /// </summary>
        /// <remarks>Read-only.</remarks>
        List<IChannel> Channels { get; }
    }
}
