/*
 * Receives CAN frames from one channel through canlib on a dedicated background thread and keeps
 * the channel's shared bus status current. Open obtains and configures a canlib handle, and BusOn
 * puts the bus on and starts the reader thread. That thread batches received frames into an input
 * queue, which ReadWaitAsync callers await. About every two seconds the same thread polls bus
 * statistics, error counters and chip status into _canChannel.BusStatus under its SyncObject, then
 * raises a status-changed notification. Calls go Open, BusOn, then BusOff and Close; BusOff and
 * Close both stop the thread before they touch the handle.
 */
using System;
using System.Collections.Generic;
using Kvaser.CanLib;
using Microsoft.Extensions.Logging;
using static Kvaser.CanLib.Canlib;

namespace Kvaser.Sdk.Can;

/// <summary>
/// Manages the input channel for Canlib. Responsible for retrieving frames from the CAN bus.
/// </summary>
internal sealed class CanInputChannel : ICanInputChannel
{
    private readonly ILogger<CanInputChannel> _logger;

    /// <summary>
    /// Supplies the channel number and virtual flag used when opening, and the BusStatus that this
    /// class and its reader thread update under BusStatus.SyncObject.
    /// </summary>
    private readonly CanChannel _canChannel;
    /// <summary>
    /// Created by Start and cancelled and disposed by Stop; its token is what ends ProcessLoop.
    /// </summary>
    private System.Threading.CancellationTokenSource _cancellationTokenSource;
    private System.Threading.Thread _thread;
    /// <summary>
    /// Replaced by a new queue on every fresh Start and set to null by Stop, so ReadWaitAsync
    /// returns null whenever the channel is not started.
    /// </summary>
    private InputFrameQueue<CanFrame> _inputQueue;
    /// <summary>
    /// Canlib handle, or Int32.MinValue while closed; every guard treats any negative value as "no
    /// handle", which is also how IsOpen is derived.
    /// </summary>
    private int _handle;

    /// <summary>
    /// Reads the next message that is received in the CAN driver’s buffer for this handle (or waits for a message until the specified timeout is reached).
    /// </summary>
    /// <param name="hnd">The handle of an open CAN circuit.</param>
    /// <param name="id">Contains the message identifier upon return.</param>
    /// <param name="msg">A pointer to a buffer that will contain the message upon return.</param>
    /// <param name="dlc">Contains the data length code upon return.</param>
    /// <param name="flag">Contains the message flags upon return.</param>
    /// <param name="time">Contains the message time value upon return.</param>
    /// <returns>
    /// A status code: <see cref="Canlib.canStatus.canOK"/> on success, <see cref="Canlib.canStatus.canERR_NOMSG"/> if no message was retrieved, otherwise a negative error code.
    /// </returns>
    [System.Runtime.InteropServices.DllImport("canlib32", EntryPoint = "canReadWait")]
    public static extern canStatus canReadWait(int hnd, out System.Runtime.InteropServices.CLong id, IntPtr msg, out uint dlc, out uint flag, out System.Runtime.InteropServices.CULong time, System.Runtime.InteropServices.CULong timeout);

    /// <summary>
    /// Retrieves a Kvaser CAN message from a receive buffer.
    /// </summary>
    /// <param name="hnde">The handle of an open CAN circuit.</param>
    /// <param name="id">Contains the message identifier upon return.</param>
    /// <param name="msg">A pointer to a buffer that will contain the message upon return.</param>
    /// <param name="dlc">Contains the data length code upon return.</param>
    /// <param name="flag">Contains the message flags upon return.</param>
    /// <param name="time">Contains the message time value upon return.</param>
    /// <returns>
    /// A status code: <see cref="Canlib.canStatus.canOK"/> on success, <see cref="Canlib.canStatus.canERR_NOMSG"/> if no message was retrieved, otherwise a negative error code.
    /// </returns>
    [System.Runtime.InteropServices.DllImport("canlib32", EntryPoint = "canRead")]
    public static extern canStatus canRead(int hnde, out System.Runtime.InteropServices.CLong id, IntPtr msg, out uint dlc, out uint flag, out System.Runtime.InteropServices.CULong time);

