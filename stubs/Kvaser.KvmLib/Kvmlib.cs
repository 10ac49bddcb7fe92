// Stand-in for the vendor memo-log library: the log event types that log files are written from and read into.
namespace Kvaser.KvmLib;

/// <summary>
/// Log events. Timestamps are in nanoseconds.
/// </summary>
public static class Kvmlib
{
    /// <summary>Base of every log event.</summary>
    public class Log
    {
    }

    /// <summary>A CAN or LIN message; <c>dlc</c> is the number of data bytes.</summary>
    public class LogMsg : Log
    {
        public int id;
        public int channel;
        public int dlc;
        public int flags;
        public long timeStamp;
        /// <summary>Room for the largest (CAN XL) payload.</summary>
        public byte[] data = new byte[2048];
    }

    /// <summary>A CAN message.</summary>
    public class LogCanMsg : LogMsg
    {
    }

    /// <summary>A LIN message.</summary>
    public class LogLinMsg : LogMsg
    {
    }

    /// <summary>A trigger event.</summary>
    public class LogTrigger : Log
    {
        public int type;
        public long timeStamp;
    }

    /// <summary>Ties a timestamp to calendar time (Unix seconds).</summary>
    public class LogRtcClock : Log
    {
        public long calendarTime;
        public long timeStamp;
    }
}
