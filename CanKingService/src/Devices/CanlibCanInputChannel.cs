/*
 * Reads CAN frames from one Kvaser CANlib channel and keeps live bus statistics for it. Open turns
 * the channel's settings into open flags, bus parameters and driver options, and stores the
 * handle. BusOn registers a notification callback, goes on bus and starts a background reader
 * thread. That thread polls canReadWait, queues each frame and signals an event; ReadWait waits on
 * that event and takes the queued frames in batches. The reader thread and the callers share
 * _canBusStatus, always under its SyncObject lock. The expected order is Open, BusOn, ReadWait
 * calls, BusOff, then Close.
 */
using CanKingService.Data;
using CanKingService.Misc;
using CanKingService.Services;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using static Kvaser.CanLib.Canlib;

namespace CanKingService.Devices;

public sealed class CanlibCanInputChannel : IInputChannel
{
    private readonly CanlibCanChannel _canlibCanChannel;
    private readonly ILogger _logger;
    private readonly ITimestampService _timestampService;
    private readonly DeviceManager _deviceManager;
    private readonly CanBusStatusData _canBusStatus;
    /// <summary>
    /// CANlib handle. Int32.MinValue means no channel is open. canOpenChannel reports failure as a
    /// negative status, so every check treats a value below zero as closed.
    /// </summary>
    private int _handle = Int32.MinValue;
    /// <summary>
    /// These five fields are created together in Start and disposed and set to null in Stop, so
    /// they are non-null only while the reader thread exists.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private Thread? _thread;
    private ConcurrentQueue<CanFrameRecord>? _inputQueue;
    /// <summary>
    /// An auto-reset event, so a single signal can stand for many queued frames. ReadWait therefore
    /// takes everything in the queue after one wakeup.
    /// </summary>
    private AutoResetEvent? _queuedFrameExists;
    /// <summary>
    /// Set from the CANlib notify callback when a status notification arrives. The reader loop
    /// checks it without blocking.
    /// </summary>
    private AutoResetEvent? _statusChanged;

    public CanlibCanInputChannel(CanlibCanChannel canlibCanChannel, ILogger<CanlibCanInputChannel> logger,
        ITimestampService timestampService, DeviceManager deviceManager)
    {
        _canlibCanChannel = canlibCanChannel;
        _logger = logger;
        _timestampService = timestampService;
        _deviceManager = deviceManager;
        // Node id and name fall back to empty strings when the channel has no data flow node.
        // BusOn reads them again.
        _canBusStatus = new(_canlibCanChannel.DataFlowNode?.Identifier ?? String.Empty,
            _canlibCanChannel.DataFlowNode?.Name ?? String.Empty);
    }

    public bool IsStarted => _thread != null;

    public bool IsOpen => _handle >= 0;

    /// <summary>
    /// Asks the driver on every read rather than caching a value. It gives false when the channel
    /// is closed, when canReadStatus fails (the error is logged), or when the bus-off flag is set.
    /// </summary>
    public bool IsBusOn
    {
        get
        {
            if (!IsOpen)
                return false;
            Kvaser.CanLib.Canlib.canStatus status;
            long flags;
            status = canReadStatus(_handle, out flags);
            if (status.HasError(_canlibCanChannel.Number, "canReadStatus", null, out string errorText))
            {
                _logger.LogError(AppLogEvents.Error, "{error}", errorText);
                return false;
            }
            return !((flags & canSTAT_BUS_OFF) == canSTAT_BUS_OFF);
        }
    }

    /// <summary>
    /// Pushes the cleared status to the stream node at once, so consumers don't keep showing stale
    /// counters.
    /// </summary>
    public void ClearStatus()
    {
        _canBusStatus.Clear();
        _canlibCanChannel.DataFlowNode?.MeasurementManager.StreamNode.SendStatus(_canBusStatus);
    }