    public CanInputChannel(CanChannel canChannel)
    {
        _logger = Logging.LoggerFactory.CreateLogger<CanInputChannel>();
        _canChannel = canChannel;

        // The channel starts closed; Open assigns a real handle only after all mandatory setup
        // steps succeed.
        _handle = Int32.MinValue;
    }

    /// <summary>
    /// The thread reference doubles as the started flag: Start sets it and Stop clears it.
    /// </summary>
    public bool IsStarted => _thread != null;
    public bool IsOpen => _handle >= 0;
    /// <summary>
    /// Set true by BusOn and false by BusOff, and rewritten by the reader thread from canReadStatus
    /// on each statistics pass.
    /// </summary>
    public bool IsBusOn { get; private set; }

    /// <summary>
    /// Captures the current queue once so the predicate can tell whether Stop or a fresh Start has
    /// since replaced it; the wait continues only while the channel is started and that same queue
    /// is still current. With no queue the result is an already completed null array, not an empty
    /// one.
    /// </summary>
    public System.Threading.Tasks.ValueTask<CanFrame[]> ReadWaitAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var inputQueue = _inputQueue;

        return inputQueue is not null
            ? inputQueue.ReadWaitAsync(() => IsStarted && ReferenceEquals(_inputQueue, inputQueue), cancellationToken)
            : System.Threading.Tasks.ValueTask.FromResult<CanFrame[]>(null);
    }

    /// <summary>
    /// Returns true only when a handle was opened and, where they apply, the bus timing parameters
    /// were accepted; each failure after canOpenChannel closes the handle again, so a false return
    /// leaves IsOpen false. A null silentMode counts as false.
    /// </summary>
    public bool Open(CanMode canMode, CanAccessMode canAccessMode, CanBusTimingConfiguration busConfig, bool? silentMode = false, object timeDomain = null)
    {
        CanBusTimingParams selectedNominal;

        // CAN XL modes are rejected before any canlib call is made.
        if (canMode == CanMode.CanXl || canMode == CanMode.CanXlOnly)
        {
            Logging.LogErrorMsg(_logger, "Cannot open CAN input channel: CAN XL is not supported in canlib.");
            return false;
        }

        selectedNominal = busConfig.Nominal;
        var nominalTimingTq = selectedNominal.BusParamsTq;
        // Nominal tq parameters are required in every access mode, including monitor mode, where
        // they are never applied, because this check runs before the access-mode branch.
        if (!nominalTimingTq.HasValue)
        {
            Logging.LogErrorMsg(_logger, "Cannot open CAN input channel: busConfig must include nominal bus params tq.");
            return false;
        }

        var flags = 0;
        if (_canChannel.IsVirtual)
        {
            flags |= Canlib.canOPEN_ACCEPT_VIRTUAL;
        }

        // Plain Can mode adds no mode flag; only the two FD modes add one.
        switch (canMode)
        {
            case CanMode.CanFd:
                flags |= Canlib.canOPEN_CAN_FD;
                break;
            case CanMode.CanFdNoniso:
                flags |= Canlib.canOPEN_CAN_FD_NONISO;
                break;
        }

        switch (canAccessMode)
        {
            case CanAccessMode.InitAccess:
                flags |= Canlib.canOPEN_REQUIRE_INIT_ACCESS;
                break;
            // Monitor mode has no init access; this is also why bus parameters are skipped further
            // down.
            case CanAccessMode.NoInitAccess:            // Monitor mode
                flags |= Canlib.canOPEN_NO_INIT_ACCESS;
                flags |= Canlib.canOPEN_OVERRIDE_EXCLUSIVE;
                break;
            case CanAccessMode.ExclusiveAccess:
                flags |= Canlib.canOPEN_EXCLUSIVE;
                break;
        }

        var status = canStatus.canOK;
        var message = String.Empty;

        // canOpenChannel returns either a handle of zero or more or a negative canStatus code.
        var handle = canOpenChannel(_canChannel.Number, flags);

        if (handle < 0)
        {
            // The negative handle is itself the error status, cast so HasError can format it.
            status = (canStatus)handle;
            if (status.HasError(_canChannel.Number, $"{nameof(canOpenChannel)}", null, out message))
            {
                Logging.LogCanlibError(_logger, message);
            }

            return false;
        }

        // A failure to set this option is only logged as a warning, and opening continues.
        object ioctlValue = (uint)1;
        status = canIoCtl(handle, Canlib.canIOCTL_SET_LOCAL_TXACK, ref ioctlValue);
        if (status.HasError(_canChannel.Number, $"{nameof(canIoCtl)}", "canIOCTL_SET_LOCAL_TXACK", out message))
        {
            Logging.LogCanlibWarning(_logger, message);
        }

        // Silent output is mandatory when requested: if it cannot be set, the handle is closed and
        // Open fails, whereas failing to set normal output only warns.
        if (silentMode.GetValueOrDefault())
        {
            status = canSetBusOutputControl(handle, Canlib.canDRIVER_SILENT);
            if (status.HasError(_canChannel.Number, $"{nameof(canSetBusOutputControl)}", $"{nameof(Canlib.canDRIVER_SILENT)}", out message))
            {
                Logging.LogCanlibError(_logger, message);
                canClose(handle);
                return false;
            }
        }
        else
        {
            status = canSetBusOutputControl(handle, Canlib.canDRIVER_NORMAL);
            if (status.HasError(_canChannel.Number, $"{nameof(canSetBusOutputControl)}", $"{nameof(Canlib.canDRIVER_NORMAL)}", out message))
            {
                Logging.LogCanlibWarning(_logger, message);
            }
        }

        // Timing is written only with init access; in monitor mode the handle keeps whatever
        // timing the channel already has.
        if (canAccessMode != CanAccessMode.NoInitAccess)
        {
            // Set the selected bus timing parameters.
            if (canMode == CanMode.Can)
            {
                // The tq form is tried first; the segment form below is only a fallback when it
                // does not return canOK.
                status = canSetBusParamsTq(handle, nominalTimingTq.Value);

                if (status != canStatus.canOK)
                {
                    // The tq layout is converted to segments: tseg1 is prop + phase1 and tseg2 is
                    // phase2. For example, prop 5, phase1 8 and phase2 2 give tseg1 13 and tseg2
                    // 2, with sjw carried over and 1 as the last argument.
                    var tseg1 = nominalTimingTq.Value.prop + nominalTimingTq.Value.phase1;
                    var tseg2 = nominalTimingTq.Value.phase2;
                    status = canSetBusParams(handle, selectedNominal.Bitrate, tseg1, tseg2, nominalTimingTq.Value.sjw, 1);
                }

                // This check sees the fallback's status when the fallback ran, so Open fails only
                // if both attempts failed.
                if (status.HasError(_canChannel.Number, $"{nameof(canSetBusParamsTq)}", null, out message))
                {
                    Logging.LogCanlibError(_logger, message);
                    canClose(handle);
                    return false;
                }
            }
            else
            {
                // Without FD timing in busConfig, the data phase copies the nominal tq, prescaler
                // and sjw with prop folded into phase1 and prop set to 0. Nominal prop 5, phase1
                // 8, phase2 2 becomes phase1 13, phase2 2, prop 0, which gives the same bit time.
                var fdTimingTq = busConfig.FD?.BusParamsTq ?? new kvBusParamsTq
                {
                    tq = nominalTimingTq.Value.tq,
                    phase1 = nominalTimingTq.Value.prop + nominalTimingTq.Value.phase1,
                    phase2 = nominalTimingTq.Value.phase2,
                    sjw = nominalTimingTq.Value.sjw,
                    prescaler = nominalTimingTq.Value.prescaler,
                    prop = 0
                };

                status = canSetBusParamsFdTq(handle, nominalTimingTq.Value, fdTimingTq);

                // The fallback sets the nominal phase in segment form first. Only if that succeeds
                // does it set the data phase, using the FD bitrate, or the nominal bitrate when
                // busConfig has no FD entry.
                if (status != canStatus.canOK)
                {
                    var tseg1 = nominalTimingTq.Value.prop + nominalTimingTq.Value.phase1;
                    var tseg2 = nominalTimingTq.Value.phase2;
                    status = canSetBusParams(handle, selectedNominal.Bitrate, tseg1, tseg2, nominalTimingTq.Value.sjw, 1);

                    if (status == canStatus.canOK)
                    {
                        tseg1 = fdTimingTq.prop + fdTimingTq.phase1;
                        tseg2 = fdTimingTq.phase2;
                        status = canSetBusParamsFd(handle, busConfig.FD?.Bitrate ?? selectedNominal.Bitrate, tseg1, tseg2, fdTimingTq.sjw);
                    }
                }

                if (status.HasError(_canChannel.Number, $"{nameof(canSetBusParamsFdTq)}", null, out message))
                {
                    Logging.LogCanlibError(_logger, message);
                    canClose(handle);
                    return false;
                }
            }
        }

        // Joining the time domain is optional; a failure only warns.
        if (timeDomain != null)
        {
            status = kvTimeDomainAddHandle(timeDomain, handle);

            if (status.HasError(_canChannel.Number, $"{nameof(kvTimeDomainAddHandle)}", null, out message))
            {
                Logging.LogCanlibWarning(_logger, message);
            }
        }

        // The timestamp are zeroed when the bus goes on and timer format is absolute (microseconds), default.
        ioctlValue = (uint)(timeDomain == null ? 1 : 0);
        // The auto-reset value is 1 without a time domain and 0 when the handle joined one, so
        // going bus on zeroes timestamps only for a handle outside a domain.
        status = canIoCtl(handle, Canlib.canIOCTL_SET_BUSON_TIME_AUTO_RESET, ref ioctlValue);
        if (status.HasError(_canChannel.Number, $"{nameof(canIoCtl)}", "canIOCTL_SET_BUSON_TIME_AUTO_RESET", out message))
        {
            Logging.LogCanlibWarning(_logger, message);
        }

        ioctlValue = (uint)1; // set to microsecond-resolution
        // ProcessLoop relies on this scale when it divides raw timestamps by 1,000,000 to get
        // seconds.
        status = canIoCtl(handle, Canlib.canIOCTL_SET_TIMER_SCALE, ref ioctlValue);
        if (status.HasError(_canChannel.Number, $"{nameof(canIoCtl)}", "canIOCTL_SET_TIMER_SCALE", out message))
        {
            Logging.LogCanlibWarning(_logger, message);
        }

        // Assigned last, so IsOpen and the other guards see the handle only after configuration
        // has finished.
        _handle = handle;

        return true;
    }

    /// <summary>
    /// Stops the reader thread first so it no longer reads through the handle, then removes the
    /// handle from the time domain and closes it. Errors are only logged, and the handle is reset
    /// regardless, so a second Close returns right after Stop.
    /// </summary>
    public void Close(object timeDomain)
    {
        string message;

        Stop();

        if (_handle < 0)
        {
            return;
        }

        if (timeDomain != null)
        {
            var status = kvTimeDomainRemoveHandle(timeDomain, _handle);
            if (status.HasError(_canChannel.Number, $"{nameof(kvTimeDomainRemoveHandle)}", null, out message))
            {
                Logging.LogCanlibWarning(_logger, message);
            }
        }

        if (canClose(_handle).HasError(_canChannel.Number, $"{nameof(canClose)}", null, out message))
        {
            Logging.LogCanlibWarning(_logger, message);
        }

        _handle = Int32.MinValue;
    }

    /// <summary>
    /// Returns false without a handle or when canBusOn fails. Otherwise it resets the shared
    /// status, discards frames the driver already queued, marks the bus on and starts the reader
    /// thread, or restarts it if already running.
    /// </summary>
    public bool BusOn()
    {
        if (_handle < 0)
        {
            return false;
        }

        var status = canStatus.canOK;
        var message = String.Empty;

        lock (_canChannel.BusStatus.SyncObject)
        {
            // Clearing before bus on means the reader's first statistics pass counts from zero.
            _canChannel.BusStatus.Clear();
        }

        if ((status = canBusOn(_handle)).HasError(_canChannel.Number, $"{nameof(canBusOn)}", null, out message))
        {
            Logging.LogCanlibError(_logger, message);
            return false;
        }

        // Flushing after bus on drops frames received before reading starts; a failure only warns.
        if ((status = canFlushReceiveQueue(_handle)).HasError(_canChannel.Number, $"{nameof(canFlushReceiveQueue)}", null, out message))
        {
            Logging.LogCanlibWarning(_logger, message);
        }

        lock (_canChannel.BusStatus.SyncObject)
        {
            _canChannel.BusStatus.BusOnStatus = StatusLevel.Ok;
            _canChannel.BusStatus.ErrorStatus = StatusLevel.None;
            _canChannel.BusStatus.OverrunStatus = StatusLevel.None;
        }

        // Raised after the lock is released, so the notification is not sent while SyncObject is
        // held.
        _canChannel.RaiseStatusChanged();

        IsBusOn = true;

        return Start();
    }

    public void BusOff()
    {
        // The reader is stopped before the bus goes off, and IsBusOn is cleared even when there is
        // no handle.
        Stop();

        IsBusOn = false;

        if (_handle < 0)
        {
            return;
        }

        var status = canStatus.canOK;
        var message = String.Empty;

        // Failures here are logged, but the shared status below is still reset to idle with zero
        // load and a notification raised.
        if ((status = canBusOff(_handle)).HasError(_canChannel.Number, $"{nameof(canBusOff)}", null, out message))
        {
            Logging.LogCanlibError(_logger, message);
        }

        if ((status = canFlushReceiveQueue(_handle)).HasError(_canChannel.Number, $"{nameof(canFlushReceiveQueue)}", null, out message))
        {
            Logging.LogCanlibWarning(_logger, message);
        }

        lock (_canChannel.BusStatus.SyncObject)
        {
            _canChannel.BusStatus.BusOnStatus = StatusLevel.None;
            _canChannel.BusStatus.ErrorStatus = StatusLevel.None;
            _canChannel.BusStatus.OverrunStatus = StatusLevel.None;
            _canChannel.BusStatus.BusLoad = 0;
        }

        _canChannel.RaiseStatusChanged();
    }

    private bool Start()
    {
        // A running reader keeps its queue object, so waiters captured by ReadWaitAsync stay
        // valid; only the stale frames are dropped.
        if (IsStarted)
        {
            _inputQueue?.Clear();
            return true;
        }

        // A new queue makes any ReadWaitAsync predicate from an earlier run false.
        _inputQueue = new InputFrameQueue<CanFrame>();
        _cancellationTokenSource = new System.Threading.CancellationTokenSource();
        // A background thread does not keep the process alive, and above-normal priority helps it
        // keep up with the driver's receive queue.
        _thread = new System.Threading.Thread(ProcessLoop)
        {
            IsBackground = true,
            Priority = System.Threading.ThreadPriority.AboveNormal,
        };
        // The token is passed as the thread state; ProcessLoop returns at once if the state is
        // anything else.
        _thread.Start(_cancellationTokenSource.Token);
        Logging.LogDebugMsg(_logger, "Input channel has been started");

        return true;
    }

    private void Stop()
    {
        if (IsStarted)
        {
            _cancellationTokenSource?.Cancel();
            // The blocking read waits at most 50 ms before the token is checked again. The fields
            // below are cleared even if the 500 ms join times out.
            _thread?.Join(TimeSpan.FromMilliseconds(500));
            _thread = null;
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            _inputQueue?.Clear();
            // Nulling the queue makes new ReadWaitAsync calls return null and the predicates of
            // pending ones false.
            _inputQueue = null;
            Logging.LogDebugMsg(_logger, "Input channel has been stopped");
        }
    }

    /// <summary>
    /// Each pass waits up to 50 ms for one frame and then drains the rest without waiting. It
    /// enqueues them as one array, logs read errors, and every two seconds or so refreshes
    /// BusStatus. The loop ends on cancellation, on a negative handle or on any exception, which is
    /// logged.
    /// </summary>
    private unsafe void ProcessLoop(object state)
    {
        if (state is not System.Threading.CancellationToken cancellationToken)
        {
            return;
        }

        // There is nothing to read without a handle; the thread ends, though IsStarted stays true
        // until Stop.
        if (_handle < 0)
        {
            return;
        }

        try
        {
            // The stopwatch drives both wrap-around detection and the statistics interval.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // A seconds offset added to every timestamp; it grows by 4294.967296 on each detected
            // wrap.
            var upperTimestamp = 0.0;
            // -1 means no frame has been seen yet, so the first frame can never count as a wrap.
            var latestTimestamp = -1L;
            // Holds true during a run of consecutive read errors, so only the first error of each
            // run is logged.
            var readError = false;
            // -1 forces a statistics pass on the first iteration.
            var lastStatisticsTime = -1.0;
            var lastRxMessageCount = 0;
            var lastTxMessageCount = 0;
            var lastErrorFrameCount = 0;
            var lastOverrunCount = 0;
            // Records whether any overrun frame arrived since the last statistics pass; it drives
            // OverrunStatus.
            var overrunDetected = false;

            // A single stack buffer sized for the largest FD payload is overwritten by every read,
            // and inData views the same bytes.
            byte* inBuffer = stackalloc byte[CanFrame.MaxCanFdDataLength];
            var inData = new ReadOnlySpan<byte>(inBuffer, CanFrame.MaxCanFdDataLength);

            while (!cancellationToken.IsCancellationRequested && _handle >= 0)
            {
                // A fresh list per pass, so each enqueued array holds only that pass's frames.
                var frames = new List<CanFrame>();

                // The 50 ms wait also bounds how long an idle bus delays noticing cancellation.
                var status = canReadWait(_handle, out var id, (nint)inBuffer, out var dlc, out var flags, out var time, new System.Runtime.InteropServices.CULong(50u));

                while (status == canStatus.canOK && !cancellationToken.IsCancellationRequested && _handle >= 0)
                {
                    var timestamp = (long)time.Value;
                    // A backwards timestamp counts as a wrap only if more than 4290 s of stopwatch
                    // time exceed the current offset. For example, after 4295 s, a frame at 400 µs
                    // following one at 4,294,900,000 µs raises the offset to 4294.967296, and that
                    // frame becomes 4294.967696 s. Earlier backward jumps are left uncorrected.
                    if (latestTimestamp >= 0 && timestamp < latestTimestamp)
                    {
                        var elapsed = stopwatch.Elapsed;
                        if (elapsed.TotalSeconds - upperTimestamp > 4290.0)
                        {
                            upperTimestamp += 4294.967296;
                            _logger.LogDebug("Wrap-around: {latestTimestamp}; {time}; {upperTimestamp}", latestTimestamp, time, upperTimestamp);
                        }
                    }

                    latestTimestamp = timestamp;
                    
                    // The raw value is in microseconds: 2,500,000 with no offset gives 2.5 s.
                    var timestampSeconds = timestamp / 1_000_000.0 + upperTimestamp;
                    
                    // Error frames carry no data.
                    var dataLength = Math.Min(CanFrame.MaxCanFdDataLength, (flags & Canlib.canMSG_ERROR_FRAME) == 0 ? (int)dlc : 0);
                    // The dlc is capped at MaxCanFdDataLength. Array.IndexOf yields -1 for a
                    // length not listed in ValidCanFdDataLengths, and the canlib flags are cast
                    // directly to CanFrameFlags.
                    var frame = new CanFrame(_canChannel.Number, (int)id.Value, inData, dataLength, Array.IndexOf(CanFrame.ValidCanFdDataLengths, dataLength), (CanFrameFlags)flags, timestampSeconds);

                    // Every frame adds to exactly one of the Tx and Rx counters; error and overrun
                    // frames also add to their own counters.
                    lock (_canChannel.BusStatus.SyncObject)
                    {
                        if (frame.ErrorFrame)
                        {
                            _canChannel.BusStatus.ErrorFrameCounter += 1;
                        }

                        if (frame.Tx)
                        {
                            _canChannel.BusStatus.TxMessageCounter += 1;
                        }
                        else
                        {
                            _canChannel.BusStatus.RxMessageCounter += 1;
                        }

                        if (frame.Overrun)
                        {
                            _canChannel.BusStatus.OverrunCounter += 1;
                            overrunDetected = true;
                        }
                    }

                    frames.Add(frame);

                    // canRead does not wait: it returns canERR_NOMSG once the driver queue is
                    // empty, which ends this inner loop.
                    status = canRead(_handle, out id, (nint)inBuffer, out dlc, out flags, out time);
                }

                if (frames.Count > 0)
                {
                    // The null-conditional skips enqueueing when Stop has already removed the
                    // queue.
                    _inputQueue?.Enqueue([.. frames]);
                }

                // The status here may come from canRead rather than canReadWait. canERR_NOMSG is
                // the normal end of a batch and resets the flag.
                if (status != canStatus.canERR_NOMSG && status.HasError(_canChannel.Number, $"{nameof(canReadWait)}", null, out var message))
                {
                    if (!readError)
                    {
                        Logging.LogCanlibError(_logger, message);
                        readError = true;
                    }
                }
                else
                {
                    readError = false;
                }

                // Runs on the first pass, then whenever more than 2000 ms have passed since the
                // previous statistics pass.
                if (lastStatisticsTime < 0 || stopwatch.ElapsedMilliseconds - lastStatisticsTime > 2000.0)
                {
                    lock (_canChannel.BusStatus.SyncObject)
                    {
                        var timeMs = stopwatch.ElapsedMilliseconds;
                        // On the first pass elapsedMs is 0, so the per-second rates below are
                        // skipped until the next pass.
                        var elapsedMs = lastStatisticsTime > 0 ? timeMs - lastStatisticsTime : 0.0;

                        status = canGetBusStatistics(_handle, out canBusStatistics statistics);
                        if (status == canStatus.canOK)
                        {
                            _canChannel.BusStatus.BusOnStatus = StatusLevel.Ok;
                            // The raw bus load is divided by 100 and capped at 100; for example,
                            // 12000 would give 120, which is clamped to 100.
                            _canChannel.BusStatus.BusLoad = statistics.busLoad / 100;
                            if (_canChannel.BusStatus.BusLoad > 100)
                            {
                                _canChannel.BusStatus.BusLoad = 100;
                            }
                        }
                        else
                        {
                            _canChannel.BusStatus.BusOnStatus = StatusLevel.None;
                            _canChannel.BusStatus.BusLoad = 0;
                        }

                        // A failure here marks the bus not on and zeroes the error counters,
                        // overriding a success from the statistics call above.
                        status = canReadErrorCounters(_handle, out var txErrorCounter, out var rxErrorCounter, out var overrunErrorCounter);
                        if (status == canStatus.canOK)
                        {
                            _canChannel.BusStatus.BusOnStatus = StatusLevel.Ok;
                            _canChannel.BusStatus.RxErrorCounter = rxErrorCounter;
                            _canChannel.BusStatus.TxErrorCounter = txErrorCounter;
                            _canChannel.BusStatus.OverrunErrorCounter = overrunErrorCounter;
                        }
                        else
                        {
                            _canChannel.BusStatus.BusOnStatus = StatusLevel.None;
                            _canChannel.BusStatus.RxErrorCounter = 0;
                            _canChannel.BusStatus.TxErrorCounter = 0;
                            _canChannel.BusStatus.OverrunErrorCounter = 0;
                        }

                        status = canReadStatus(_handle, out var statusFlags);
                        if (status == canStatus.canOK)
                        {
                            // Either error-warning or error-passive raises a Warning; the bus-off
                            // flag alone decides IsBusOn.
                            if ((statusFlags & Canlib.canSTAT_ERROR_WARNING) != 0
                                || (statusFlags & Canlib.canSTAT_ERROR_PASSIVE) != 0)
                            {
                                _canChannel.BusStatus.ErrorStatus = StatusLevel.Warning;
                            }
                            else
                            {
                                _canChannel.BusStatus.ErrorStatus = StatusLevel.None;
                            }

                            IsBusOn = (statusFlags & Canlib.canSTAT_BUS_OFF) != Canlib.canSTAT_BUS_OFF;
                        }
                        else
                        {
                            IsBusOn = false;
                        }

                        // Rates are differences from the last baselines scaled to one second: 3000
                        // new Rx frames over 2010 ms give (int)(3,000,000 / 2010) = 1492. Negative
                        // differences are clamped to 0.
                        if (elapsedMs > 0.0)
                        {
                            var messagesPerSecond = Math.Max(0, _canChannel.BusStatus.RxMessageCounter - lastRxMessageCount);
                            _canChannel.BusStatus.RxMessagesPerSecond = (int)(1000 * messagesPerSecond / elapsedMs);

                            messagesPerSecond = Math.Max(0, _canChannel.BusStatus.TxMessageCounter - lastTxMessageCount);
                            _canChannel.BusStatus.TxMessagesPerSecond = (int)(1000 * messagesPerSecond / elapsedMs);

                            messagesPerSecond = Math.Max(0, _canChannel.BusStatus.ErrorFrameCounter - lastErrorFrameCount);
                            _canChannel.BusStatus.ErrorFramesPerSecond = (int)(1000 * messagesPerSecond / elapsedMs);

                            messagesPerSecond = Math.Max(0, _canChannel.BusStatus.OverrunCounter - lastOverrunCount);
                            _canChannel.BusStatus.OverrunsPerSecond = (int)(1000 * messagesPerSecond / elapsedMs);
                        }

                        _canChannel.BusStatus.OverrunStatus = overrunDetected ? StatusLevel.Warning : StatusLevel.None;

                        // New baselines for the next pass's rate calculation.
                        lastRxMessageCount = _canChannel.BusStatus.RxMessageCounter;
                        lastTxMessageCount = _canChannel.BusStatus.TxMessageCounter;
                        lastErrorFrameCount = _canChannel.BusStatus.ErrorFrameCounter;
                        lastOverrunCount = _canChannel.BusStatus.OverrunCounter;
                        overrunDetected = false;

                        lastStatisticsTime = timeMs;
                    }

                    // Raised outside the lock, once per statistics pass.
                    _canChannel.RaiseStatusChanged();
                    
                    // The results are ignored; these requests run after this pass's reads, so each
                    // pass reads values requested by the previous one.
                    _ = canRequestBusStatistics(_handle);
                    _ = canRequestChipStatus(_handle);
                }
            }
        }
        catch (Exception exception)
        {
            // The thread ends here, but IsStarted stays true until Stop is called.
            Logging.LogErrorMsg(_logger, $"Exception thrown in input channel process loop on channel {_canChannel.Number}: {exception.Message}");
        }

        Logging.LogDebugMsg(_logger, "Input channel ProcessLoop has been stopped");
    }
}
