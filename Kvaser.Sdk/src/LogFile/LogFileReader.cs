/*
 * Reads log files event by event and converts log events into another file format, both through
 * the Kvlclib library. Every Kvlclib call from either class is made while holding the one shared
 * static lock, so calls into the library never overlap across threads. The reader must be opened
 * before any read. It then walks events either through the explicit read methods or as an
 * enumerator, where MoveNext reads the next event and Current returns it. The writer is built only
 * through TryCreate, then takes events one at a time through FeedAndConvert, and releases its
 * converter on Dispose.
 */
using Kvaser.KvlcLib;
using Kvaser.KvmLib;

namespace Kvaser.Sdk.LogFile;

public static class KvlcLibSync
{
    /// <summary>
    /// Shared by LogFileReader and LogFileWriter, so that reader and converter calls from different
    /// instances are serialized too.
    /// </summary>
    public static readonly Lock SyncLock = new();
}

public class LogFileReader : IDisposable, IEnumerator<Kvmlib.Log>
{
    private bool _disposedValue;
    private Kvlclib.ReaderHandle? _readerHandle;
    private string? _filePath;
    private Kvlclib.FileFormat? _format;
    /// <summary>
    /// Last event returned by a read; cleared on failure, on Open, Close and Reset, and by
    /// GetReaderInfo.
    /// </summary>
    private Kvmlib.Log? _current;
    /// <summary>
    /// Throws instead of returning false, so a constructed instance is always open.
    /// </summary>
    public LogFileReader(string filePath, Kvlclib.FileFormat format)
    {
        if (!Open(filePath, format))
        {
            throw new InvalidOperationException("Failed to open the log file.");
        }
    }

    /// <summary>
    /// Leaves the reader closed; Open must be called before any read method, which would otherwise
    /// throw.
    /// </summary>
    public LogFileReader()
    {
    }

    public string? FilePath => _filePath;
    public bool IsOpen => _readerHandle is not null;
    public bool IsEOF { get; private set; }

    public virtual bool Open(string filePath, Kvlclib.FileFormat format)
    {
        if (_readerHandle is not null)
        {
            throw new InvalidOperationException("A log file is already open.");
        }

        // State is reset before the create call, so a failed Open leaves no path, format or event
        // from an earlier file.
        IsEOF = false;
        _filePath = null;
        _format = null;
        _current = null;

        Kvlclib.Status status;
        lock (KvlcLibSync.SyncLock)
        {
            status = Kvlclib.CreateReader(out _readerHandle, filePath, format);
        }

        if (status != Kvlclib.Status.OK)
        {
            // Nulled explicitly because the out parameter may have been written even on failure,
            // and IsOpen depends only on this field.
            _readerHandle = null;
            return false;
        }

        _filePath = filePath;
        _format = format;
        return true;
    }

    /// <summary>
    /// Throws when nothing is open; the handle and all state are dropped even when DeleteReader
    /// fails, and only the return value reports that failure.
    /// </summary>
    public virtual bool Close()
    {
        if (_readerHandle is null)
        {
            throw new InvalidOperationException("No log file is open.");
        }

        Kvlclib.Status status;
        lock (KvlcLibSync.SyncLock)
        {
            status = Kvlclib.DeleteReader(_readerHandle);
        }

        _readerHandle = null;
        _filePath = null;
        _format = null;
        _current = null;
        IsEOF = false;
        return status == Kvlclib.Status.OK;
    }

    /// <summary>
    /// Clears the current event, so Current throws until the next successful read; maxEvents is
    /// passed straight to ReadInfo.
    /// </summary>
    public Kvlclib.ReaderInfo? GetReaderInfo(int maxEvents = 10000)
    {
        if (_readerHandle is null)
        {
            throw new InvalidOperationException("No log file is open.");
        }

        _current = null;
        Kvlclib.Status status;
        Kvlclib.ReaderInfo readerInfo;
        lock (KvlcLibSync.SyncLock)
        {
            status = Kvlclib.ReadInfo(_readerHandle, out readerInfo, maxEvents);
        }

        if (status != Kvlclib.Status.OK)
        {
            return null;
        }

        return readerInfo;
    }

