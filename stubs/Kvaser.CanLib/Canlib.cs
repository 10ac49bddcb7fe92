// Stand-in for the vendor's managed CAN library wrapper; it calls the native stand-in "canlib32".
using System.Runtime.InteropServices;

namespace Kvaser.CanLib;

/// <summary>
/// CAN library calls over the native "canlib32".
/// </summary>
public static unsafe class Canlib
{
    private const string Native = "canlib32";

    /// <summary>Status codes; negative values are errors.</summary>
    public enum canStatus
    {
        canOK = 0,
        canERR_PARAM = -1,
        canERR_NOMSG = -2,
        canERR_NOTFOUND = -3,
        canERR_NOMEM = -4,
        canERR_NOHANDLES = -5,
        canERR_NOACCESS = -6,
        canERR_TIMEOUT = -7,
        canERR_NOT_BUSON = -8,
        canERR_INVHANDLE = -10,
        canERR_BUFFER_TOO_SMALL = -11,
        canERR_TXBUFOFL = -13,
    }

    /// <summary>Bit timing in time quanta; tq is the total, 1 + prop + phase1 + phase2.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct kvBusParamsTq
    {
        public int tq;
        public int phase1;
        public int phase2;
        public int sjw;
        public int prop;
        public int prescaler;
    }

    /// <summary>Minimum and maximum bit timing a channel accepts.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct kvBusParamLimits
    {
        public int version;
        public kvBusParamsTq arbitration_min;
        public kvBusParamsTq arbitration_max;
        public kvBusParamsTq data_min;
        public kvBusParamsTq data_max;
    }

    /// <summary>Bus statistics; busLoad is in hundredths of a percent.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct canBusStatistics
    {
        public uint stdData;
        public uint stdRemote;
        public uint extData;
        public uint extRemote;
        public uint errFrame;
        public int busLoad;
        public uint overruns;
    }

    public const int canOPEN_EXCLUSIVE = 0x0008;
    public const int canOPEN_ACCEPT_VIRTUAL = 0x0020;
    public const int canOPEN_OVERRIDE_EXCLUSIVE = 0x0040;
    public const int canOPEN_REQUIRE_INIT_ACCESS = 0x0080;
    public const int canOPEN_NO_INIT_ACCESS = 0x0100;
    public const int canOPEN_CAN_FD = 0x0400;
    public const int canOPEN_CAN_FD_NONISO = 0x0800;

    public const int canDRIVER_SILENT = 1;
    public const int canDRIVER_NORMAL = 4;

    public const int canSTAT_ERROR_PASSIVE = 0x1;
    public const int canSTAT_BUS_OFF = 0x2;
    public const int canSTAT_ERROR_WARNING = 0x4;

    public const int canMSG_ERROR_FRAME = 0x20;

    public const int canIOCTL_SET_TIMER_SCALE = 6;
    public const int canIOCTL_SET_BUSON_TIME_AUTO_RESET = 30;
    public const int canIOCTL_SET_BRLIMIT = 43;
    public const int canIOCTL_SET_LOCAL_TXACK = 46;

    public const int canVERSION_CANLIB32_PRODVER32 = 6;

    public const int canHWTYPE_VIRTUAL = 1;

    /// <summary>Items of <see cref="canGetChannelData"/>.</summary>
    public const int canCHANNELDATA_CHANNEL_CAP = 1;
    public const int canCHANNELDATA_CHANNEL_CAP_EX = 2;
    public const int canCHANNELDATA_CARD_TYPE = 3;
    public const int canCHANNELDATA_CARD_NUMBER = 4;
    public const int canCHANNELDATA_CHAN_NO_ON_CARD = 5;
    public const int canCHANNELDATA_CARD_SERIAL_NO = 6;
    public const int canCHANNELDATA_PRODUCT_CODE = 7;
    public const int canCHANNELDATA_DEVDESCR_ASCII = 8;
    public const int canCHANNELDATA_CHANNEL_NAME = 9;
    public const int canCHANNELDATA_MAX_BITRATE = 10;
    public const int canCHANNELDATA_CLOCK_INFO = 11;
    public const int canCHANNELDATA_BUS_PARAM_LIMITS = 12;

    /// <summary>Initializes the library.</summary>
    [DllImport(Native)]
    public static extern void canInitializeLibrary();

    /// <summary>Returns a handle, or a negative <see cref="canStatus"/>.</summary>
    [DllImport(Native)]
    public static extern int canOpenChannel(int channel, int flags);

    /// <summary>Closes a handle.</summary>
    [DllImport(Native)]
    public static extern canStatus canClose(int handle);

    /// <summary>Takes the handle on bus.</summary>
    [DllImport(Native)]
    public static extern canStatus canBusOn(int handle);

    /// <summary>Takes the handle off bus.</summary>
    [DllImport(Native)]
    public static extern canStatus canBusOff(int handle);

