/*
 * Buffers log events from any thread and converts them through a KvlcLib LogFileWriter into a
 * temporary file. CloseAndSave later moves that file, or its numbered part files when those exist,
 * to a user-chosen path. TryCreate opens the writer; StartWriting runs a background loop that
 * flushes when a batch fills or a poll interval passes, and StopWriting ends that loop and flushes
 * what remains. Each flush sorts pending events by time and keeps the newest back for the next
 * round. Conversion and file-move errors are logged and passed to the setError callback.
 */
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.KvlcLib;
using Kvaser.Sdk.LogFile;
using Kvaser.KvmLib;
using Microsoft.Extensions.Logging;

namespace CanKingService.Misc;

public sealed class ServiceLogFileWriter : IDisposable
{
    private const int AllChannelsMask = int.MaxValue;
    /// <summary>
    /// Queue length since the last flush at which Enqueue wakes the writer loop early instead of
    /// waiting for the poll interval.
    /// </summary>
    private const int LogWriterBatchSize = 512;
    /// <summary>
    /// Newest sorted events kept back on each non-final flush and re-sorted with later arrivals, so
    /// a late event with an earlier timestamp can still be placed before them; e.g. 1500 pending
    /// gives 988 written and 512 kept.
    /// </summary>
    private const int LogWriterHoldBackSize = 512;
    private static readonly TimeSpan LogWriterPollInterval = TimeSpan.FromMilliseconds(2000);

    private readonly ILogger _logger;
    private readonly StringsService _stringsService;
    private readonly Action<string> _setError;

    private readonly AsyncLock _fileHandleLock = new();
    private LogFileWriter? _writer;
    private string? _filename;
    private FileAccessCaller? _caller;

    // ── Event log writer ──────────────────────────────────────────────────
    private readonly Lock _logQueueLock = new();
    private readonly Queue<QueuedLogEvent> _logEventQueue = new();
    /// <summary>
    /// Serializes flushes, so the background loop and the final flush in StopWriting never work on
    /// _sortedPendingBuffer at the same time.
    /// </summary>
    private readonly AsyncLock _queueDrainLock = new();
    private readonly SemaphoreSlim _logEventSignal = new(0);
    private readonly Lock _logWriterSync = new();

    private int _queuedEventCount;
    /// <summary>
    /// Makes Enqueue release the semaphore once per batch until the next flush clears it, so the
    /// semaphore count doesn't climb with every event past the threshold.
    /// </summary>
    private bool _batchSignalPending;
    private CancellationTokenSource? _logWriterCts;
    private Task? _logWriterTask;

    // Reused each flush cycle to sort the live batch without extra allocation.
    private List<QueuedLogEvent> _sortedPendingBuffer = new();

    private sealed record QueuedLogEvent(ulong TimeUs, bool IsFrame, bool IsRx, object EventData);

    public ServiceLogFileWriter(ILogger logger, StringsService stringsService, Action<string> setError)
    {
        _logger = logger;
        _stringsService = stringsService;
        _setError = setError;
    }

    public LogFileWriter? Writer => _writer;

    // ── File handle lifecycle ─────────────────────────────────────────────

    public bool TryCreate(Kvlclib.FileFormat format)
    {
        using (_fileHandleLock.Lock())
        {
            _writer?.Dispose();
            _writer = null;

            var resolvedCaller = FileSystemHelper.ResolveCaller(null);
            // A resolution of kind None doesn't replace a caller resolved earlier; the first call
            // stores whatever resolves.
            if (_caller == null || resolvedCaller.Kind != FileAccessCallerKind.None)
                _caller = resolvedCaller;

            _filename = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            _writer = LogFileWriter.TryCreate(_filename, format, out var error);
            if (_writer == null)
            {
                _logger.LogError(AppLogEvents.Error, "Kvlclib error: {error}", error);
                _setError(_stringsService["CouldNotOpenFile", error!]);
                // With _filename cleared and _writer null, later flushes drop their events and
                // CloseAndSave returns at once.
                _filename = null;
                return false;
            }

            _writer.WriteProperty(Kvlclib.Property.CHANNEL_MASK, AllChannelsMask);
            return true;
        }
    }

