using System;

namespace Kvaser.Sdk.Can
{
    /// <summary>
    /// Channel capabilities.
    /// </summary>
    [Flags]
    public enum CanChannelCapabilities : ulong
    {
        /// <summary>
        /// No capability.
        /// </summary>
        None = 0,
        /// <summary>
        /// Supports reception and transmission of 29-bit identifiers in CAN 2.0.
        /// </summary>
        ExtendedCan = 1 << 0,
        /// <summary>
        /// Supports <see cref="CanlibHwi.IoctlControl(int, uint)"/> with IOCTL_GET_BUS_STATISTICS.
        /// </summary>
        BusStatistics = 1 << 1,
        /// <summary>
        /// Supports reading up-to-date error counters from the CAN controller.
        /// </summary>
        ErrorCounters = 1 << 2,
        /// <summary>
        /// Supports function canGenerateError.
        /// </summary>
        GenerateError = 1 << 4,
        /// <summary>
        /// The driver can generate overload frames in response to a global data memory access failure.
        /// </summary>
        GenerateOverload = 1 << 5,
        /// <summary>
        /// Supports remote transmission request.
        /// </summary>
        TxRequest = 1 << 6,
        /// <summary>
        /// Supports message transmission acknowledgment within the time stamp resolution.
        /// </summary>
        TxAcknowledge = 1 << 7,
        /// <summary>
        /// Interface is a virtual CANlib channel.
        /// </summary>
        Virtual = (1 << 16),
        /// <summary>
        /// Interface is simulated.
        /// </summary>
        Simulated = (1 << 17),
        /// <summary>
        /// Interface supports CAN-FD.
        /// </summary>
        CanFd = (1 << 19),
        /// <summary>
        /// Interface supports CAN-FD Non-ISO.
        /// </summary>
        CanFdNoniso = (1 << 20),
        /// <summary>
        /// Silent mode: control won't transmit dominant bits on the CAN bus.
        /// </summary>
        SilentMode = (1 << 21),
        /// <summary>
        /// Single shot mode: control will not repeat transmission.
        /// </summary>
        SingleShot = (1 << 22),
        /// <summary>
        /// Reserved channel, not yet activated.
        /// </summary>
        Logger = (1 << 23),
        /// <summary>
        /// Remote CAN channel, can receive but not send.
        /// </summary>
        RemoteAccess = (1 << 24),
        /// <summary>
        /// Logging done on script.
        /// </summary>
        Script = (1 << 25),
        /// <summary>
        /// CAN channel with integrated LIN capability
        /// </summary>
        LinHybrid = (1 << 26),
        /// <summary>
        /// IoAPI capability, replaces usage of HWI.
        /// </summary>
        IoApi = (1 << 27),
        /// <summary>
        /// Cantegrity capability
        /// </summary>
        Cantegrity = (1 << 28),
        /// <summary>
        /// Support for extended bus parameters / timing quanta.
        /// </summary>
        ExBusparamsTq = (1ul << 32)
    }
}
