using System;

namespace Kvaser.Sdk.Lin;

/// <summary>
/// The Frame flags
/// </summary>
[Flags]
public enum LinFrameFlags
{
    /// <summary>
    /// Zero means no flag bit is set, for example a frame whose status carries no direction and no
    /// error. Test for it with equality, since HasFlag(None) is true for every value.
    /// </summary>
    None = 0,

    /// <summary>
    /// A LIN message sent by this node
    /// </summary>
    Tx = 1 << 0,

    /// <summary>
    /// A received frame
    /// </summary>
    Rx = 1 << 1,

    /// <summary>
    /// A LIN wakeup frame
    /// </summary>
    WakeupFrame = 1 << 2,

    /// <summary>
    /// A LIN message without response
    /// </summary>
    NoData = 1 << 3,

    /// <summary>
    /// LIN message with checksum error
    /// </summary>
    ChecksumError = 1 << 4,

    /// <summary>
    /// The LIN PID is corrupt
    /// </summary>
    ParityError = 1 << 5,

    /// <summary>
    /// LIN message with synch error
    /// </summary>
    SynchError = 1 << 6,

    /// <summary>
    /// Bit error in a LIN message
    /// </summary>
    BitError = 1 << 7
}
