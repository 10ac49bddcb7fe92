// Stand-in for the vendor log-converter library: writes KME50, plain ASC, CSV and CSV_SIGNAL files and reads KME50 files.
using Kvaser.KvmLib;

namespace Kvaser.KvlcLib;

/// <summary>
/// Log file converters (events in, file out) and readers (file in, events out).
/// </summary>
public static class Kvlclib
{
    /// <summary>Call results.</summary>
    public enum Status
    {
        OK = 0,
        Fail = -1,
        Param = -2,
        EOF = -3,
        NotImplemented = -4,
        FileError = -5,
        TooManyDLCsChanged = -6,
    }

    /// <summary>Log file formats.</summary>
    public enum FileFormat
    {
        KME24 = 1,
        KME25 = 2,
        VECTOR_ASC = 3,
        CSV = 4,
        PLAIN_ASC = 5,
        MEMO_LOG = 6,
        KME40 = 7,
        KME50 = 9,
        KME60 = 10,
        VECTOR_BLF_FD = 11,
        MDF = 12,
        MDF_4X = 13,
        CSV_SIGNAL = 100,
        MDF_SIGNAL = 101,
        MATLAB = 102,
        FAMOS = 105,
        MDF_4X_SIGNAL = 107,
        XCP = 200,
        FAMOS_XCP = 201,
        DEBUG = 1000,
    }

    /// <summary>Converter properties.</summary>
    public enum Property
    {
        /// <summary>Creation time (Unix seconds) written in the header.</summary>
        CREATION_DATE = 1,
        FILL_BLANKS,
        WRITE_HEADER,
        DATA_IN_HEX,
        ID_IN_HEX,
        DECIMAL_CHAR,
        SEPARATOR_CHAR,
        /// <summary>Data bytes written per message; more are cut off (see IsDataTruncated).</summary>
        LIMIT_DATA_BYTES,
        /// <summary>Bytes per file; when reached, output goes on in the next "-partN" file.</summary>
        SIZE_LIMIT,
        /// <summary>Seconds per file; when reached, output goes on in the next "-partN" file.</summary>
        TIME_LIMIT,
        NUMBER_OF_TIME_DECIMALS,
        CALENDAR_TIME_STAMPS,
        /// <summary>1: calendar time in UTC, 0: local time.</summary>
        TIMEZONE,
        FIRST_TRIGGER,
        START_OF_MEASUREMENT,
        /// <summary>Bit n set: channel n is written.</summary>
        CHANNEL_MASK,
        /// <summary>Read only: the format holds CAN FD messages.</summary>
        CAN_FD,
        FileType,
        NumberOfDataDecimals,
        TimeSystemOffset,
        TimeSystemAbsolute,
        UseEnumName,
        WriteFormattedNames,
        WriteCounter,
        WriteUnitsOnOwnRow,
        WriteOnlySignals,
    }

    /// <summary>Message directions found in a file.</summary>
    [Flags]
    public enum Directions
    {
        None = 0,
        Rx = 1,
        Tx = 2,
    }

    /// <summary>What a reader found in its file.</summary>
    public struct ReaderInfo
    {
        public long eventCount;
        /// <summary>Unix seconds of time stamp 0, or -1 when the file holds no clock event.</summary>
        public long startOfMeasurement;
        public int channelMask;
        public int canChannelMask;
        public int linChannelMask;
        public Directions directionMask;
    }

    /// <summary>A converter.</summary>
    public sealed class Handle
    {
        internal Converter? Converter;
    }

    /// <summary>A reader.</summary>
    public sealed class ReaderHandle
    {
        internal Kme50Reader? Reader;
    }

    /// <summary>Gives the text for a status.</summary>
    public static Status GetErrorText(Status status, out string text)
    {
        text = status switch
        {
            Status.OK => "OK",
            Status.Param => "Invalid parameter",
            Status.EOF => "End of input",
            Status.NotImplemented => "Not supported",
            Status.FileError => "File error",
            Status.TooManyDLCsChanged => "Too many DLC changes",
            _ => "Failure",
        };
        return Status.OK;
    }

    /// <summary>Opens a file for reading; only KME50 files can be read.</summary>
    public static Status CreateReader(out ReaderHandle handle, string path, FileFormat format)
    {
        handle = null!;
        if (format != FileFormat.KME50)
        {
            return Status.NotImplemented;
        }
        Status status = Try(() => new Kme50Reader(path), out Kme50Reader? reader);
        if (status == Status.OK)
        {
            handle = new ReaderHandle { Reader = reader };
        }
        return status;
    }

    /// <summary>Closes a reader.</summary>
    public static Status DeleteReader(ReaderHandle handle)
    {
        if (handle?.Reader is not { } reader)
        {
            return Status.Param;
        }
        reader.Dispose();
        handle.Reader = null;
        return Status.OK;
    }

    /// <summary>Gives what the file holds; maxEvents is not needed, the file keeps its totals.</summary>
    public static Status ReadInfo(ReaderHandle handle, out ReaderInfo info, int maxEvents)
    {
        info = handle?.Reader?.Info ?? default;
        return handle?.Reader is null ? Status.Param : Status.OK;
    }

