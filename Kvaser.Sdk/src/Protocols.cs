using System;

namespace Kvaser.Sdk
{
    /// <summary>
    /// Bus protocols.
    /// </summary>
    [Flags]
    public enum Protocols
    {
        /// <summary>
        /// No protocol.
        /// </summary>
        None = 0,
        /// <summary>
        /// Regular CAN.
        /// </summary>
        CAN = 1,
        /// <summary>
        /// CAN FD.
        /// </summary>
        CAN_FD = 2,
        /// <summary>
        /// LIN.
        /// </summary>
        LIN = 4
    }
}