    /// <summary>Sets bit rate and segments (needs init access).</summary>
    public static canStatus canSetBusParams(int handle, int freq, int tseg1, int tseg2, int sjw, int noSamp)
        => canSetBusParamsNative(handle, new CLong(freq), (uint)tseg1, (uint)tseg2, (uint)sjw, (uint)noSamp);

    /// <summary>Sets the CAN FD data phase bit rate and segments.</summary>
    public static canStatus canSetBusParamsFd(int handle, int freq, int tseg1, int tseg2, int sjw)
        => canSetBusParamsFdNative(handle, new CLong(freq), (uint)tseg1, (uint)tseg2, (uint)sjw);

    /// <summary>Sets the nominal bit timing in time quanta.</summary>
    [DllImport(Native)]
    public static extern canStatus canSetBusParamsTq(int handle, kvBusParamsTq nominal);

    /// <summary>Sets the arbitration and data phase bit timing in time quanta.</summary>
    [DllImport(Native)]
    public static extern canStatus canSetBusParamsFdTq(int handle, kvBusParamsTq arbitration, kvBusParamsTq data);

    /// <summary>Sets the driver type, e.g. <see cref="canDRIVER_SILENT"/>.</summary>
    public static canStatus canSetBusOutputControl(int handle, int driverType) => canSetBusOutputControlNative(handle, (uint)driverType);

    /// <summary>Runs an I/O control; the buffer holds a boxed uint or CULong and gets the value back.</summary>
    public static canStatus canIoCtl(int handle, int func, ref object buffer)
    {
        canStatus status;
        switch (buffer)
        {
            case uint u:
                status = canIoCtlNative(handle, (uint)func, &u, sizeof(uint));
                buffer = u;
                return status;
            case CULong c:
                ulong v = c.Value;
                status = canIoCtlNative(handle, (uint)func, &v, sizeof(ulong));
                buffer = new CULong((nuint)v);
                return status;
            default:
                return canStatus.canERR_PARAM;
        }
    }

    /// <summary>Writes a CAN or CAN FD frame; dlc is the data length in bytes.</summary>
    public static canStatus canWrite(int handle, int id, byte[] msg, int dlc, int flags)
    {
        fixed (byte* p = msg)
        {
            return canWriteNative(handle, new CLong(id), p, (uint)dlc, (uint)flags);
        }
    }

    /// <summary>Reads the status word (canSTAT_* flags).</summary>
    public static canStatus canReadStatus(int handle, out long flags)
    {
        var status = canReadStatusNative(handle, out var f);
        flags = (long)f.Value;
        return status;
    }

    /// <summary>Reads the transmit and receive error counters and the overrun count.</summary>
    public static canStatus canReadErrorCounters(int handle, out int txErr, out int rxErr, out int ovErr)
    {
        var status = canReadErrorCountersNative(handle, out var tx, out var rx, out var ov);
        (txErr, rxErr, ovErr) = ((int)tx, (int)rx, (int)ov);
        return status;
    }

    /// <summary>Reads the bus statistics as of the last <see cref="canRequestBusStatistics"/>.</summary>
    public static canStatus canGetBusStatistics(int handle, out canBusStatistics stat)
    {
        fixed (canBusStatistics* p = &stat)
        {
            return canGetBusStatisticsNative(handle, p, (nuint)sizeof(canBusStatistics));
        }
    }

    /// <summary>Asks for fresh bus statistics.</summary>
    [DllImport(Native)]
    public static extern canStatus canRequestBusStatistics(int handle);

    /// <summary>Asks for a fresh chip status.</summary>
    [DllImport(Native)]
    public static extern canStatus canRequestChipStatus(int handle);

    /// <summary>Drops the received frames of a handle.</summary>
    [DllImport(Native)]
    public static extern canStatus canFlushReceiveQueue(int handle);

    /// <summary>Waits at most timeout ms for something to read.</summary>
    public static canStatus canWaitForEvent(int handle, long timeout) => canWaitForEventNative(handle, new CULong((nuint)timeout));

    /// <summary>Gives the text of a status code.</summary>
    public static canStatus canGetErrorText(canStatus err, out string text)
    {
        var buffer = stackalloc byte[128];
        var status = canGetErrorTextNative((int)err, buffer, 128);
        text = status == canStatus.canOK ? Marshal.PtrToStringAnsi((IntPtr)buffer) ?? string.Empty : string.Empty;
        return status;
    }

    /// <summary>Returns a packed version number for an item code.</summary>
    [DllImport(Native)]
    public static extern int canGetVersionEx(int itemCode);

    /// <summary>Number of channels; the set is read again on every call.</summary>
    [DllImport(Native)]
    public static extern canStatus canGetNumberOfChannels(out int channelCount);