    /// <summary>Reads the first event whose time stamp is at or after timeStamp (ns).</summary>
    public static Status ReadFirstEventAtOrAfter(ReaderHandle handle, long timeStamp, out Kvmlib.Log log)
    {
        Kvmlib.Log? found = null;
        Status status = handle?.Reader is { } reader ? Try(() => reader.FirstAtOrAfter(timeStamp, out found)) : Status.Param;
        log = found!;
        return status;
    }

    /// <summary>Reads the next event.</summary>
    public static Status ReadNextEvent(ReaderHandle handle, out Kvmlib.Log log)
    {
        Kvmlib.Log? found = null;
        Status status = handle?.Reader is { } reader ? Try(() => reader.Next(out found)) : Status.Param;
        log = found!;
        return status;
    }

    /// <summary>Makes a converter that writes path in the given format; the file is made at the first event or at the end.</summary>
    public static Status CreateConverter(out Handle handle, string path, FileFormat format)
    {
        handle = null!;
        if (Converter.Supports(format, Property.CHANNEL_MASK) is null)
        {
            return Status.NotImplemented;
        }
        if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path))))
        {
            return Status.FileError;
        }
        handle = new Handle { Converter = new Converter(path, format) };
        return Status.OK;
    }

    /// <summary>Finishes the output and releases the converter.</summary>
    public static Status DeleteConverter(Handle handle)
    {
        if (handle?.Converter is not { } converter)
        {
            return Status.Param;
        }
        handle.Converter = null;
        return Try(() =>
        {
            converter.Close();
            return Status.OK;
        });
    }

    /// <summary>Chooses the format of fed events; only MEMO_LOG.</summary>
    public static Status FeedSelectFormat(Handle handle, FileFormat format)
    {
        return handle?.Converter is null ? Status.Param : format == FileFormat.MEMO_LOG ? Status.OK : Status.NotImplemented;
    }

    /// <summary>Converts from a file instead of fed events; only KME50 files can be read.</summary>
    public static Status SetInputFile(Handle handle, string path, FileFormat format)
    {
        if (handle?.Converter is not { } converter)
        {
            return Status.Param;
        }
        if (format != FileFormat.KME50)
        {
            return Status.NotImplemented;
        }
        Status status = Try(() => new Kme50Reader(path), out Kme50Reader? reader);
        converter.Input?.Dispose();
        converter.Input = reader;
        return status;
    }

    /// <summary>Hands one event to the converter.</summary>
    public static Status FeedLogEvent(Handle handle, Kvmlib.Log log)
    {
        return handle?.Converter is { } converter && log is not null ? converter.Feed(log) : Status.Param;
    }

    /// <summary>Writes the next event (the fed one, or the next of the input file); EOF when none is left.</summary>
    public static Status ConvertEvent(Handle handle)
    {
        return handle?.Converter is { } converter ? Try(converter.Convert) : Status.Param;
    }

    /// <summary>Adds a DBC file whose signals CSV_SIGNAL decodes on the channels in channelMask.</summary>
    public static Status AddDatabaseFile(Handle handle, string path, int channelMask)
    {
        if (handle?.Converter is not { } converter)
        {
            return Status.Param;
        }
        if (converter.Format != FileFormat.CSV_SIGNAL)
        {
            return Status.NotImplemented;
        }
        if (DbMessage.Load(path, channelMask) is not { } messages)
        {
            return Status.FileError;
        }
        converter.Messages.AddRange(messages);
        return Status.OK;
    }

    /// <summary>Tells whether format takes property; a format that is not supported gives NotImplemented.</summary>
    public static Status IsPropertySupported(FileFormat format, Property property, out int supported)
    {
        bool? supports = Converter.Supports(format, property);
        supported = supports == true ? 1 : 0;
        return supports is null ? Status.NotImplemented : Status.OK;
    }

    /// <summary>Sets a property; Param when the format does not take it.</summary>
    public static Status SetProperty(Handle handle, Property property, long value)
    {
        return handle?.Converter is { } converter ? converter.Set(property, value) : Status.Param;
    }

    /// <summary>1 when a converted CAN message carried an overrun flag.</summary>
    public static Status IsOverrunActive(Handle handle, out int overrun)
    {
        overrun = handle?.Converter?.Overrun == true ? 1 : 0;
        return handle?.Converter is null ? Status.Param : Status.OK;
    }

    /// <summary>1 when message data was cut to LIMIT_DATA_BYTES.</summary>
    public static Status IsDataTruncated(Handle handle, out int truncated)
    {
        truncated = handle?.Converter?.Truncated == true ? 1 : 0;
        return handle?.Converter is null ? Status.Param : Status.OK;
    }

    private static Status Try<T>(Func<T> create, out T? result)
        where T : class
    {
        T? made = null;
        Status status = Try(() =>
        {
            made = create();
            return Status.OK;
        });
        result = made;
        return status;
    }

    private static Status Try(Func<Status> action)
    {
        try
        {
            return action();
        }
        catch (IOException)
        {
            return Status.FileError;
        }
        catch (UnauthorizedAccessException)
        {
            return Status.FileError;
        }
        catch (InvalidDataException)
        {
            return Status.Fail;
        }
    }
}