    /// <summary>
    /// Returns null when cancelled, when the channel stops, or on any exception, for example a wait
    /// on an event that Stop disposed in the meantime. It can return an empty array: a later Set
    /// may leave the event signalled after an earlier call already took those frames.
    /// </summary>
    public CanFrameRecord[]? ReadWait(CancellationToken cancellationToken = default)
    {
        try
        {
            // The 50 ms wait slices let the loop recheck cancellation and IsStarted, so a BusOff
            // ends a blocked caller within about one slice.
            while (!cancellationToken.IsCancellationRequested && IsStarted)
                if (_queuedFrameExists?.WaitOne(50) ?? false)
                {
                    // Takes frames until the queue is empty. Frames enqueued during this loop are
                    // included.
                    List<CanFrameRecord> frameList = [];
                    while (!cancellationToken.IsCancellationRequested && IsStarted)
                        if (_inputQueue?.TryDequeue(out var queuedFrame) ?? false)
                            frameList.Add(queuedFrame);
                        else
                            break;
                    return frameList.ToArray();
                }
        }
        catch (Exception)
        {
            return null;
        }
        return null;
    }

    /// <summary>
    /// Returns true only when the handle is open and, unless Acknowledge mode is set, its bus
    /// parameters are configured. A failure after canOpenChannel closes the handle before returning
    /// false. Failures of optional ioctls and of the time domain are only logged as warnings.
    /// </summary>
    public bool Open()
    {
        int optFlags = 0;
        // A virtual channel can be opened only if this flag allows it.
        if (_canlibCanChannel.IsVirtual)
            optFlags |= (int)canOPEN_ACCEPT_VIRTUAL;
        if (_canlibCanChannel.Settings.CanMode == Kvaser.CanKing.Protos.Measurement.CanMode.CanFd)
            optFlags |= (int)canOPEN_CAN_FD;
        else if (_canlibCanChannel.Settings.CanMode == Kvaser.CanKing.Protos.Measurement.CanMode.CanFdNonIso)
            optFlags |= (int)canOPEN_CAN_FD_NONISO;
        // ReadOnly requires init access. Acknowledge opens without init access and overrides
        // exclusivity. Echo opens exclusively.
        if (_canlibCanChannel.Settings.AccessMode == Kvaser.CanKing.Protos.Measurement.AccessMode.ReadOnly)
            optFlags |= (int)canOPEN_REQUIRE_INIT_ACCESS;
        else if (_canlibCanChannel.Settings.AccessMode == Kvaser.CanKing.Protos.Measurement.AccessMode.Acknowledge)
        {
            optFlags |= (int)canOPEN_NO_INIT_ACCESS;
            optFlags |= (int)canOPEN_OVERRIDE_EXCLUSIVE;
        }
        else if (_canlibCanChannel.Settings.AccessMode == Kvaser.CanKing.Protos.Measurement.AccessMode.Echo)
            optFlags |= (int)canOPEN_EXCLUSIVE;
        Kvaser.CanLib.Canlib.canStatus status = Kvaser.CanLib.Canlib.canStatus.canOK;
        string errorText = String.Empty;
        // Gives a handle of zero or more on success, or a negative canStatus code on failure.
        int handle = canOpenChannel(_canlibCanChannel.Number, optFlags);
        if (handle < 0)
        {
            status = (Kvaser.CanLib.Canlib.canStatus)handle;
            if (status.HasError(_canlibCanChannel.Number, "canOpenChannel", null, out errorText))
                _logger.LogError(AppLogEvents.Error, "{error}", errorText);
            return false;
        }
        // canIoCtl takes its argument as a boxed object by reference, so the value is boxed as
        // UInt32. A value of 1 turns on local transmit acknowledgements.
        unchecked
        {
            object parameter;
            parameter = (UInt32)1;
            status = canIoCtl(handle, canIOCTL_SET_LOCAL_TXACK, ref parameter);
        }
        if (status.HasError(_canlibCanChannel.Number, "canIoCtl", "canIOCTL_SET_LOCAL_TXACK", out errorText))
            _logger.LogWarning(AppLogEvents.Warning, "{error}", errorText);

        // Silent mode stops the driver from sending on the bus. If this cannot be set, the open is
        // abandoned and the handle closed.
        if (_canlibCanChannel.Settings.SilentMode)
        {
            status = canSetBusOutputControl(handle, canDRIVER_SILENT);
            if (status.HasError(_canlibCanChannel.Number, "canSetBusOutputControl", "canDRIVER_SILENT", out errorText))
            {
                _logger.LogError(AppLogEvents.Error, "{error}", errorText);
                canClose(handle);
                return false;
            }
        }

        // An Acknowledge-mode channel was opened without init access, so it leaves the bus
        // parameters as they are.
        if (_canlibCanChannel.Settings.AccessMode != Kvaser.CanKing.Protos.Measurement.AccessMode.Acknowledge)
        {
            if (_canlibCanChannel.Settings.CanMode == Kvaser.CanKing.Protos.Measurement.CanMode.Can)
            {
                // If any timing field is zero, BitRate is taken as a frequency and mapped to a
                // predefined CANlib bitrate constant. Otherwise the bitrate and all four timing
                // fields are passed as given. For example, TimeSegment1 = 0 selects the constant
                // path.
                int bitrate = _canlibCanChannel.Settings.BusSpeed.TimeSegment1 == 0 || _canlibCanChannel.Settings.BusSpeed.TimeSegment2 == 0 || _canlibCanChannel.Settings.BusSpeed.SyncJumpWidth == 0 || _canlibCanChannel.Settings.BusSpeed.NumberOfSamplePoints == 0
                    ? CanlibCanChannel.GetBitRateConstFromFreq(_canlibCanChannel.Settings.BusSpeed.BitRate)
                    : _canlibCanChannel.Settings.BusSpeed.BitRate;
                status = canSetBusParams(handle, bitrate, _canlibCanChannel.Settings.BusSpeed.TimeSegment1,
                    _canlibCanChannel.Settings.BusSpeed.TimeSegment2, _canlibCanChannel.Settings.BusSpeed.SyncJumpWidth,
                    _canlibCanChannel.Settings.BusSpeed.NumberOfSamplePoints);
                if (status.HasError(_canlibCanChannel.Number, "canSetBusParams", null, out errorText))
                {
                    _logger.LogError(AppLogEvents.Error, "{error}", errorText);
                    canClose(handle);
                    return false;
                }
            }
            else
            {
                // For CAN FD the arbitration phase is mapped through the FD constant table.
                int bitrate = _canlibCanChannel.Settings.BusSpeed.TimeSegment1 == 0 || _canlibCanChannel.Settings.BusSpeed.TimeSegment2 == 0 || _canlibCanChannel.Settings.BusSpeed.SyncJumpWidth == 0 || _canlibCanChannel.Settings.BusSpeed.NumberOfSamplePoints == 0
                    ? CanlibCanChannel.GetBitRateConstFromFreqFD(_canlibCanChannel.Settings.BusSpeed.BitRate)
                    : _canlibCanChannel.Settings.BusSpeed.BitRate;
                status = canSetBusParams(handle, bitrate, _canlibCanChannel.Settings.BusSpeed.TimeSegment1,
                    _canlibCanChannel.Settings.BusSpeed.TimeSegment2, _canlibCanChannel.Settings.BusSpeed.SyncJumpWidth,
                    _canlibCanChannel.Settings.BusSpeed.NumberOfSamplePoints);
                if (status.HasError(_canlibCanChannel.Number, "canSetBusParams", null, out errorText))
                {
                    _logger.LogError(AppLogEvents.Error, "{error}", errorText);
                    canClose(handle);
                    return false;
                }
                // The data-phase check leaves out the sample-point count because canSetBusParamsFd
                // takes none.
                bitrate = _canlibCanChannel.Settings.BusSpeedDataPhase.TimeSegment1 == 0 || _canlibCanChannel.Settings.BusSpeedDataPhase.TimeSegment2 == 0 || _canlibCanChannel.Settings.BusSpeedDataPhase.SyncJumpWidth == 0
                    ? CanlibCanChannel.GetBitRateConstFromFreqFD(_canlibCanChannel.Settings.BusSpeedDataPhase.BitRate)
                    : _canlibCanChannel.Settings.BusSpeedDataPhase.BitRate;
                status = canSetBusParamsFd(handle, bitrate, _canlibCanChannel.Settings.BusSpeedDataPhase.TimeSegment1,
                    _canlibCanChannel.Settings.BusSpeedDataPhase.TimeSegment2, _canlibCanChannel.Settings.BusSpeedDataPhase.SyncJumpWidth);
                if (status.HasError(_canlibCanChannel.Number, "canSetBusParamsFd", null, out errorText))
                {
                    _logger.LogError(AppLogEvents.Error, "{error}", errorText);
                    canClose(handle);
                    return false;
                }
            }
        }

        // Adding the handle to the shared time domain lets its timestamps be compared with those
        // of the domain's other handles. A failure only warns.
        if (_timestampService.Handle != null)
        {
            status = kvTimeDomainAddHandle(_timestampService.Handle, handle);
            if (status.HasError(_canlibCanChannel.Number, "kvTimeDomainAddHandle", null, out errorText))
                _logger.LogWarning(AppLogEvents.Warning, "{error}", errorText);
        }

        unchecked
        {
            object parameter;
            // Passes 1 (auto reset of the bus-on time) when there is no time domain, and 0 when
            // the handle joined one.
            parameter = (UInt32)(_timestampService.Handle == null ? 1 : 0);
            status = canIoCtl(handle, canIOCTL_SET_BUSON_TIME_AUTO_RESET, ref parameter);
        }
        if (status.HasError(_canlibCanChannel.Number, "canIoCtl", "canIOCTL_SET_BUSON_TIME_AUTO_RESET", out errorText))
            _logger.LogWarning(AppLogEvents.Warning, "{error}", errorText);

        unchecked
        {
            object parameter;
            parameter = (UInt32)1;
            // A timer scale of 1 gives timestamps in microseconds. ProcessLoop depends on this
            // when it divides by 1,000,000 to get seconds.
            status = canIoCtl(handle, canIOCTL_SET_TIMER_SCALE, ref parameter);
        }
        if (status.HasError(_canlibCanChannel.Number, "canIoCtl", "canIOCTL_SET_TIMER_SCALE", out errorText))
            _logger.LogWarning(AppLogEvents.Warning, "{error}", errorText);

        // The handle is published only after every required step succeeded, so IsOpen never
        // reports a half-configured channel.
        _handle = handle;
        return true;
    }