    /// <summary>
    /// Same as ReadFirstEventAtOrAfter with a timestamp of 0.
    /// </summary>
    public Kvmlib.Log? ReadFirstEvent()
    {
        if (_readerHandle is null)
        {
            throw new InvalidOperationException("No log file is open.");
        }

        Kvlclib.Status status;
        Kvmlib.Log log;
        lock (KvlcLibSync.SyncLock)
        {
            status = Kvlclib.ReadFirstEventAtOrAfter(_readerHandle, 0L, out log);
        }

        // Only an EOF status sets IsEOF; any other failure returns null and leaves IsEOF as it
        // was.
        if (status != Kvlclib.Status.OK)
        {
            _current = null;
            if (status == Kvlclib.Status.EOF)
            {
                IsEOF = true;
            }
            return null;
        }

        IsEOF = false;
        _current = log;
        return log;
    }

    public Kvmlib.Log? ReadFirstEventAtOrAfter(long timestamp)
    {
        if (_readerHandle is null)
        {
            throw new InvalidOperationException("No log file is open.");
        }

        Kvlclib.Status status;
        Kvmlib.Log log;
        lock (KvlcLibSync.SyncLock)
        {
            status = Kvlclib.ReadFirstEventAtOrAfter(_readerHandle, timestamp, out log);
        }

        if (status != Kvlclib.Status.OK)
        {
            _current = null;
            if (status == Kvlclib.Status.EOF)
            {
                IsEOF = true;
            }
            return null;
        }

        IsEOF = false;
        _current = log;
        return log;
    }

    public Kvmlib.Log? ReadNextEvent()
    {
        if (_readerHandle is null)
        {
            throw new InvalidOperationException("No log file is open.");
        }

        Kvlclib.Status status;
        Kvmlib.Log log;
        lock (KvlcLibSync.SyncLock)
        {
            status = Kvlclib.ReadNextEvent(_readerHandle, out log);
            // Events the library returns as null are skipped while the status stays OK, so a
            // non-null status of OK always comes with a real event.
            while (status == Kvlclib.Status.OK && log is null)
            {
                status = Kvlclib.ReadNextEvent(_readerHandle, out log);
            }
        }

        // EOF sets IsEOF; other failures return null without changing it, and MoveNext sees both
        // as the end.
        if (status != Kvlclib.Status.OK)
        {
            _current = null;
            if (status == Kvlclib.Status.EOF)
            {
                IsEOF = true;
            }
            return null;
        }

        _current = log;
        return log;
    }

    /// <summary>
    /// Returns false instead of throwing when no file is open; any exception from the read is also
    /// turned into false with IsEOF set.
    /// </summary>
    public bool MoveNext()
    {
        if (_readerHandle is null)
        {
            return false;
        }

        try
        {
            return ReadNextEvent() is not null;
        }
        catch (Exception)
        {
            IsEOF = true;
            _current = null;
            return false;
        }
    }

    public void Reset()
    {
        // Does nothing unless a file is open with both its path and format recorded.
        if (_readerHandle is null || _filePath is null || !_format.HasValue)
        {
            return;
        }

        lock (KvlcLibSync.SyncLock)
        {
            Kvlclib.DeleteReader(_readerHandle);
            // When recreation fails the handle becomes null, so IsOpen is false and later reads
            // throw; the path and format are kept.
            if (Kvlclib.CreateReader(out _readerHandle, _filePath, _format.Value) != Kvlclib.Status.OK)
            {
                _readerHandle = null;
            }
        }

        _current = null;
        IsEOF = false;
    }

    /// <summary>
    /// Closes the reader only when called through Dispose; a second call does nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                if (_readerHandle is not null)
                {
                    Close();
                }
            }

            _disposedValue = true;
        }
    }

    /// <summary>
    /// Throws when no event has been read or the last read failed, rather than returning null.
    /// </summary>
    public Kvmlib.Log Current => _current ?? throw new InvalidOperationException("No current log event.");

    object System.Collections.IEnumerator.Current => Current;

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}

public sealed class LogFileWriter : IDisposable
{
    private Kvlclib.Handle? _handle;
    private readonly Kvlclib.FileFormat _fileFormat;
    private bool _disposed;

    private LogFileWriter(Kvlclib.Handle handle, Kvlclib.FileFormat fileFormat)
    {
        _handle = handle;
        _fileFormat = fileFormat;
    }

    public Kvlclib.FileFormat FileFormat => _fileFormat;

