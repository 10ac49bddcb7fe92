// Stand-in for the vendor log-converter library: the KME50 file layout (own binary layout).
using Kvaser.KvmLib;
using static Kvaser.KvlcLib.Kvlclib;

namespace Kvaser.KvlcLib;

/// <summary>
/// Header: magic, event count, start of measurement, channel, CAN and LIN channel masks, directions.
/// Records: kind (1 CAN, 2 LIN, 3 trigger, 4 clock), time stamp, then id, channel, dlc, flags, data
/// length and data for messages, the type for triggers and the calendar time for clocks.
/// </summary>
internal static class Kme50
{
    private const long Magic = 0x3035454D4B4C4F47; // "GOLKME50"
    internal const int HeaderSize = 40;

    internal static void WriteHeader(BinaryWriter w, ReaderInfo info)
    {
        w.Seek(0, SeekOrigin.Begin);
        w.Write(Magic);
        w.Write(info.eventCount);
        w.Write(info.startOfMeasurement);
        w.Write(info.channelMask);
        w.Write(info.canChannelMask);
        w.Write(info.linChannelMask);
        w.Write((int)info.directionMask);
        w.Seek(0, SeekOrigin.End);
    }

    internal static ReaderInfo ReadHeader(BinaryReader r)
    {
        if (r.BaseStream.Length < HeaderSize || r.ReadInt64() != Magic)
        {
            throw new InvalidDataException("Not a KME50 file.");
        }
        return new ReaderInfo
        {
            eventCount = r.ReadInt64(),
            startOfMeasurement = r.ReadInt64(),
            channelMask = r.ReadInt32(),
            canChannelMask = r.ReadInt32(),
            linChannelMask = r.ReadInt32(),
            directionMask = (Directions)r.ReadInt32(),
        };
    }

    internal static void Write(BinaryWriter w, Kvmlib.Log log)
    {
        switch (log)
        {
            case Kvmlib.LogMsg m:
                int n = Math.Clamp(m.dlc, 0, m.data.Length);
                w.Write((byte)(m is Kvmlib.LogLinMsg ? 2 : 1));
                w.Write(m.timeStamp);
                w.Write(m.id);
                w.Write(m.channel);
                w.Write(m.dlc);
                w.Write(m.flags);
                w.Write(n);
                w.Write(m.data, 0, n);
                break;
            case Kvmlib.LogTrigger t:
                w.Write((byte)3);
                w.Write(t.timeStamp);
                w.Write(t.type);
                break;
            case Kvmlib.LogRtcClock c:
                w.Write((byte)4);
                w.Write(c.timeStamp);
                w.Write(c.calendarTime);
                break;
        }
    }

    internal static Kvmlib.Log Read(BinaryReader r)
    {
        byte kind = r.ReadByte();
        long timeStamp = r.ReadInt64();
        switch (kind)
        {
            case 1:
            case 2:
                Kvmlib.LogMsg m = kind == 2 ? new Kvmlib.LogLinMsg() : new Kvmlib.LogCanMsg();
                m.timeStamp = timeStamp;
                m.id = r.ReadInt32();
                m.channel = r.ReadInt32();
                m.dlc = r.ReadInt32();
                m.flags = r.ReadInt32();
                int n = r.ReadInt32();
                if (n > m.data.Length)
                {
                    m.data = new byte[n];
                }
                r.BaseStream.ReadExactly(m.data, 0, n);
                return m;
            case 3:
                return new Kvmlib.LogTrigger { timeStamp = timeStamp, type = r.ReadInt32() };
            case 4:
                return new Kvmlib.LogRtcClock { timeStamp = timeStamp, calendarTime = r.ReadInt64() };
            default:
                throw new InvalidDataException("Unknown KME50 record.");
        }
    }
}

/// <summary>Writes one KME50 file and keeps its header totals.</summary>
internal sealed class Kme50Writer : EventWriter
{
    private readonly BinaryWriter _writer;
    private ReaderInfo _info = new() { startOfMeasurement = -1 };

    public Kme50Writer(string path)
    {
        _writer = new BinaryWriter(File.Create(path));
        Kme50.WriteHeader(_writer, _info);
    }

    public override long Length => _writer.BaseStream.Length;

    public override void Write(Kvmlib.Log log)
    {
        _info.eventCount++;
        if (log is Kvmlib.LogMsg m && m.channel is >= 0 and < 32)
        {
            _info.channelMask |= 1 << m.channel;
            if (m is Kvmlib.LogLinMsg)
            {
                _info.linChannelMask |= 1 << m.channel;
            }
            else
            {
                _info.canChannelMask |= 1 << m.channel;
            }
            _info.directionMask |= Converter.IsTx(m) ? Directions.Tx : Directions.Rx;
        }
        else if (log is Kvmlib.LogRtcClock c && _info.startOfMeasurement < 0)
        {
            _info.startOfMeasurement = c.calendarTime - c.timeStamp / 1_000_000_000;
        }
        Kme50.Write(_writer, log);
    }

    public override void Dispose()
    {
        Kme50.WriteHeader(_writer, _info);
        _writer.Dispose();
    }
}

/// <summary>Reads a KME50 file event by event.</summary>
internal sealed class Kme50Reader : IDisposable
{
    private readonly BinaryReader _reader;

    public Kme50Reader(string path)
    {
        _reader = new BinaryReader(File.OpenRead(path));
        try
        {
            Info = Kme50.ReadHeader(_reader);
        }
        catch
        {
            _reader.Dispose();
            throw;
        }
    }

    public ReaderInfo Info { get; }

    public Status Next(out Kvmlib.Log log)
    {
        if (_reader.BaseStream.Position >= _reader.BaseStream.Length)
        {
            log = null!;
            return Status.EOF;
        }
        log = Kme50.Read(_reader);
        return Status.OK;
    }

    public Status FirstAtOrAfter(long timeStamp, out Kvmlib.Log log)
    {
        _reader.BaseStream.Position = Kme50.HeaderSize;
        Status status;
        do
        {
            status = Next(out log);
        }
        while (status == Status.OK && Converter.TimeOf(log) < timeStamp);
        return status;
    }

    public void Dispose() => _reader.Dispose();
}