    /// <summary>
    /// Does nothing when the channel is already closed. The handle is reset even if canClose fails.
    /// Close does not stop the reader thread; the loop exits on its next pass once _handle is below
    /// zero, but only BusOff disposes the thread's events and queue.
    /// </summary>
    public void Close()
    {
        if (_handle < 0)
            return;
        Kvaser.CanLib.Canlib.canStatus status = Kvaser.CanLib.Canlib.canStatus.canOK;
        string errorText = String.Empty;
        if (_timestampService.Handle != null)
        {
            status = kvTimeDomainRemoveHandle(_timestampService.Handle, _handle);
            if (status.HasError(_canlibCanChannel.Number, "kvTimeDomainRemoveHandle", null, out errorText))
                _logger.LogWarning(AppLogEvents.Warning, "{error}", errorText);
        }
        status = canClose(_handle);
        if (status.HasError(_canlibCanChannel.Number, "canClose", null, out errorText))
            _logger.LogError(AppLogEvents.Error, "{error}", errorText);
        _handle = Int32.MinValue;
    }

    /// <summary>
    /// The callback is registered before canBusOn, with the handle as its context. If either call
    /// fails, BusOn returns false and no reader thread starts.
    /// </summary>
    public bool BusOn()
    {
        if (_handle < 0)
            return false;
        Kvaser.CanLib.Canlib.canStatus status = Kvaser.CanLib.Canlib.canStatus.canOK;
        string errorText = String.Empty;
        _canBusStatus.Clear();
        status = kvSetNotifyCallback(_handle, CanlibEventHandler, (IntPtr)_handle, canNOTIFY_STATUS | canNOTIFY_BUSONOFF | canNOTIFY_REMOVED);
        if (status.HasError(_canlibCanChannel.Number, "kvSetNotifyCallback", null, out errorText))
        {
            _logger.LogError(AppLogEvents.Error, "{error}", errorText);
            return false;
        }
        status = canBusOn(_handle);
        if (status.HasError(_canlibCanChannel.Number, "canBusOn", null, out errorText))
        {
            _logger.LogError(AppLogEvents.Error, "{error}", errorText);
            return false;
        }
        // Locked because the reader thread and the callback path touch the same status object.
        lock (_canBusStatus.SyncObject)
        {
            _canBusStatus.NodeId = _canlibCanChannel.DataFlowNode?.Identifier ?? String.Empty;
            _canBusStatus.NodeName = _canlibCanChannel.DataFlowNode?.Name ?? String.Empty;
            _canBusStatus.BusOnStatus = StatusLevel.Ok;
            _canBusStatus.ErrorStatus = StatusLevel.None;
            _canBusStatus.OverrunStatus = StatusLevel.None;
        }
        // If the thread is already running, Start only empties the queue and resets the event.
        return Start();
    }