    /// <summary>
    /// Returns null with error set when either step fails. A converter that was created but could
    /// not select its input format is deleted before returning, so no handle is left behind.
    /// </summary>
    public static LogFileWriter? TryCreate(string filePath, Kvlclib.FileFormat fileFormat, out string error)
    {
        Kvlclib.Status status;
        Kvlclib.Handle handle;
        lock (KvlcLibSync.SyncLock)
        {
            status = Kvlclib.CreateConverter(out handle, filePath, fileFormat);
        }
        if (status.HasError("CreateConverter", null, out error))
        {
            return null;
        }

        lock (KvlcLibSync.SyncLock)
        {
            // Sets MEMO_LOG as the input feed format, which is the format FeedAndConvert's log
            // events are taken in.
            status = Kvlclib.FeedSelectFormat(handle, Kvlclib.FileFormat.MEMO_LOG);
        }
        if (status.HasError("FeedSelectFormat", null, out error))
        {
            lock (KvlcLibSync.SyncLock)
            {
                Kvlclib.DeleteConverter(handle);
            }
            return null;
        }

        error = null;
        return new LogFileWriter(handle, fileFormat);
    }

    /// <summary>
    /// The channel mask and path are passed to Kvlclib unchanged; error is empty on success.
    /// </summary>
    public bool AddDatabaseFile(string path, int channelMask, out string error)
    {
        Kvlclib.Status status;
        lock (KvlcLibSync.SyncLock)
        {
            status = Kvlclib.AddDatabaseFile(_handle!, path, channelMask);
        }
        return !status.HasError("AddDatabaseFile", null, out error);
    }

    /// <summary>
    /// The support check and the set run under one lock hold, so no other library call can come
    /// between them; returns false when the property is unsupported for this format or the check
    /// itself fails.
    /// </summary>
    public bool WriteProperty(Kvlclib.Property property, char value)
    {
        lock (KvlcLibSync.SyncLock)
        {
            // Only emit properties supported by the current file format.
            if (Kvlclib.IsPropertySupported(_fileFormat, property, out int supported) != Kvlclib.Status.OK || supported == 0)
            {
                return false;
            }

            return Kvlclib.SetProperty(_handle!, property, value) == Kvlclib.Status.OK;
        }
    }

    public bool WriteProperty(Kvlclib.Property property, int value)
    {
        lock (KvlcLibSync.SyncLock)
        {
            // Only emit properties supported by the current file format.
            if (Kvlclib.IsPropertySupported(_fileFormat, property, out int supported) != Kvlclib.Status.OK || supported == 0)
            {
                return false;
            }

            return Kvlclib.SetProperty(_handle!, property, value) == Kvlclib.Status.OK;
        }
    }

    public bool WriteProperty(Kvlclib.Property property, long value)
    {
        lock (KvlcLibSync.SyncLock)
        {
            // Only emit properties supported by the current file format.
            if (Kvlclib.IsPropertySupported(_fileFormat, property, out int supported) != Kvlclib.Status.OK || supported == 0)
            {
                return false;
            }

            return Kvlclib.SetProperty(_handle!, property, value) == Kvlclib.Status.OK;
        }
    }

    /// <summary>
    /// Feeds one event and then converts it, each step under its own lock hold. Types other than
    /// LogMsg, LogTrigger and LogRtcClock return false with a null error and feed nothing.
    /// </summary>
    public bool FeedAndConvert(object eventData, out string error)
    {
        Kvlclib.Status status = Kvlclib.Status.OK;
        using (KvlcLibSync.SyncLock.EnterScope())
        {
            // Use a switch instead of if/else because LogMsg, LogTrigger and LogRtcClock
            // are likely all derivatives of a common base class (Kvmlib.Log).
            switch (eventData)
            {
                case Kvmlib.LogMsg msg:
                    status = Kvlclib.FeedLogEvent(_handle!, msg);
                    break;
                case Kvmlib.LogTrigger trigger:
                    status = Kvlclib.FeedLogEvent(_handle!, trigger);
                    break;
                case Kvmlib.LogRtcClock rtc:
                    status = Kvlclib.FeedLogEvent(_handle!, rtc);
                    break;
                default:
                    error = null;
                    return false;
            }
        }

        // Fail fast when the SDK rejects the event so the caller can stop writing.
        if (status.HasError("FeedLogEvent", null, out string feedError))
        {
            error = feedError;
            return false;
        }

        // Conversion runs only after a successful feed, so each converted event is the one just
        // fed.
        Kvlclib.Status convertStatus;
        lock (KvlcLibSync.SyncLock)
        {
            convertStatus = Kvlclib.ConvertEvent(_handle!);
        }
        if (convertStatus.HasError("ConvertEvent", null, out string convertError))
        {
            error = convertError;
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Repeated calls do nothing once the handle is released.
    /// </summary>
    public void Dispose()
    {
        if (_disposed || _handle is null)
        {
            return;
        }

        lock (KvlcLibSync.SyncLock)
        {
            Kvlclib.DeleteConverter(_handle);
        }

        _handle = null;
        _disposed = true;
    }
}