    public void CloseAndSave(string targetFileName, FileConflictAction fileConflictAction)
    {
        using (_fileHandleLock.Lock())
        {
            if (_writer == null)
                return;

            _writer.Dispose();
            _writer = null;

            // If part files named <temp>-part0, -part1 and so on exist, they are moved in index
            // order until the first missing index.
            if (File.Exists(_filename + "-part0"))
            {
                // Copied to a local because _filename is cleared below, before the background task
                // reads it.
                var filenameStart = _filename;
                Task.Run(() =>
                {
                    int partIndex = 0;
                    // partIndex is incremented after use, so inside the loop partIndex - 1 is the
                    // index of currentFilename.
                    var currentFilename = $"{filenameStart}-part{partIndex++}";
                    while (File.Exists(currentFilename))
                    {
                        try
                        {
                            // With Overwrite each part gets its own target, e.g. trace.log becomes
                            // trace-part0.log, trace-part1.log; the other actions pass the plain
                            // target and let SaveFile find a free name for each part.
                            var partTargetFileName = fileConflictAction == FileConflictAction.Overwrite
                                ? Path.Combine(Path.GetDirectoryName(targetFileName) ?? string.Empty,
                                    $"{Path.GetFileNameWithoutExtension(targetFileName)}-part{partIndex - 1}{Path.GetExtension(targetFileName)}")
                                : targetFileName;
                            SaveFile(currentFilename, partTargetFileName, fileConflictAction);
                        }
                        catch (Exception) { }
                        currentFilename = $"{filenameStart}-part{partIndex++}";
                    }
                });
            }
            else
            {
                if (!File.Exists(_filename))
                {
                    _filename = null;
                    return;
                }
                var immutableFilename = _filename;
                Task.Run(() =>
                {
                    try
                    {
                        SaveFile(immutableFilename, targetFileName, fileConflictAction);
                    }
                    catch (Exception) { }
                });
            }
            _filename = null;
        }
    }

    // ── Event log writer lifecycle ────────────────────────────────────────
    // StartWriting / StopWriting use _logWriterSync (Lock) to guard the CTS + Task pair.

    public void StartWriting()
    {
        using (_logWriterSync.EnterScope())
        {
            // A loop that is still running is kept, so repeated calls never start a second reader.
            if (_logWriterTask is { IsCompleted: false })
                return;

            // Only a source left behind by a loop that ended on its own is disposed here, because
            // StopWriting nulls both fields.
            _logWriterCts?.Dispose();
            _logWriterCts = new CancellationTokenSource();
            var ct = _logWriterCts.Token;
            _logWriterTask = Task.Run(() => ProcessLogQueueAsync(ct), ct);
        }
    }

    public void StopWriting()
    {
        CancellationTokenSource? cts;
        Task? task;
        // Both fields are detached under the lock and the wait happens outside it, so a concurrent
        // StartWriting isn't blocked while the old loop winds down.
        using (_logWriterSync.EnterScope())
        {
            cts = _logWriterCts;
            task = _logWriterTask;
            _logWriterCts = null;
            _logWriterTask = null;
        }

        if (cts == null)
            return;

        try
        {
            cts.Cancel();
            // Cancel and Release both wake the loop; this call then blocks until the loop returns,
            // including the non-final flush in its finally block.
            _logEventSignal.Release();
            task?.GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) { }
        finally
        {
            cts.Dispose();
        }

        // This flush writes the held-back events too, since isFinalFlush disables the hold-back;
        // it is skipped when no loop was running.
        FlushQueuedLogEvents(isFinalFlush: true);
    }

    public void Enqueue(ulong timeUs, bool isFrame, bool isRx, object eventData)
    {
        bool shouldSignalWriter = false;

        using (_logQueueLock.EnterScope())
        {
            _logEventQueue.Enqueue(new QueuedLogEvent(timeUs, isFrame, isRx, eventData));
            _queuedEventCount++;

            // E.g. the 512th event since the last flush releases the semaphore once; later events
            // don't until a flush resets the flag.
            if (!_batchSignalPending && _queuedEventCount >= LogWriterBatchSize)
            {
                _batchSignalPending = true;
                shouldSignalWriter = true;
            }
        }

        if (shouldSignalWriter)
            _logEventSignal.Release();
    }

    public void EnqueueTriggerEvent(int type, ulong timeInUs)
    {
        // The stored timestamp is in nanoseconds (timeInUs times 1000) while the queue sorts on
        // the microsecond value; as a non-frame it sorts before frames of the same time.
        var eventData = new Kvmlib.LogTrigger { type = type, timeStamp = (long)timeInUs * 1000L };
        Enqueue(timeInUs, false, false, eventData);
    }

    public void EnqueueRtcEvent(ulong timeInUs)
    {
        var eventData = new Kvmlib.LogRtcClock
        {
            calendarTime = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            timeStamp = (long)timeInUs * 1000L
        };
        Enqueue(timeInUs, false, false, eventData);
    }

    // ── IDisposable ───────────────────────────────────────────────────────

    public void Dispose()
    {
        StopWriting();

        using (_fileHandleLock.Lock())
        {
            _writer?.Dispose();
            _writer = null;
        }

        _logEventSignal.Dispose();
    }

    // ── Private helpers ───────────────────────────────────────────────────