    /// <summary>
    /// Stop runs first, so the reader thread is gone before the notify callback is removed and the
    /// channel goes off bus. Stop runs even when the handle is closed.
    /// </summary>
    public void BusOff()
    {
        Stop();
        if (_handle < 0)
            return;
        Kvaser.CanLib.Canlib.canStatus status = Kvaser.CanLib.Canlib.canStatus.canOK;
        string errorText = String.Empty;
        status = kvSetNotifyCallback(_handle, null, IntPtr.Zero, 0);
        if (status.HasError(_canlibCanChannel.Number, "kvSetNotifyCallback", null, out errorText))
            _logger.LogWarning(AppLogEvents.Warning, "{error}", errorText);
        status = canBusOff(_handle);
        if (status.HasError(_canlibCanChannel.Number, "canBusOff", null, out errorText))
            _logger.LogError(AppLogEvents.Error, "{error}", errorText);
        // Resets the status levels and bus load, then sends the status once, so consumers see the
        // channel as off bus.
        lock (_canBusStatus.SyncObject)
        {
            _canBusStatus.BusOnStatus = StatusLevel.None;
            _canBusStatus.ErrorStatus = StatusLevel.None;
            _canBusStatus.OverrunStatus = StatusLevel.None;
            _canBusStatus.BusLoad = 0;
        }
        _canlibCanChannel.DataFlowNode?.MeasurementManager.StreamNode.SendStatus(_canBusStatus);
    }

