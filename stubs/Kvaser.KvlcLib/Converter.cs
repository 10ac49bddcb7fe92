// Stand-in for the vendor log-converter library: a converter, its properties and its output files.
using System.Globalization;
using Kvaser.KvmLib;
using static Kvaser.KvlcLib.Kvlclib;

namespace Kvaser.KvlcLib;

/// <summary>Writes events to one output file.</summary>
internal abstract class EventWriter : IDisposable
{
    public abstract long Length { get; }

    public abstract void Write(Kvmlib.Log log);

    public abstract void Dispose();
}

/// <summary>
/// Takes fed events (or those of an input file) and writes them in its format, going on in "-partN"
/// files when a size or time limit is set.
/// </summary>
internal sealed class Converter(string path, FileFormat format)
{
    /// <summary>
    /// Only KME50, PLAIN_ASC, CSV and CSV_SIGNAL have property lists here, so every other format,
    /// such as VECTOR_ASC or MDF, gives null from Supports and cannot be written in this stub,
    /// unlike the Kvaser library, which writes those formats.
    /// </summary>
    private static readonly Property[] s_text =
    [
        Property.CREATION_DATE, Property.WRITE_HEADER, Property.DATA_IN_HEX, Property.ID_IN_HEX, Property.DECIMAL_CHAR,
        Property.LIMIT_DATA_BYTES, Property.NUMBER_OF_TIME_DECIMALS, Property.CALENDAR_TIME_STAMPS, Property.TIMEZONE,
    ];
    private static readonly Property[] s_all = [Property.CHANNEL_MASK, Property.SIZE_LIMIT, Property.TIME_LIMIT, Property.CAN_FD];
    private static readonly Property[] s_signal =
    [
        Property.SEPARATOR_CHAR, Property.NumberOfDataDecimals, Property.UseEnumName, Property.WriteFormattedNames,
        Property.WriteUnitsOnOwnRow, Property.WriteOnlySignals,
    ];

    private readonly Dictionary<Property, long> _properties = [];
    private Kvmlib.Log? _fed;
    private EventWriter? _output;
    private int _part = -1;
    private long _partStart;

    public FileFormat Format => format;
    public Kme50Reader? Input { get; set; }
    public bool Overrun { get; private set; }
    public bool Truncated { get; set; }
    /// <summary>Unix time in ns of time stamp 0, from the last clock event or the creation date.</summary>
    public long? Epoch { get; private set; }
    public List<DbMessage> Messages { get; } = [];

    /// <summary>Whether format can be written, or null when it is not supported.</summary>
    public static bool? Supports(FileFormat format, Property property) => format switch
    {
        FileFormat.KME50 => s_all.Contains(property),
        FileFormat.PLAIN_ASC => s_all.Contains(property) || s_text.Contains(property),
        FileFormat.CSV => s_all.Contains(property) || s_text.Contains(property) || property == Property.SEPARATOR_CHAR,
        FileFormat.CSV_SIGNAL => s_all.Contains(property) || s_text.Contains(property) || s_signal.Contains(property),
        _ => null,
    };

    public static bool IsTx(Kvmlib.LogMsg m) => (m.flags & (m is Kvmlib.LogLinMsg ? 0x01 : 0x40)) != 0;

    public static long TimeOf(Kvmlib.Log log) => log switch
    {
        Kvmlib.LogMsg m => m.timeStamp,
        Kvmlib.LogTrigger t => t.timeStamp,
        Kvmlib.LogRtcClock c => c.timeStamp,
        _ => 0,
    };

    public long this[Property property, long otherwise] => _properties.GetValueOrDefault(property, otherwise);

    public Status Set(Property property, long value)
    {
        if (Supports(format, property) != true || property == Property.CAN_FD)
        {
            return Status.Param;
        }
        _properties[property] = value;
        if (property == Property.CREATION_DATE)
        {
            Epoch ??= value * 1_000_000_000;
        }
        return Status.OK;
    }

    public Status Feed(Kvmlib.Log log)
    {
        _fed = log;
        return Status.OK;
    }

    public Status Convert()
    {
        Kvmlib.Log? log;
        if (Input is not null)
        {
            Status status = Input.Next(out log);
            if (status != Status.OK)
            {
                return status;
            }
        }
        else
        {
            (log, _fed) = (_fed, null);
            if (log is null)
            {
                return Status.EOF;
            }
        }

        if (log is Kvmlib.LogMsg m)
        {
            if (m.channel is >= 0 and < 32 && ((this[Property.CHANNEL_MASK, -1] >> m.channel) & 1) == 0)
            {
                return Status.OK;
            }
            Overrun |= m is not Kvmlib.LogLinMsg && (m.flags & 0x600) != 0;
        }
        else if (log is Kvmlib.LogRtcClock c)
        {
            Epoch = c.calendarTime * 1_000_000_000 - c.timeStamp;
        }

        long time = TimeOf(log);
        // SIZE_LIMIT is compared with the output length in bytes here, whereas the Kvaser library
        // takes it in megabytes, so a value meant for the library starts new parts far sooner in
        // this stub.
        long sizeLimit = this[Property.SIZE_LIMIT, 0], timeLimit = this[Property.TIME_LIMIT, 0];
        if (_output is null || (sizeLimit > 0 && _output.Length >= sizeLimit) || (timeLimit > 0 && time - _partStart >= timeLimit * 1_000_000_000))
        {
            _output?.Dispose();
            Open(time);
        }
        _output!.Write(log);
        return Status.OK;
    }