    private async Task ProcessLogQueueAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Returns on a signal or when the poll interval elapses; either way the queue
                    // is flushed, so pending events reach the file even when no batch fills.
                    await _logEventSignal.WaitAsync(LogWriterPollInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                FlushQueuedLogEvents();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(AppLogEvents.Error, "Unexpected log queue writer error: {error}", ex.Message);
        }
        finally
        {
            FlushQueuedLogEvents();
        }
    }

    // Split into two scopes so the queue lock is held only for the dequeue/sort/batch-size
    // decision. The file-write lock is acquired separately, keeping enqueue unblocked during
    // the expensive per-event KvlcLib writes.
    private void FlushQueuedLogEvents(bool isFinalFlush = false)
    {
        using (_queueDrainLock.Lock())
        {
            int batchSize;
            using (_logQueueLock.EnterScope())
            {
                while (_logEventQueue.Count > 0)
                    _sortedPendingBuffer.Add(_logEventQueue.Dequeue());
                _queuedEventCount = 0;
                _batchSignalPending = false;
            }

            if (_sortedPendingBuffer.Count == 0)
                return;

            // Sort by timestamp; within the same timestamp, Events (IsFrame=false) before Frames,
            // and within frames Tx (IsRx=false) before Rx.
            _sortedPendingBuffer.Sort((a, b) =>
            {
                int timeCmp = a.TimeUs.CompareTo(b.TimeUs);
                if (timeCmp != 0)
                    return timeCmp;

                if (a.IsFrame && b.IsFrame)
                    return a.IsRx.CompareTo(b.IsRx);

                return a.IsFrame ? 1 : -1;
            });

            // E.g. 700 pending gives 188 written and 512 kept; 400 pending gives 0, so the flush
            // ends with everything still in the buffer.
            batchSize = isFinalFlush ? _sortedPendingBuffer.Count : Math.Max(0, _sortedPendingBuffer.Count - LogWriterHoldBackSize);
            if (batchSize == 0)
                return;

            using (_fileHandleLock.Lock())
            {
                // Without an open writer, every pending event, held-back ones included, is
                // dropped.
                if (_writer == null)
                {
                    _sortedPendingBuffer.Clear();
                    return;
                }

                for (int i = 0; i < batchSize; i++)
                    FeedLogEventAndConvert(_sortedPendingBuffer[i].EventData);
            }

            _sortedPendingBuffer.RemoveRange(0, batchSize);
        }
    }

    private void FeedLogEventAndConvert(object eventData)
    {
        // The caller holds _fileHandleLock with _writer non-null. A false result without error
        // text counts as an event type the writer doesn't take and is only logged as a warning.
        if (!_writer!.FeedAndConvert(eventData, out var error))
        {
            if (error != null)
            {
                _logger.LogError(AppLogEvents.Error, "Kvlclib error: {error}", error);
                _setError(_stringsService["CouldNotLogToFile", error]);
            }
            else
            {
                _logger.LogWarning("Unsupported log event type: {eventType}", eventData.GetType().FullName);
            }
        }
    }

    private void SaveFile(string filename, string targetFileName, FileConflictAction fileConflictAction)
    {
        var caller = _caller ?? FileAccessCaller.None;
        var destinationFileName = string.Empty;
        if (fileConflictAction == FileConflictAction.Overwrite)
        {
            destinationFileName = targetFileName;
            // Overwrite deletes an existing target first; if that fails, the error is reported and
            // the temp file is left where it is.
            if (FileSystemHelper.FileExists(destinationFileName, _logger, caller))
            {
                try
                {
                    FileSystemHelper.DeleteFile(destinationFileName, _logger, caller);
                }
                catch (Exception ex)
                {
                    _logger.LogError(AppLogEvents.Error, "{error}", _stringsService["CouldNotCreateFile", ex.Message]);
                    _setError(_stringsService["CouldNotCreateFile", ex.Message]);
                    return;
                }
            }
        }
        else if (fileConflictAction == FileConflictAction.Rename)
        {
            // Rename never uses the plain target name: it tries name_1, name_2 and so on, e.g.
            // out.txt becomes out_1.txt, or out_2.txt if that exists.
            int i = 1;
            string targetDir = Path.GetDirectoryName(targetFileName) ?? string.Empty;
            string targetName = Path.GetFileNameWithoutExtension(targetFileName);
            string ext = Path.GetExtension(targetFileName);
            destinationFileName = Path.Combine(targetDir, $"{targetName}_{i}{ext}");
            while (FileSystemHelper.FileExists(destinationFileName, _logger, caller))
            {
                i++;
                destinationFileName = Path.Combine(targetDir, $"{targetName}_{i}{ext}");
            }
        }
        else if (fileConflictAction == FileConflictAction.AppendTimestamp)
        {
            string targetDir = Path.GetDirectoryName(targetFileName) ?? string.Empty;
            string targetName = Path.GetFileNameWithoutExtension(targetFileName);
            string ext = Path.GetExtension(targetFileName);
            // Appends local time to the second; while that name exists it keeps rebuilding it, so
            // it waits until the clock reaches a new second.
            destinationFileName = Path.Combine(targetDir, $"{targetName}_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");
            while (FileSystemHelper.FileExists(destinationFileName, _logger, caller))
            {
                destinationFileName = Path.Combine(targetDir, $"{targetName}_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");
            }
        }

        try
        {
            FileSystemHelper.MoveFileSystemToUser(filename, destinationFileName, _logger, caller);
        }
        catch (Exception ex)
        {
            _logger.LogError(AppLogEvents.Error, "{error}", _stringsService["CouldNotCreateFile", ex.Message]);
            _setError(_stringsService["CouldNotCreateFile", ex.Message]);
        }
    }
}