    /// <summary>Reads one item of channel data: a string for names and codes, ulong[] for capabilities (ex),
    /// int[] { frequency, accuracy } for clock info, ulong for the serial number, kvBusParamLimits, otherwise uint.</summary>
    public static canStatus canGetChannelData(int channel, int item, out object buffer)
    {
        var data = stackalloc byte[256];
        var status = canGetChannelDataNative(channel, item, data, 256);
        buffer = item switch
        {
            canCHANNELDATA_PRODUCT_CODE or canCHANNELDATA_DEVDESCR_ASCII or canCHANNELDATA_CHANNEL_NAME => Marshal.PtrToStringAnsi((IntPtr)data) ?? string.Empty,
            canCHANNELDATA_CHANNEL_CAP_EX => new[] { ((ulong*)data)[0], ((ulong*)data)[1] },
            canCHANNELDATA_CLOCK_INFO => new[] { (int)((ulong*)data)[0], (int)((ulong*)data)[1] },
            canCHANNELDATA_CARD_SERIAL_NO => ((ulong*)data)[0],
            canCHANNELDATA_BUS_PARAM_LIMITS => *(kvBusParamLimits*)data,
            _ => (uint)((ulong*)data)[0],
        };
        return status;
    }

    /// <summary>Creates a time domain: handles in it share one time base.</summary>
    public static canStatus kvTimeDomainCreate(out object domain)
    {
        var status = kvTimeDomainCreateNative(out var d);
        domain = d;
        return status;
    }

    /// <summary>Deletes a time domain.</summary>
    public static canStatus kvTimeDomainDelete(object domain) => kvTimeDomainDeleteNative((IntPtr)domain);

    /// <summary>Sets the domain's time to zero.</summary>
    public static canStatus kvTimeDomainResetTime(object domain) => kvTimeDomainResetTimeNative((IntPtr)domain);

    /// <summary>Adds a handle to a time domain.</summary>
    public static canStatus kvTimeDomainAddHandle(object domain, int handle) => kvTimeDomainAddHandleNative((IntPtr)domain, handle);

    /// <summary>Removes a handle from a time domain.</summary>
    public static canStatus kvTimeDomainRemoveHandle(object domain, int handle) => kvTimeDomainRemoveHandleNative((IntPtr)domain, handle);

    [DllImport(Native, EntryPoint = "canSetBusParams")]
    private static extern canStatus canSetBusParamsNative(int handle, CLong freq, uint tseg1, uint tseg2, uint sjw, uint noSamp);

    [DllImport(Native, EntryPoint = "canSetBusParamsFd")]
    private static extern canStatus canSetBusParamsFdNative(int handle, CLong freq, uint tseg1, uint tseg2, uint sjw);

    [DllImport(Native, EntryPoint = "canSetBusOutputControl")]
    private static extern canStatus canSetBusOutputControlNative(int handle, uint driverType);

    [DllImport(Native, EntryPoint = "canIoCtl")]
    private static extern canStatus canIoCtlNative(int handle, uint func, void* buffer, uint size);

    [DllImport(Native, EntryPoint = "canWrite")]
    private static extern canStatus canWriteNative(int handle, CLong id, void* msg, uint dlc, uint flags);

    [DllImport(Native, EntryPoint = "canReadStatus")]
    private static extern canStatus canReadStatusNative(int handle, out CULong flags);

    [DllImport(Native, EntryPoint = "canReadErrorCounters")]
    private static extern canStatus canReadErrorCountersNative(int handle, out uint txErr, out uint rxErr, out uint ovErr);

    [DllImport(Native, EntryPoint = "canGetBusStatistics")]
    private static extern canStatus canGetBusStatisticsNative(int handle, canBusStatistics* stat, nuint size);

    [DllImport(Native, EntryPoint = "canWaitForEvent")]
    private static extern canStatus canWaitForEventNative(int handle, CULong timeout);

    [DllImport(Native, EntryPoint = "canGetErrorText")]
    private static extern canStatus canGetErrorTextNative(int err, byte* buffer, uint size);

    [DllImport(Native, EntryPoint = "canGetChannelData")]
    private static extern canStatus canGetChannelDataNative(int channel, int item, void* buffer, nuint size);

    [DllImport(Native, EntryPoint = "kvTimeDomainCreate")]
    private static extern canStatus kvTimeDomainCreateNative(out IntPtr domain);

    [DllImport(Native, EntryPoint = "kvTimeDomainDelete")]
    private static extern canStatus kvTimeDomainDeleteNative(IntPtr domain);

    [DllImport(Native, EntryPoint = "kvTimeDomainResetTime")]
    private static extern canStatus kvTimeDomainResetTimeNative(IntPtr domain);

    [DllImport(Native, EntryPoint = "kvTimeDomainAddHandle")]
    private static extern canStatus kvTimeDomainAddHandleNative(IntPtr domain, int handle);

    [DllImport(Native, EntryPoint = "kvTimeDomainRemoveHandle")]
    private static extern canStatus kvTimeDomainRemoveHandleNative(IntPtr domain, int handle);
}
