// Stand-in for the vendor's managed LIN library wrapper; it calls the LIN functions of the native stand-in "canlib32".
using System.Runtime.InteropServices;

namespace Kvaser.LinLib;

/// <summary>
/// LIN library calls over the native "canlib32": LIN runs on channels with LIN capability.
/// </summary>
public static class Linlib
{
    private const string Native = "canlib32";

    /// <summary>Status codes; negative values are errors.</summary>
    public enum LinStatus
    {
        linOK = 0,
        linERR_NOMSG = -1,
        linERR_NOTRUNNING = -3,
        linERR_MASTERONLY = -5,
        linERR_PARAM = -7,
        linERR_NOTFOUND = -8,
        linERR_NOACCESS = -9,
        linERR_INVHANDLE = -13,
    }

    /// <summary>Details of a received LIN frame; times are in microseconds, timestamp in milliseconds.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class LinMessageInfo
    {
        public uint timestamp;
        public uint synchBreakLength;
        public uint frameLength;
        public uint bitrate;
        public byte checkSum;
        public byte idPar;
        private ushort _reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] byteTime = new uint[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public uint[] synchEdgeTime = new uint[4];
    }

    /// <summary>Opens a channel as LIN master (flags 1) or slave (flags 2); returns a handle or a negative status.</summary>
    [DllImport(Native)]
    public static extern int linOpenChannel(int channel, int flags);

    /// <summary>Closes a handle.</summary>
    [DllImport(Native)]
    public static extern LinStatus linClose(int handle);

    /// <summary>Sets the bit rate (1000 to 20000 bit/s).</summary>
    [DllImport(Native)]
    public static extern LinStatus linSetBitrate(int handle, int bps);

    /// <summary>Gives the CAN handle behind a LIN handle.</summary>
    [DllImport(Native)]
    public static extern LinStatus linGetCanHandle(int handle, out int canHandle);

    /// <summary>Takes the handle on bus.</summary>
    [DllImport(Native)]
    public static extern LinStatus linBusOn(int handle);

    /// <summary>Takes the handle off bus.</summary>
    [DllImport(Native)]
    public static extern LinStatus linBusOff(int handle);

    /// <summary>Sets options (1 = enhanced checksum, 2 = variable DLC) and, unless 0, the bit rate.</summary>
    public static LinStatus linSetupLIN(int handle, int flags, int bps) => linSetupLINNative(handle, (byte)flags, bps);

    /// <summary>Master: sends a header and its own response.</summary>
    [DllImport(Native)]
    public static extern LinStatus linWriteMessage(int handle, int id, byte[] msg, int dlc);

    /// <summary>Sets the response this node gives to a header with the id.</summary>
    [DllImport(Native)]
    public static extern LinStatus linUpdateMessage(int handle, int id, byte[] msg, int dlc);

    /// <summary>Master: sends a header; a node with a response for the id answers.</summary>
    [DllImport(Native)]
    public static extern LinStatus linRequestMessage(int handle, int id);

    /// <summary>Removes this node's response for the id.</summary>
    [DllImport(Native)]
    public static extern LinStatus linClearMessage(int handle, int id);

    /// <summary>Sends wakeup frames.</summary>
    [DllImport(Native)]
    public static extern LinStatus linWriteWakeup(int handle, int count, int interval);

    /// <summary>Reads a received frame, or returns <see cref="LinStatus.linERR_NOMSG"/>.</summary>
    [DllImport(Native)]
    public static extern LinStatus linReadMessage(int handle, out int id, [Out] byte[] msg, out int dlc, out int flags, [In, Out] LinMessageInfo msgInfo);

    [DllImport(Native, EntryPoint = "linSetupLIN")]
    private static extern LinStatus linSetupLINNative(int handle, byte flags, int bps);
}