    public void Close()
    {
        if (_output is null)
        {
            Open(0);
        }
        _output!.Dispose();
        Input?.Dispose();
    }

    private void Open(long time)
    {
        bool parts = this[Property.SIZE_LIMIT, 0] > 0 || this[Property.TIME_LIMIT, 0] > 0;
        string file = parts ? $"{path}-part{++_part}" : path;
        _partStart = time;
        _output = format switch
        {
            FileFormat.KME50 => new Kme50Writer(file),
            FileFormat.CSV_SIGNAL => new SignalWriter(file, this),
            _ => new TextLogWriter(file, this),
        };
    }
}

/// <summary>Writes PLAIN_ASC and CSV text: one row per event, columns time, channel, id, type, direction, DLC and data.</summary>
internal class TextLogWriter : EventWriter
{
    private static readonly int[] s_widths = [16, 3, 10, 8, 2, 3];
    private readonly StreamWriter _writer;
    private readonly bool _csv;
    private bool _headerDone;

    public TextLogWriter(string path, Converter converter)
    {
        C = converter;
        _csv = converter.Format != FileFormat.PLAIN_ASC;
        _writer = new StreamWriter(path);
        Separator = (char)C[Property.SEPARATOR_CHAR, ','];
        DecimalChar = (char)C[Property.DECIMAL_CHAR, '.'];
    }

    protected Converter C { get; }
    protected char Separator { get; }
    protected char DecimalChar { get; }
    public override long Length
    {
        get
        {
            _writer.Flush();
            return _writer.BaseStream.Length;
        }
    }

    public override void Write(Kvmlib.Log log)
    {
        Header();
        WriteEvent(log);
    }

    private void Header()
    {
        if (!_headerDone && C[Property.WRITE_HEADER, 1] != 0)
        {
            WriteHeader();
        }
        _headerDone = true;
    }

    protected virtual void WriteHeader()
    {
        if (!_csv && C[Property.CREATION_DATE, 0] != 0)
        {
            _writer.WriteLine($"Created {Calendar(C[Property.CREATION_DATE, 0] * 1_000_000_000, 0)}");
        }
        Row(["Time", "Chn", "Identifier", "Type", "Dir", "DLC", "Data"]);
    }

    protected virtual void WriteEvent(Kvmlib.Log log)
    {
        string time = Time(Converter.TimeOf(log));
        switch (log)
        {
            case Kvmlib.LogMsg m:
                Row([time, m.channel.ToString(), Id(m), Kind(m), Converter.IsTx(m) ? "Tx" : "Rx", m.dlc.ToString(), .. Data(m)]);
                break;
            case Kvmlib.LogTrigger t:
                Row([time, "", "", "Trigger", "", "", t.type.ToString()]);
                break;
            case Kvmlib.LogRtcClock c:
                Row([time, "", "", "Clock", "", "", Calendar(c.calendarTime * 1_000_000_000, 0)]);
                break;
        }
    }

    protected void Row(IEnumerable<string> fields)
    {
        _writer.WriteLine(_csv ? string.Join(Separator, fields)
            : string.Join(' ', fields.Select((f, i) => i < s_widths.Length ? f.PadLeft(s_widths[i]) : f)));
    }

    protected string Id(Kvmlib.LogMsg m)
    {
        string id = C[Property.ID_IN_HEX, 1] != 0 ? m.id.ToString("X") : m.id.ToString();
        return m is not Kvmlib.LogLinMsg && (m.flags & 0x04) != 0 ? id + "x" : id;
    }

    protected IEnumerable<string> Data(Kvmlib.LogMsg m)
    {
        int n = Math.Clamp(m.dlc, 0, m.data.Length), limit = (int)C[Property.LIMIT_DATA_BYTES, 64];
        if (n > limit)
        {
            C.Truncated = true;
            n = limit;
        }
        string format = C[Property.DATA_IN_HEX, 1] != 0 ? "X2" : "D";
        return m.data.Take(n).Select(b => b.ToString(format));
    }

    protected string Time(long ns)
    {
        int decimals = (int)Math.Clamp(C[Property.NUMBER_OF_TIME_DECIMALS, 9], 0, 9);
        return C[Property.CALENDAR_TIME_STAMPS, 0] != 0
            ? Calendar((C.Epoch ?? 0) + ns, decimals)
            : Seconds((ns / 1_000_000_000).ToString(), ns % 1_000_000_000, decimals);
    }

    private string Calendar(long unixNs, int decimals)
    {
        var time = DateTime.UnixEpoch.AddTicks(unixNs / 100);
        if (C[Property.TIMEZONE, 1] == 0)
        {
            time = time.ToLocalTime();
        }
        return Seconds(time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), unixNs % 1_000_000_000, decimals);
    }

    private string Seconds(string whole, long nanos, int decimals)
    {
        return decimals == 0 ? whole : $"{whole}{DecimalChar}{nanos.ToString("D9")[..decimals]}";
    }

    private static string Kind(Kvmlib.LogMsg m) => m switch
    {
        Kvmlib.LogLinMsg => "LIN",
        _ when (m.flags & 0x20) != 0 => "Error",
        _ when (m.flags & 0x20000) != 0 => "FD+BRS",
        _ when (m.flags & 0x10000) != 0 => "FD",
        _ when (m.flags & 0x01) != 0 => "Remote",
        _ => "CAN",
    };

    public override void Dispose()
    {
        Header();
        _writer.Dispose();
    }
}
