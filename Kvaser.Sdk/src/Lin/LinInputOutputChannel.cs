/*
 * Drives one LIN channel through linlib: Open sets up the handle, BusOn goes on the bus and starts
 * a background worker thread, and BusOff or Close stop that thread before releasing the device.
 * The public command methods only put a small record in a concurrent queue and signal an event;
 * the worker takes the records off the queue and makes the linlib call, so queued commands reach
 * the device only from that thread. On each pass the worker also reads every pending frame into
 * one batch for the input queue that ReadWaitAsync serves. It also sends master schedule-table
 * requests when they come due and refreshes the channel's shared BusStatus about every two
 * seconds, under its SyncObject.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Kvaser.CanLib;
using Kvaser.LinLib;
using Microsoft.Extensions.Logging;
using LinStatus = Kvaser.LinLib.Linlib.LinStatus;

namespace Kvaser.Sdk.Lin;

internal sealed class LinInputOutputChannel
{
    /// <summary>
    /// Upper bound, in milliseconds, on how long the worker blocks waiting for output before it
    /// polls for received frames again.
    /// </summary>
    internal const int ReadPollIntervalMs = 5;

    /// <summary>
    /// Bit values ORed together in BusOn and passed to linSetupLIN.
    /// </summary>
    private const int EnhancedChecksumOption = 1;
    private const int VariableDlcOption = 2;

    private readonly ILogger<LinInputOutputChannel> _logger;
    private readonly Channel _channel;

    /// <summary>
    /// These worker resources are created together in Start and released together in Stop, so they
    /// are null whenever no worker is running.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private Thread? _thread;
    private InputFrameQueue<LinFrame>? _inputQueue;
    private ConcurrentQueue<object>? _outputQueue;
    private AutoResetEvent? _outputFrameExists;
    /// <summary>
    /// int.MinValue marks "not open"; IsOpen and the guards in other methods only test for a
    /// negative value.
    /// </summary>
    private int _handle;
    private int _canHandle;
    /// <summary>
    /// Holds a table only when the channel was opened in master mode; the worker sends requests
    /// from it.
    /// </summary>
    private Database.ScheduleTable? _scheduleTable;

    public LinInputOutputChannel(Channel channel)
    {
        _logger = Logging.LoggerFactory.CreateLogger<LinInputOutputChannel>();
        _channel = channel;
        _handle = int.MinValue;
        _canHandle = int.MinValue;
    }

    /// <summary>
    /// Tied to the thread reference, which Start sets and Stop clears, not to whether the thread is
    /// still alive.
    /// </summary>
    public bool IsStarted => _thread is not null;
    public bool IsOpen => _handle >= 0;
    public bool IsBusOn { get; private set; }

    public ValueTask<LinFrame[]?> ReadWaitAsync(CancellationToken cancellationToken = default)
    {
        // The queue is captured once so the delegate below can tell whether this same queue is
        // still the live one. It turns false after Stop nulls the field or a restart installs a
        // new queue.
        var inputQueue = _inputQueue;
        return inputQueue is null
            ? ValueTask.FromResult<LinFrame[]?>(null)
            : inputQueue.ReadWaitAsync(() => IsStarted && ReferenceEquals(_inputQueue, inputQueue), cancellationToken);
    }

    /// <summary>
    /// Returns true once the frame is queued, not once it is sent; the linWriteMessage result is
    /// only logged by the worker. The data array is stored by reference until the worker uses it.
    /// </summary>
    public bool Write(int id, byte[] data, int dataLength)
    {
        try
        {
            if (!IsStarted || _outputQueue is null || _outputFrameExists is null)
            {
                return false;
            }

            _outputQueue.Enqueue(new WriteMessageData(id, data, dataLength));
            // Wakes the worker's WaitOne at once instead of after the poll interval.
            _outputFrameExists.Set();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Queues a wake-up request with the same contract as Write: true means queued, and errors only
    /// reach the log.
    /// </summary>
    public bool WriteWakeup(int count, int interval)
    {
        try
        {
            if (!IsStarted || _outputQueue is null || _outputFrameExists is null)
            {
                return false;
            }

            _outputQueue.Enqueue(new WriteWakeupData(count, interval));
            _outputFrameExists.Set();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Queues a header request for the given id; the worker issues it through linRequestMessage.
    /// </summary>
    public bool RequestMessage(int id)
    {
        try
        {
            if (!IsStarted || _outputQueue is null || _outputFrameExists is null)
            {
                return false;
            }

            _outputQueue.Enqueue(new RequestMessageData(id));
            _outputFrameExists.Set();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Queues new response data for an id through the same queue and worker as Write.
    /// </summary>
    public bool UpdateMessage(int id, byte[] data, int dataLength)
    {
        try
        {
            if (!IsStarted || _outputQueue is null || _outputFrameExists is null)
            {
                return false;
            }

            _outputQueue.Enqueue(new UpdateMessageData(id, data, dataLength));
            _outputFrameExists.Set();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Queues removal of the stored response for an id; the worker calls linClearMessage.
    /// </summary>
    public bool ClearMessage(int id)
    {
        try
        {
            if (!IsStarted || _outputQueue is null || _outputFrameExists is null)
            {
                return false;
            }

            _outputQueue.Enqueue(new ClearMessageData(id));
            _outputFrameExists.Set();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Command records for the output queue; ProcessOutputData picks the linlib call by each
    /// record's runtime type.
    /// </summary>
    private sealed class WriteMessageData
    {
        public WriteMessageData(int id, byte[] data, int dataLength)
        {
            Id = id;
            Data = data;
            DataLength = dataLength;
        }

        public int Id { get; }
        public byte[] Data { get; }
        public int DataLength { get; }
    }

    private sealed class WriteWakeupData
    {
        public WriteWakeupData(int count, int interval)
        {
            Count = count;
            Interval = interval;
        }

        public int Count { get; }
        public int Interval { get; }
    }

    private sealed class RequestMessageData
    {
        public RequestMessageData(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }

    private sealed class UpdateMessageData
    {
        public UpdateMessageData(int id, byte[] data, int dataLength)
        {
            Id = id;
            Data = data;
            DataLength = dataLength;
        }

        public int Id { get; }
        public byte[] Data { get; }
        public int DataLength { get; }
    }

    private sealed class ClearMessageData
    {
        public ClearMessageData(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }

    /// <summary>
    /// Each mandatory step that fails after the channel is opened closes the handle and returns
    /// false, and the fields are only assigned at the end. A failed Open therefore leaves this
    /// object closed. Adding the handle to the time domain and setting the auto-reset option are
    /// optional: a failure there is only logged as a warning.
    /// </summary>
    public bool Open(LinMode linMode, int bitRate, object? timeDomain = null, Database.ScheduleTable? scheduleTable = null)
    {
        var message = string.Empty;
        var handle = Linlib.linOpenChannel(_channel.Number, (int)linMode);
        if (handle < 0)
        {
            // A negative handle is itself the error status, so it is cast to LinStatus to produce
            // the log message.
            if (((LinStatus)handle).HasError(_channel.Number, nameof(Linlib.linOpenChannel), null, out var linOpenChannelMessage))
            {
                Logging.LogLinlibError(_logger, linOpenChannelMessage);
            }

            return false;
        }

        if (Linlib.linSetBitrate(handle, bitRate).HasError(_channel.Number, nameof(Linlib.linSetBitrate), bitRate.ToString(), out message))
        {
            Logging.LogLinlibError(_logger, message);
            Linlib.linClose(handle);
            return false;
        }

        // The underlying CAN handle is needed for the time-domain and canIoCtl calls below and for
        // bus statistics in the worker.
        if (Linlib.linGetCanHandle(handle, out var canHandle).HasError(_channel.Number, nameof(Linlib.linGetCanHandle), null, out message))
        {
            Logging.LogLinlibError(_logger, message);
            Linlib.linClose(handle);
            return false;
        }

        if (timeDomain is not null
            && Canlib.kvTimeDomainAddHandle(timeDomain, canHandle).HasError(_channel.Number, nameof(Canlib.kvTimeDomainAddHandle), null, out var kvTimeDomainMessage)
        )
        {
            Logging.LogWarningMsg(_logger, kvTimeDomainMessage);
        }

        // The option value goes in as a boxed uint: 1 when there is no time domain and 0 when
        // there is one, so the timestamp base is left alone for handles that share a domain.
        object autoResetOptionValue = timeDomain is null ? 1u : 0u;
        if (Canlib.canIoCtl(canHandle, Canlib.canIOCTL_SET_BUSON_TIME_AUTO_RESET, ref autoResetOptionValue)
            .HasError(_channel.Number, nameof(Canlib.canIoCtl), nameof(Canlib.canIOCTL_SET_BUSON_TIME_AUTO_RESET), out var canIoCtlMessage))
        {
            Logging.LogWarningMsg(_logger, canIoCtlMessage);
        }

        _handle = handle;
        _canHandle = canHandle;
        // Outside master mode any table passed in is dropped, so the worker never sends scheduled
        // requests.
        _scheduleTable = linMode == LinMode.Master ? scheduleTable : null;
        return true;
    }

    public void Close(object? timeDomain)
    {
        // The worker is stopped before the handle is released, so it does not go on using a closed
        // handle.
        Stop();

        if (_handle < 0)
        {
            return;
        }

        var message = string.Empty;
        if (timeDomain is not null
            && Canlib.kvTimeDomainRemoveHandle(timeDomain, _canHandle)
            .HasError(_channel.Number, nameof(Canlib.kvTimeDomainRemoveHandle), null, out var removeHandleMessage)
        )
        {
            Logging.LogWarningMsg(_logger, removeHandleMessage);
        }

        // A failed linClose is only a warning, and the fields below are reset either way, so the
        // object always ends up closed.
        if (Linlib.linClose(_handle).HasError(_channel.Number, nameof(Linlib.linClose), null, out var linCloseMessage))
        {
            Logging.LogLinlibWarning(_logger, linCloseMessage);
        }

        _handle = int.MinValue;
        _canHandle = int.MinValue;
        _scheduleTable = null;
    }

    /// <summary>
    /// Needs a prior successful Open; otherwise it returns false without touching the bus status.
    /// </summary>
    public bool BusOn(bool enhancedChecksum, bool variableDlc)
    {
        if (_handle < 0)
        {
            return false;
        }

        var message = string.Empty;

        // Counters and levels are cleared before going bus-on, so the rates and totals start from
        // zero for this session.
        lock (_channel.BusStatus.SyncObject)
        {
            _channel.BusStatus.Clear();
        }

        // If bus-on fails, the method returns before the status is set or the worker is started.
        if (Linlib.linBusOn(_handle).HasError(_channel.Number, nameof(Linlib.linBusOn), null, out message))
        {
            Logging.LogLinlibError(_logger, message);
            return false;
        }

        // For example, enhancedChecksum and variableDlc both true give 1 | 2 = 3; both false give
        // 0.
        var linOptions = enhancedChecksum ? EnhancedChecksumOption : 0;
        if (variableDlc)
        {
            linOptions |= VariableDlcOption;
        }

        // A setup failure is only a warning, and the channel still goes bus-on with the library
        // defaults.
        if (Linlib.linSetupLIN(_handle, linOptions, 0)
            .HasError(_channel.Number, nameof(Linlib.linSetupLIN), null, out message))
        {
            Logging.LogLinlibWarning(_logger, message);
        }

        lock (_channel.BusStatus.SyncObject)
        {
            _channel.BusStatus.BusOnStatus = StatusLevel.Ok;
            _channel.BusStatus.ErrorStatus = StatusLevel.None;
            _channel.BusStatus.OverrunStatus = StatusLevel.None;
        }

        IsBusOn = true;
        _channel.RaiseStatusChanged();

        // The result is true even when the worker was already running; in that case Start only
        // empties pending input.
        return Start();
    }

    public void BusOff()
    {
        // The worker is stopped first, so no reads or writes race with linBusOff.
        Stop();

        if (_handle < 0)
        {
            return;
        }

        var message = string.Empty;
        if (Linlib.linBusOff(_handle).HasError(_channel.Number, nameof(Linlib.linBusOff), null, out message))
        {
            Logging.LogLinlibError(_logger, message);
        }

        // The bus-off state and the cleared status are applied even if linBusOff reported an
        // error.
        IsBusOn = false;

        lock (_channel.BusStatus.SyncObject)
        {
            _channel.BusStatus.BusOnStatus = StatusLevel.None;
            _channel.BusStatus.ErrorStatus = StatusLevel.None;
            _channel.BusStatus.OverrunStatus = StatusLevel.None;
            _channel.BusStatus.BusLoad = 0;
        }

        _channel.RaiseStatusChanged();
    }

    /// <summary>
    /// Idempotent: a second call keeps the running thread and only discards frames the reader has
    /// not taken yet.
    /// </summary>
    private bool Start()
    {
        if (IsStarted)
        {
            _inputQueue?.Clear();
            return true;
        }

        _inputQueue = new InputFrameQueue<LinFrame>();
        _outputQueue = new ConcurrentQueue<object>();
        _outputFrameExists = new AutoResetEvent(false);
        _cancellationTokenSource = new CancellationTokenSource();
        // A background thread does not keep the process alive. The raised priority helps the
        // worker keep the short poll interval and the schedule timing.
        _thread = new Thread(ProcessLoop)
        {
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal
        };
        // The token is passed as the thread argument, which ProcessLoop unboxes.
        _thread.Start(_cancellationTokenSource.Token);

        Logging.LogDebugMsg(_logger, "Input/Output channel has been started");
        return true;
    }

    private void Stop()
    {
        if (IsStarted)
        {
            _cancellationTokenSource?.Cancel();
            // Waits at most 500 ms for the worker to end; the resources below are released after
            // that wait whether or not the thread has finished.
            _thread?.Join(TimeSpan.FromMilliseconds(500));
            _thread = null;
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            _inputQueue?.Clear();
            _inputQueue = null;
            _outputQueue?.Clear();
            _outputQueue = null;
            _outputFrameExists?.Dispose();
            _outputFrameExists = null;
            Logging.LogDebugMsg(_logger, "Input/Output channel has been stopped");
        }
    }

    /// <summary>
    /// Returns the WaitOne timeout, so the worker wakes for the next scheduled send yet never
    /// sleeps longer than the poll interval. For example, next 103.0 at elapsed 100 gives 3; next
    /// 120 at elapsed 100 gives 20, clamped to 5; an overdue 95 gives -5, clamped to 0, which only
    /// polls; no schedule gives 5.
    /// </summary>
    internal static int GetWaitTimeout(double? nextScheduledSendTimeMs, long elapsedMs)
    {
        if (nextScheduledSendTimeMs is not { } scheduledTimeMs)
        {
            return ReadPollIntervalMs;
        }

        var remainingMs = Math.Ceiling(scheduledTimeMs - elapsedMs);
        return (int)Math.Clamp(remainingMs, 0, ReadPollIntervalMs);
    }

    private void ProcessLoop(object? state)
    {
        // Thread.Start boxed the token, so any other argument ends the worker at once.
        if (state is not CancellationToken ct)
        {
            return;
        }

        if (_handle < 0)
        {
            return;
        }

        try
        {
            // All scheduling, throttling and refresh times in the loop are in milliseconds on this
            // stopwatch, counted from the start of the thread.
            var sw = Stopwatch.StartNew();
            var saveMsgInfo = (_channel as ILinChannel)?.SaveMsgInfo ?? false;
            // Offset added to each frame time; it grows by 2^32 / 1000 = 4294967.296 each time a
            // wrap of the device timestamp is detected.
            var upperTimestamp = 0.0;
            // -1 means no frame has been read yet, so the first frame is never taken as a wrap.
            var latestTimestamp = -1L;
            // Ensures a run of identical read failures is logged only once, until a pass ends
            // without error.
            var readErrorLogged = false;
            // A negative value forces the first bus-status refresh on the first pass.
            var lastBusStatusUpdate = -1.0;
            var lastRxMsgCount = 0;
            var lastTxMsgCount = 0;
            var lastOverrunCount = 0;
            var lastErrorFrameCount = 0;
            var overrunReported = false;
            // Shared throttle for all write-type errors: a new status is logged at once, and the
            // same status again only after more than 2000 ms. For example, the same error at 0,
            // 500 and 2100 ms is logged at 0 and 2100 only.
            var lastWriteError = LinStatus.linOK;
            var lastWriteErrorTime = 0L;

            // Performs one queued command on the worker thread; a record of any other type is
            // ignored.
            void ProcessOutputData(object data)
            {
                if (data is WriteMessageData write)
                {
                    var status = Linlib.linWriteMessage(_handle, write.Id, write.Data, write.DataLength);
                    if (status.HasError(_channel.Number, nameof(Linlib.linWriteMessage), null, out var message)
                        && (status != lastWriteError || sw.ElapsedMilliseconds - lastWriteErrorTime > 2000))
                    {
                        Logging.LogLinlibError(_logger, message);
                        lastWriteError = status;
                        lastWriteErrorTime = sw.ElapsedMilliseconds;
                    }
                }
                else if (data is WriteWakeupData wakeup)
                {
                    var status = Linlib.linWriteWakeup(_handle, wakeup.Count, wakeup.Interval);
                    if (status.HasError(_channel.Number, nameof(Linlib.linWriteWakeup), null, out var message)
                        && (status != lastWriteError || sw.ElapsedMilliseconds - lastWriteErrorTime > 2000))
                    {
                        Logging.LogLinlibError(_logger, message);
                        lastWriteError = status;
                        lastWriteErrorTime = sw.ElapsedMilliseconds;
                    }
                }
                else if (data is RequestMessageData request)
                {
                    var status = Linlib.linRequestMessage(_handle, request.Id);
                    if (status.HasError(_channel.Number, nameof(Linlib.linRequestMessage), null, out var message)
                        && (status != lastWriteError || sw.ElapsedMilliseconds - lastWriteErrorTime > 2000))
                    {
                        Logging.LogLinlibError(_logger, message);
                        lastWriteError = status;
                        lastWriteErrorTime = sw.ElapsedMilliseconds;
                    }
                }
                else if (data is UpdateMessageData update)
                {
                    var status = Linlib.linUpdateMessage(_handle, update.Id, update.Data, update.DataLength);
                    if (status.HasError(_channel.Number, nameof(Linlib.linUpdateMessage), null, out var message)
                        && (status != lastWriteError || sw.ElapsedMilliseconds - lastWriteErrorTime > 2000))
                    {
                        Logging.LogLinlibError(_logger, message);
                        lastWriteError = status;
                        lastWriteErrorTime = sw.ElapsedMilliseconds;
                    }
                }
                else if (data is ClearMessageData clear)
                {
                    var status = Linlib.linClearMessage(_handle, clear.Id);
                    if (status.HasError(_channel.Number, nameof(Linlib.linClearMessage), null, out var message)
                        && (status != lastWriteError || sw.ElapsedMilliseconds - lastWriteErrorTime > 2000))
                    {
                        Logging.LogLinlibError(_logger, message);
                        lastWriteError = status;
                        lastWriteErrorTime = sw.ElapsedMilliseconds;
                    }
                }
            }

            var scheduledMessageIndex = 0;
            // With no table or an empty table, scheduledMessage stays null and scheduling is off
            // for the whole run.
            var scheduledMessage = _scheduleTable?.Entries.Count > 0 ? _scheduleTable.Entries[scheduledMessageIndex] : null;
            // The first entry's Delay is used directly as the stopwatch time of the first request.
            var nextScheduledSendTimeMs = scheduledMessage?.Delay ?? 0.0;
            // One 8-byte buffer is reused for every linReadMessage call in this loop.
            var linData = new byte[8];

            while (!ct.IsCancellationRequested && _handle >= 0)
            {
                // Null when nothing is scheduled, so GetWaitTimeout falls back to the full poll
                // interval.
                var nextScheduledSendTime = _scheduleTable is null || scheduledMessage is null
                    ? (double?)null
                    : nextScheduledSendTimeMs;
                // An AutoResetEvent may carry a single signal for several enqueues, so once it
                // fires the whole queue is drained.
                if (_outputFrameExists?.WaitOne(GetWaitTimeout(nextScheduledSendTime, sw.ElapsedMilliseconds)) == true)
                {
                    while (!ct.IsCancellationRequested && _handle >= 0 && _outputQueue?.TryDequeue(out var data) == true)
                    {
                        ProcessOutputData(data);
                    }
                }

                var frameList = new List<LinFrame>();
                var linMessageInfo = new Linlib.LinMessageInfo();
                // Frames are read until the status is no longer linOK; linERR_NOMSG is the normal
                // end of a burst.
                var linStatus = Linlib.linReadMessage(_handle, out var id, linData, out var dlc, out var flags, linMessageInfo);

                while (linStatus == LinStatus.linOK && !ct.IsCancellationRequested && _handle >= 0)
                {
                    var timestamp = linMessageInfo.timestamp;
                    // A timestamp lower than the previous one counts as a wrap only once the
                    // stopwatch, in seconds, is within a few seconds of a full counter span past
                    // the current offset. An earlier backward step keeps the current offset.
                    if (latestTimestamp >= 0 && timestamp < latestTimestamp)
                    {
                        if (sw.Elapsed.TotalSeconds - upperTimestamp > 4294960.0)
                        {
                            upperTimestamp += 4294967296.0 / 1000.0;
                            _logger.LogDebug("Wrap-around: {latestTimestamp}; {time}; {upperTimestamp}", latestTimestamp, timestamp, upperTimestamp);
                        }
                    }

                    latestTimestamp = timestamp;
                    // The raw timestamp is divided by 1000, and the wrap offset is added on the
                    // same scale.
                    var time = timestamp / 1000.0 + upperTimestamp;

                    // The length is the dlc capped at 8, or 0 when any bit in 0xF0 of the flags is
                    // set. For example, dlc 4 with flags 0 gives 4, and dlc 4 with flags 0x10
                    // gives 0.
                    var dataLength = Math.Min(8, ((flags & 0xF0) == 0) ? dlc : 0);

                    var frame = new LinFrame(
                                _channel.Number, id, linData, dataLength, (LinFrameFlags)flags,
                                time,
                                saveMsgInfo ? linMessageInfo : null);

                    // The counters are updated under the same lock the periodic refresh uses to
                    // read them for rates.
                    lock (_channel.BusStatus.SyncObject)
                    {
                        if (frame.ErrorFrame)
                            _channel.BusStatus.ErrorFrameCounter++;

                        if (frame.Tx)
                            _channel.BusStatus.TxMessageCounter++;
                        else
                            _channel.BusStatus.RxMessageCounter++;
                    }

                    frameList.Add(frame);

                    // Each frame gets a new info object, because the frame may keep a reference to
                    // it when saveMsgInfo is set.
                    linMessageInfo = new Linlib.LinMessageInfo();
                    linStatus = Linlib.linReadMessage(_handle, out id, linData, out dlc, out flags, linMessageInfo);
                }

                if (frameList.Count > 0)
                {
                    // All frames from one pass go to the reader as one array; a pass with no
                    // frames enqueues nothing.
                    _inputQueue?.Enqueue(frameList.ToArray());
                }

                // linERR_NOMSG only means the device had no more frames; any other error is logged
                // once, and the flag is rearmed by the next clean pass.
                if (linStatus != LinStatus.linERR_NOMSG && linStatus.HasError(_channel.Number, nameof(Linlib.linReadMessage), null, out var message))
                {
                    if (!readErrorLogged)
                    {
                        Logging.LogLinlibError(_logger, message);
                        readErrorLogged = true;
                    }
                }
                else
                {
                    readErrorLogged = false;
                }

                // A scheduled request is sent once the stopwatch reaches its due time, then the
                // index moves on cyclically. The next due time is now plus the new entry's Delay,
                // so a late pass shifts later entries instead of catching up. For example, delays
                // [10, 20] give sends at about 10 and 30 ms, then entry 0 again at about 40.
                if (_scheduleTable is not null && scheduledMessage is not null && nextScheduledSendTimeMs <= sw.ElapsedMilliseconds)
                {
                    _logger.LogDebug($"{sw.ElapsedMilliseconds}");
                    linStatus = Linlib.linRequestMessage(_handle, scheduledMessage.Message.Id);
                    if (linStatus.HasError(_channel.Number, nameof(Linlib.linRequestMessage), null, out message))
                    {
                        if (linStatus != lastWriteError || sw.ElapsedMilliseconds - lastWriteErrorTime > 2000)
                        {
                            Logging.LogLinlibError(_logger, message);
                            lastWriteError = linStatus;
                            lastWriteErrorTime = sw.ElapsedMilliseconds;
                        }
                    }

                    scheduledMessageIndex++;
                    if (scheduledMessageIndex == _scheduleTable.Entries.Count)
                    {
                        scheduledMessageIndex = 0;
                    }

                    scheduledMessage = _scheduleTable.Entries[scheduledMessageIndex];
                    nextScheduledSendTimeMs = sw.ElapsedMilliseconds + scheduledMessage.Delay;
                }

                // Refreshes the shared status only when more than 2000 ms have passed since the
                // last refresh.
                if (lastBusStatusUpdate < 0 || sw.ElapsedMilliseconds - lastBusStatusUpdate > 2000)
                {
                    lock (_channel.BusStatus.SyncObject)
                    {
                        var now = sw.ElapsedMilliseconds;
                        // On the first refresh elapsed is 0, so rates are skipped until a second
                        // snapshot exists; a previous refresh recorded at exactly 0 ms also counts
                        // as none.
                        var elapsed = lastBusStatusUpdate > 0 ? now - lastBusStatusUpdate : default;

                        if (Canlib.canGetBusStatistics(_canHandle, out var stats) == Canlib.canStatus.canOK)
                        {
                            _channel.BusStatus.BusOnStatus = StatusLevel.Ok;
                            // The statistics value is divided by 100 and capped at 100; for
                            // example, 4550 gives 45.
                            _channel.BusStatus.BusLoad = stats.busLoad / 100;
                            if (_channel.BusStatus.BusLoad > 100) _channel.BusStatus.BusLoad = 100;
                        }
                        else
                        {
                            _channel.BusStatus.BusOnStatus = StatusLevel.None;
                            _channel.BusStatus.BusLoad = 0;
                        }

                        // This result overrides the BusOnStatus just set from the statistics call.
                        if (Canlib.canReadErrorCounters(_canHandle, out var txErrCounter, out var rxErrCounter, out var ovErrCounter) == Canlib.canStatus.canOK)
                        {
                            _channel.BusStatus.BusOnStatus = StatusLevel.Ok;
                            _channel.BusStatus.RxErrorCounter = rxErrCounter;
                            _channel.BusStatus.TxErrorCounter = txErrCounter;
                            _channel.BusStatus.OverrunErrorCounter = ovErrCounter;
                        }
                        else
                        {
                            _channel.BusStatus.BusOnStatus = StatusLevel.None;
                            _channel.BusStatus.RxErrorCounter = 0;
                            _channel.BusStatus.TxErrorCounter = 0;
                            _channel.BusStatus.OverrunErrorCounter = 0;
                        }

                        if (Canlib.canReadStatus(_canHandle, out var chipStatus) == Canlib.canStatus.canOK)
                        {
                            // Either error-passive or error-warning in the chip status raises the
                            // warning level; otherwise the level returns to None.
                            if ((chipStatus & (Canlib.canSTAT_ERROR_PASSIVE | Canlib.canSTAT_ERROR_WARNING)) != 0)
                            {
                                _channel.BusStatus.ErrorStatus = StatusLevel.Warning;
                            }
                            else
                            {
                                _channel.BusStatus.ErrorStatus = StatusLevel.None;
                            }
                        }

                        if (elapsed > 0)
                        {
                            // The rate is new messages times 1000 divided by the elapsed
                            // milliseconds, truncated to int. For example, 300 new received frames
                            // over 2500 ms gives 120 per second. Max guards against a counter that
                            // went down, for example after a reset.
                            var delta = Math.Max(0, _channel.BusStatus.RxMessageCounter - lastRxMsgCount);
                            _channel.BusStatus.RxMessagesPerSecond = (int)(1000 * delta / elapsed);

                            delta = Math.Max(0, _channel.BusStatus.TxMessageCounter - lastTxMsgCount);
                            _channel.BusStatus.TxMessagesPerSecond = (int)(1000 * delta / elapsed);

                            delta = Math.Max(0, _channel.BusStatus.ErrorFrameCounter - lastErrorFrameCount);
                            _channel.BusStatus.ErrorFramesPerSecond = (int)(1000 * delta / elapsed);

                            delta = Math.Max(0, _channel.BusStatus.OverrunCounter - lastOverrunCount);
                            _channel.BusStatus.OverrunsPerSecond = (int)(1000 * delta / elapsed);
                        }

                        _channel.BusStatus.OverrunStatus = overrunReported ? StatusLevel.Error : StatusLevel.Ok;

                        // Snapshots for the next interval's deltas; overrunReported is rearmed for
                        // the next interval.
                        lastRxMsgCount = _channel.BusStatus.RxMessageCounter;
                        lastTxMsgCount = _channel.BusStatus.TxMessageCounter;
                        lastErrorFrameCount = _channel.BusStatus.ErrorFrameCounter;
                        lastOverrunCount = _channel.BusStatus.OverrunCounter;
                        overrunReported = false;

                        lastBusStatusUpdate = now;
                    }

                    // The event is raised outside the lock, so handlers can take the status lock
                    // without blocking the worker.
                    _channel.RaiseStatusChanged();

                    // Asks the device for fresh statistics and chip status so the reads at the
                    // next refresh see recent values; the return codes are ignored.
                    _ = Canlib.canRequestBusStatistics(_canHandle);
                    _ = Canlib.canRequestChipStatus(_canHandle);
                }
            }

            // After cancellation, commands still queued are performed while the handle is open, so
            // writes queued just before Stop still go out.
            while (_handle >= 0 && _outputQueue?.TryDequeue(out var data) == true)
            {
                ProcessOutputData(data);
            }
        }
        catch (Exception)
        {
        }

        // Reached both on a normal exit and after an exception, which is swallowed without
        // logging.
        Logging.LogDebugMsg(_logger, "Input channel ProcessLoop has been stopped");
    }
}