    /// <summary>
    /// When already started, Start clears pending frames and resets the frame signal instead of
    /// creating a second thread. This keeps one reader per channel.
    /// </summary>
    private bool Start()
    {
        if (IsStarted)
        {
            _inputQueue?.Clear();
            _queuedFrameExists?.Reset();
            return true;
        }
        _inputQueue = new();
        _queuedFrameExists = new(false);
        _statusChanged = new(false);
        _cancellationTokenSource = new();
        // Background, so the thread does not keep the process alive. Above-normal priority helps
        // it keep up with the 50 ms read polls.
        _thread = new(new ParameterizedThreadStart(ProcessLoop))
        {
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start(_cancellationTokenSource.Token);
        _logger.LogDebug("Input channel has been started");
        return true;
    }

    private void Stop()
    {
        if (IsStarted)
        {
            _cancellationTokenSource?.Cancel();
            // Waits at most 500 ms for the loop to notice cancellation. Its 50 ms read timeout
            // normally lets it exit well within that.
            _thread?.Join(TimeSpan.FromMilliseconds(500));
            _thread = null;
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            _inputQueue?.Clear();
            _inputQueue = null;
            _queuedFrameExists?.Dispose();
            _queuedFrameExists = null;
            _statusChanged?.Dispose();
            _statusChanged = null;
            _logger.LogDebug("Input channel has been stopped");
        }
    }

    /// <summary>
    /// Runs on the reader thread. Each pass reads one frame or times out after 50 ms, then either
    /// handles a pending status notification or, if due, refreshes the statistics. Any exception
    /// ends the loop quietly.
    /// </summary>
    private void ProcessLoop(object? state)
    {
        CancellationToken cancellationToken;
        // The state must be the CancellationToken passed by Start; with anything else the thread
        // exits at once.
        if (state is CancellationToken token)
            cancellationToken = token;
        else
            return;
        if (_handle < 0)
            return;
        Kvaser.CanLib.Canlib.canStatus status;
        try
        {
            double wraparoundOffset = 0.0;
            long lastTimestamp = -1;
            bool readError = false;

            // A previousTime of -1 means no statistics refresh has run yet, which makes the first
            // refresh happen on the first pass.
            double previousTime = -1;
            int previousRxMessageCounter = 0;
            int previousTxMessageCounter = 0;
            int previousErrorFrameCounter = 0;
            int previousOverrunCounter = 0;
            bool overrun = false;
            while (!cancellationToken.IsCancellationRequested && _handle >= 0)
            {
                // A new 64-byte buffer for each read, the largest CAN FD payload. The array is
                // handed to the frame record, so it is not reused.
                byte[] data = new byte[64];
                status = canReadWait(_handle, out int id, data, out int dataLength, out int flags, out long timestamp, 50);
                if (status == Kvaser.CanLib.Canlib.canStatus.canOK)
                {
                    // A drop of more than 1,000,000 µs (1 s) counts as the 32-bit microsecond
                    // counter wrapping, and 4294.967296 s (2^32 µs) is added. Example: last =
                    // 4294900000, now = 100000 gives time = 0.1 + 4294.967296 s. Smaller backward
                    // steps are treated as jitter.
                    if (lastTimestamp >= 0L && timestamp < lastTimestamp && lastTimestamp - timestamp > 1000000L)
                    {
                        wraparoundOffset += 4294.967296;
                        _logger.LogDebug("Wrap-around: {latestTimestamp}; {time}; {upperTimestamp}",
                            lastTimestamp, timestamp, wraparoundOffset);
                    }
                    lastTimestamp = timestamp;
                    // Example: timestamp 2500000 with no wraparound gives 2.5 s.
                    double time = (double)timestamp / 1000000.0 + wraparoundOffset;
                    var frame = new CanFrameRecord(id, _canlibCanChannel.Number, _canlibCanChannel.SourceNodeIdentifier,
                        _canlibCanChannel.SourceNodeName, data, dataLength,
                        Array.IndexOf(CanFrameRecord.ValidDataLengths, dataLength),
                        flags, time);
                    // Counters are updated under the lock because the statistics refresh and
                    // BusOff read and reset them. The overrun flag stays set until the next
                    // refresh.
                    lock (_canBusStatus.SyncObject)
                    {
                        if (frame.ErrorFrame)
                            _canBusStatus.ErrorFrameCounter++;
                        if (frame.Tx)
                            _canBusStatus.TxMessageCounter++;
                        else
                            _canBusStatus.RxMessageCounter++;
                        if (frame.Overrun)
                        {
                            _canBusStatus.OverrunCounter++;
                            overrun = true;
                        }
                    }
                    // Enqueue comes before Set, so a woken ReadWait always finds the frame.
                    _inputQueue?.Enqueue(frame);
                    _queuedFrameExists?.Set();
                    readError = false;
                }
                else if (status != Kvaser.CanLib.Canlib.canStatus.canERR_NOMSG && status.HasError(_canlibCanChannel.Number, "canReadWait", null, out string errorText))
                {
                    // canERR_NOMSG is only the read timeout. Other errors are logged once per run
                    // of failures, and the flag resets after a successful or empty read.
                    if (!readError)
                    {
                        _logger.LogError(AppLogEvents.Error, "{error}", errorText);
                        readError = true;
                    }
                }
                else
                    readError = false;

                if (_statusChanged?.WaitOne(0) ?? false)
                {
                    // WaitOne(0) consumes the notification. Error-passive or error-warning flags
                    // turn ErrorStatus into Warning. On such a pass the periodic refresh is
                    // skipped.
                    status = canReadStatus(_handle, out long statusFlags);
                    if (status == Kvaser.CanLib.Canlib.canStatus.canOK)
                    {
                        lock (_canBusStatus.SyncObject)
                            if ((statusFlags & (canSTAT_ERROR_PASSIVE | canSTAT_ERROR_WARNING)) != 0)
                                _canBusStatus.ErrorStatus = StatusLevel.Warning;
                            else
                                _canBusStatus.ErrorStatus = StatusLevel.None;
                    }
                }
                else if (previousTime < 0 || _timestampService.ElapsedMilliseconds - previousTime > 2000.0)
                {
                    // Runs on the first pass and then once more than 2000 of the timestamp
                    // service's elapsed milliseconds have passed since the last refresh.
                    lock (_canBusStatus.SyncObject)
                    {
                        double time = _timestampService.ElapsedMilliseconds;
                        // On the first refresh there is no interval, so timeDiff is 0 and the
                        // per-second rates keep their old values.
                        double timeDiff = previousTime > 0 ? time - previousTime : 0;
                        canBusStatistics busStatistics;
                        status = canGetBusStatistics(_handle, out busStatistics);
                        if (status == Kvaser.CanLib.Canlib.canStatus.canOK)
                        {
                            _canBusStatus.BusOnStatus = StatusLevel.Ok;
                            // CANlib reports bus load in hundredths of a percent. Integer division
                            // gives whole percent: 4567 becomes 45. Values above 100 are capped.
                            _canBusStatus.BusLoad = busStatistics.busLoad / 100;
                            if (_canBusStatus.BusLoad > 100)
                                _canBusStatus.BusLoad = 100;
                        }
                        else
                        {
                            _canBusStatus.BusOnStatus = StatusLevel.None;
                            _canBusStatus.BusLoad = 0;
                        }
                        int txErrorCounter;
                        int rxErrorCounter;
                        int overrunErrorCounter;
                        // A successful read also marks the bus as on. A failed read zeroes the
                        // three error counters.
                        status = canReadErrorCounters(_handle, out txErrorCounter, out rxErrorCounter, 
                            out overrunErrorCounter);
                        if (status == Kvaser.CanLib.Canlib.canStatus.canOK)
                        {
                            _canBusStatus.BusOnStatus = StatusLevel.Ok;
                            _canBusStatus.RxErrorCounter = rxErrorCounter;
                            _canBusStatus.TxErrorCounter = txErrorCounter;
                            _canBusStatus.OverrunErrorCounter = overrunErrorCounter;
                        }
                        else
                        {
                            _canBusStatus.BusOnStatus = StatusLevel.None;
                            _canBusStatus.RxErrorCounter = 0;
                            _canBusStatus.TxErrorCounter = 0;
                            _canBusStatus.OverrunErrorCounter = 0;
                        }
                        if (timeDiff > 0)
                        {
                            // Rate = 1000 × new frames ÷ interval ms. Example: 500 new Rx frames
                            // over 2500 ms gives 200 per second. Math.Max makes a counter that
                            // fell below its previous value give 0 rather than a negative rate.
                            int diff = Math.Max(0, _canBusStatus.RxMessageCounter - previousRxMessageCounter);
                            _canBusStatus.RxMessagesPerSecond = (int)(1000 * diff / timeDiff);
                            diff = Math.Max(0, _canBusStatus.TxMessageCounter - previousTxMessageCounter);
                            _canBusStatus.TxMessagesPerSecond = (int)(1000 * diff / timeDiff);
                            diff = Math.Max(0, _canBusStatus.ErrorFrameCounter - previousErrorFrameCounter);
                            _canBusStatus.ErrorFramesPerSecond = (int)(1000 * diff / timeDiff);
                            diff = Math.Max(0, _canBusStatus.OverrunCounter - previousOverrunCounter);
                            _canBusStatus.OverrunsPerSecond = (int)(1000 * diff / timeDiff);
                        }
                        // Overrun shows as Warning if any overrun was seen since the last refresh,
                        // and then the flag is cleared.
                        _canBusStatus.OverrunStatus = overrun ? StatusLevel.Warning : StatusLevel.None;
                        previousRxMessageCounter = _canBusStatus.RxMessageCounter;
                        previousTxMessageCounter = _canBusStatus.TxMessageCounter;
                        previousErrorFrameCounter = _canBusStatus.ErrorFrameCounter;
                        previousOverrunCounter = _canBusStatus.OverrunCounter;
                        overrun = false;
                        previousTime = time;
                    }
                    // Sent outside the lock. The two request calls ask the device for fresh
                    // statistics and chip status, which the next refresh reads.
                    _canlibCanChannel.DataFlowNode?.MeasurementManager.StreamNode.SendStatus(_canBusStatus);
                    canRequestBusStatistics(_handle);
                    canRequestChipStatus(_handle);
                }
            }
        }
        catch (Exception)
        {
        }
        // Logged when the loop ends for any reason: cancellation, a closed handle, a bad state
        // argument or an exception.
        _logger.LogDebug("Input channel ProcessLoop has been stopped");
    }

    /// <summary>
    /// Called by CANlib on its own thread, so it only signals events or starts tasks.
    /// </summary>
    private void CanlibEventHandler(int handle, IntPtr context, int notifyEvent)
    {
        switch (notifyEvent)
        {
            // Only sets the event. The reader thread does the status read on its next pass.
            case canNOTIFY_STATUS:
                _statusChanged?.Set();
                break;
            case canNOTIFY_REMOVED:
                _logger.LogDebug("The device has been removed");
                // Closing the channel and refreshing the device list run on a thread-pool task,
                // off the callback thread. Exceptions from that task are logged.
                Misc.TaskExtensions.LogUnhandledExceptions(Task.Run(() =>
                {
                    _canlibCanChannel.Close();
                    _deviceManager.Refresh();
                }), _logger);
                break;
            // Bus on/off and any other notifications are ignored. The periodic refresh reports bus
            // state instead.
            case canNOTIFY_BUSONOFF:
            default:
                break;
        }
    }
}
