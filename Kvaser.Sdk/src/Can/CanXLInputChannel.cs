/*
 * Opens a Kvaser channel for CAN XL, configures it, and turns received hardware events into
 * batches of CanFrame objects. Open validates the mode and bus configuration, builds the open
 * flags, applies the CAN XL bus timing and stores the handle. BusOn resets the shared BusStatus
 * and starts a background thread, whose loop polls events into an InputFrameQueue that
 * ReadWaitAsync consumers drain. The same loop refreshes the channel's BusStatus counters and load
 * figures about every two seconds under BusStatus.SyncObject. BusOff and Close stop that thread
 * before touching the handle, and Close resets the handle to its unopened value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Kvaser.CanLib;
using Microsoft.Extensions.Logging;
using Timer = System.Timers.Timer;

namespace Kvaser.Sdk.Can;

internal sealed class CanXLInputChannel : ICanInputChannel
{
    private readonly ILogger<CanXLInputChannel> _logger;
    private readonly CanChannel _canChannel;

    /// <summary>
    /// Created by Start and cancelled by Stop; its token is the only way the loop thread is told to
    /// end.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private Thread? _thread;
    /// <summary>
    /// Replaced on every fresh Start and set to null by Stop, so readers holding an older instance
    /// can tell that the channel has restarted.
    /// </summary>
    private InputFrameQueue<CanFrame>? _inputQueue;
    /// <summary>
    /// Any negative value means not open; int.MinValue is the value used when nothing is open, and
    /// ProcessLoop rereads this field on every pass, so resetting it also ends the loop.
    /// </summary>
    private int _handle;

    public CanXLInputChannel(CanChannel canChannel)
    {
      _logger = Logging.LoggerFactory.CreateLogger<CanXLInputChannel>();
      _canChannel = canChannel;
      _handle = int.MinValue;
    }

    #region ICanInputChannel Members

    /// <summary>
    /// True from Start until Stop clears the thread field, even if the loop has already exited on
    /// its own.
    /// </summary>
    public bool IsStarted
        => _thread != null;

    public bool IsOpen
        => _handle >= 0;

    /// <summary>
    /// Set by BusOn and BusOff, and also rewritten by the loop thread from the chip status flags,
    /// so it can turn false without BusOff being called.
    /// </summary>
    public bool IsBusOn { get; private set; }

    public ValueTask<CanFrame?[]?> ReadWaitAsync(CancellationToken cancellationToken = default)
    {
      // The queue is read once into a local, so a Stop running on another thread cannot null it
      // between the check and the call.
      var inputQueue = _inputQueue;
      if (inputQueue == null)
      {
        return new ValueTask<CanFrame?[]?>((CanFrame?[]?)null);
      }

      // The condition stays true only while the channel is started and the field still refers to
      // this same queue, so it turns false after Stop or after a later Start replaces the queue.
      return inputQueue.ReadWaitAsync(() => IsStarted && ReferenceEquals(_inputQueue, inputQueue), cancellationToken);
    }

    /// <summary>
    /// Returns false and leaves the channel unopened on any fatal step; problems with TxAck, the
    /// bit rate limit, the normal driver mode, auto reset or the time domain are only logged as
    /// warnings. The only fatal steps are the mode and config checks, canOpenChannel, silent mode
    /// and the bus parameters.
    /// </summary>
    public bool Open(CanMode canMode, CanAccessMode canAccessMode, CanBusTimingConfiguration busConfig, bool? silentMode = false, object? timeDomain = null)
    {
      // Both CAN XL modes are accepted; CanXl additionally enables CAN FD when opening, while
      // CanXlOnly does not.
      if (canMode != CanMode.CanXl && canMode != CanMode.CanXlOnly)
      {
        Logging.LogErrorMsg(_logger, $"Cannot open CAN XL input channel: canMode must be set to CanXl.");
        return false;
      }

      // The XL timing needs the nominal, FD and XL phases together, so a config missing either FD
      // or XL is refused before any handle is opened.
      if (!busConfig.FD.HasValue || !busConfig.XL.HasValue)
      {
        Logging.LogErrorMsg(_logger, $"Cannot open CAN XL input channel: busConfig must include both FD and XL parameters.");
        return false;
      }

      var flags = CanlibXL.canOPEN_CAN_XL;
      if (canMode == CanMode.CanXl)
      {
        flags |= Canlib.canOPEN_CAN_FD;
      }

      if (_canChannel.IsVirtual)
      {
        flags |= Canlib.canOPEN_ACCEPT_VIRTUAL;
      }

      // Any other access mode adds no access flag and keeps the library's default open behaviour.
      switch (canAccessMode)
      {
        case CanAccessMode.InitAccess:
          flags |= Canlib.canOPEN_REQUIRE_INIT_ACCESS;
          break;
        case CanAccessMode.NoInitAccess:
          // No-init access also overrides an exclusive open by someone else, and it later skips
          // the bus timing setup, since that handle may not change parameters.
          flags |= Canlib.canOPEN_NO_INIT_ACCESS | Canlib.canOPEN_OVERRIDE_EXCLUSIVE;
          break;
        case CanAccessMode.ExclusiveAccess:
          flags |= Canlib.canOPEN_EXCLUSIVE;
          break;
      }

      // open channel
      string errorMsg = string.Empty;
      // A negative return is an error code rather than a handle, which is why it is cast to
      // canStatus for reporting.
      var handle = Canlib.canOpenChannel(_canChannel.Number, flags);
      if (handle < 0)
      {
        if (((Canlib.canStatus)handle).HasError(_canChannel.Number, "canOpenChannel", null, out errorMsg))
        {
          Logging.LogCanlibError(_logger, errorMsg);
        }
        return false;
      }

      // set bit rate limit for CAN XL
      uint maxBitRate = 20000000;
      // The limit is passed as a CULong boxed in an object because canIoCtl takes its argument by
      // ref as object.
      object maxBitRateObj = new CULong(maxBitRate);
      if (Canlib.canIoCtl(handle, Canlib.canIOCTL_SET_BRLIMIT, ref maxBitRateObj).HasError(_canChannel.Number, "canIoCtl", "canIOCTL_SET_BRLIMIT", out errorMsg))
      {
        Logging.LogCanlibWarning(_logger, errorMsg);
      }

      // Enable TxAck for frames transmitted from this
      // handle to be readable by this handle
      object option = 1U;
      // The same boxed option variable is reused and reset to 1 again before the auto reset ioctl
      // further down.
      if (Canlib.canIoCtl(handle, Canlib.canIOCTL_SET_LOCAL_TXACK, ref option).HasError(_canChannel.Number, "canIoCtl", "canIOCTL_SET_LOCAL_TXACK", out errorMsg))
      {
        Logging.LogCanlibWarning(_logger, errorMsg);
      }

      // A null silentMode is treated like false; only a failure to go silent is fatal and closes
      // the handle, while a failure to set normal output is just a warning.
      if (silentMode == true)
      {
        if (Canlib.canSetBusOutputControl(handle, Canlib.canDRIVER_SILENT).HasError(_canChannel.Number, "canSetBusOutputControl", "canDRIVER_SILENT", out errorMsg))
        {
          Logging.LogCanlibError(_logger, errorMsg);
          Canlib.canClose(handle);
          return false;
        }
      }
      else
      {
        if (Canlib.canSetBusOutputControl(handle, Canlib.canDRIVER_NORMAL).HasError(_canChannel.Number, "canSetBusOutputControl", "canDRIVER_NORMAL", out errorMsg))
        {
          Logging.LogCanlibWarning(_logger, errorMsg);
        }
      }

      // setup bus timing for CAN XL
      if (canAccessMode != CanAccessMode.NoInitAccess)
      {
        // The 256-byte buffer is pinned for the whole call so the raw pointer stored in props
        // stays valid while canSetBusParamsExt runs.
        unsafe
        {
          byte[] buffer = new byte[256];
          fixed (byte* ptr = buffer)
          {
            // For each of the nominal, FD and XL phases, explicit time-quantum segments win when
            // present; otherwise the bit rate and sample point are used. Missing flags, TDC and
            // PWM values fall back to 0 or default.
            var props = new CanlibXL.kvBusParamsExt((uint)(busConfig.Flags.HasValue ? (int)busConfig.Flags.Value : 0),
                                                    (nint)ptr,
                                                    busConfig.Nominal.BusParamsTq.HasValue
                                                      ? new CanlibXL.kvBitTime((uint)busConfig.Nominal.BusParamsTq.Value.prop, (uint)busConfig.Nominal.BusParamsTq.Value.phase1, (uint)busConfig.Nominal.BusParamsTq.Value.phase2,  (uint)busConfig.Nominal.BusParamsTq.Value.sjw, (uint)busConfig.Nominal.BusParamsTq.Value.prescaler)
                                                      : new CanlibXL.kvBitTime(new CLong(busConfig.Nominal.Bitrate), busConfig.Nominal.SamplePoint),
                                                    busConfig.FD.Value.BusParamsTq.HasValue
                                                      ? new CanlibXL.kvBitTime((uint)busConfig.FD.Value.BusParamsTq.Value.prop, (uint)busConfig.FD.Value.BusParamsTq.Value.phase1, (uint)busConfig.FD.Value.BusParamsTq.Value.phase2, (uint)busConfig.FD.Value.BusParamsTq.Value.sjw, (uint)busConfig.FD.Value.BusParamsTq.Value.prescaler)
                                                      : new CanlibXL.kvBitTime(new CLong(busConfig.FD.Value.Bitrate), busConfig.FD.Value.SamplePoint),
                                                    busConfig.XL.Value.BusParamsTq.HasValue
                                                      ? new CanlibXL.kvBitTime((uint)busConfig.XL.Value.BusParamsTq.Value.prop, (uint)busConfig.XL.Value.BusParamsTq.Value.phase1, (uint)busConfig.XL.Value.BusParamsTq.Value.phase2, (uint)busConfig.XL.Value.BusParamsTq.Value.sjw, (uint)busConfig.XL.Value.BusParamsTq.Value.prescaler)
                                                      : new CanlibXL.kvBitTime(new CLong(busConfig.XL.Value.Bitrate), busConfig.XL.Value.SamplePoint),
                                                    busConfig.FDTdc ?? default,
                                                    busConfig.XLTdc ?? default,
                                                    busConfig.PwmShort ?? 0,
                                                    busConfig.PwmLong ?? 0,
                                                    busConfig.PwmOffset ?? 0);

            // On failure the handle is closed and Open returns false, after logging the buffer
            // text and the resulting props fields.
            if (CanlibXL.canSetBusParamsExt(handle, ref props).HasError(_canChannel.Number, "canSetBusParamsExt", null, out errorMsg))
            {
              Logging.LogCanlibError(_logger, errorMsg);
              // The buffer text ends at the first zero byte; if there is none, all 256 bytes are
              // decoded.
              var length = Array.IndexOf(buffer, (byte)0);
              // use encoding: UTF-8 (default)
              var str = Encoding.UTF8.GetString(buffer, 0, (length == -1) ? buffer.Length : length);
              Logging.LogCanlibError(_logger, str);

              try
              {
                // Built inside try so a failure while formatting the props fields cannot skip the
                // canClose below.
                var str2 = "Bus parameters after: " +
                          $"size: {props.size}" +
                          $"flags: {props.flags}" +
                          $"nominal: prop: {props.nominal.prop_seg}, phase1: {props.nominal.phase_seg1}, phase2: {props.nominal.phase_seg2}, sjw: {props.nominal.sjw}, brp: {props.nominal.brp}, tseg1: {props.nominal.tseg1}, tseg2: {props.nominal.tseg2}, br: {props.nominal.bitrate}, sp: {props.nominal.sample_point}" +
                          $"fd: prop: {props.fd.prop_seg}, phase1: {props.fd.phase_seg1}, phase2: {props.fd.phase_seg2}, sjw: {props.fd.sjw}, brp: {props.fd.brp}, tseg1: {props.fd.tseg1}, tseg2: {props.fd.tseg2}, br: {props.fd.bitrate}, sp: {props.fd.sample_point}" +
                          $"xl: prop: {props.xl.prop_seg}, phase1: {props.xl.phase_seg1}, phase2: {props.xl.phase_seg2}, sjw: {props.xl.sjw}, brp: {props.xl.brp}, tseg1: {props.xl.tseg1}, tseg2: {props.xl.tseg2}, br: {props.xl.bitrate}, sp: {props.xl.sample_point}" +
                          $"fd_tdc: offset: {props.fd_tdc.offset}" +
                          $"xl_tdc: offset: {props.xl_tdc.offset}" +
                          $"pwms: {props.pwms}" +
                          $"pwml: {props.pwml}" +
                          $"pwmo: {props.pwmo}";
                Logging.LogCanlibError(_logger, str2);
              }
              catch (Exception ex)
              {
                Logging.LogCanlibError(_logger, $"Failed to serialize bus parameters: " + ex.Message);
              }
              Canlib.canClose(handle);
              return false;
            }

          }
        }
      }

      // reset time on bus on
      option = 1U;
      // Failure here is only a warning; the channel still opens.
      if (Canlib.canIoCtl(handle, Canlib.canIOCTL_SET_BUSON_TIME_AUTO_RESET, ref option).HasError(_canChannel.Number, "canIoCtl", "canIOCTL_SET_BUSON_TIME_AUTO_RESET", out errorMsg))
      {
        Logging.LogCanlibWarning(_logger, errorMsg);
      }

      // Add the handle to the timestamp time domain
      if (timeDomain is not null)
      {
        // Joining the time domain is optional and only warned about on failure; Close must be
        // given the same object to remove the handle again.
        if (Canlib.kvTimeDomainAddHandle(timeDomain, handle).HasError(_canChannel.Number, "kvTimeDomainAddHandle", null, out errorMsg))
        {
          Logging.LogCanlibWarning(_logger, errorMsg);
        }
      }

      // store channel handle
      _handle = handle;
      // The handle is stored only after every fatal step has passed, so a failed Open leaves
      // IsOpen false.
      return true;
    }

    /// <summary>
    /// Stop runs first so the loop thread is no longer using the handle when it is removed from the
    /// time domain and closed.
    /// </summary>
    public void Close(object? timeDomain)
    {
      Stop();

      if (_handle < 0)
      {
        return;
      }

      // Remove the timestamp time domain
      string errorMsg = string.Empty;
      if (timeDomain is not null)
      {
        if (Canlib.kvTimeDomainRemoveHandle(timeDomain, _handle).HasError(_canChannel.Number, "kvTimeDomainRemoveHandle", null, out errorMsg))
        {
          Logging.LogCanlibWarning(_logger, errorMsg);
        }
      }

      // Close channel
      if (Canlib.canClose(_handle).HasError(_canChannel.Number, "canClose", null, out errorMsg))
      {
        Logging.LogCanlibWarning(_logger, errorMsg);
      }

      // clear channel handle
      _handle = int.MinValue;
    }

    /// <summary>
    /// Order matters: status is cleared, the bus is turned on, stale frames are flushed, and only
    /// then is the loop thread started, so queued frames start after bus on.
    /// </summary>
    public bool BusOn()
    {
      if (_handle < 0)
      {
        return false;
      }

      // Clear bus status
      string errorMsg = string.Empty;
      // Every BusStatus write in this class holds SyncObject because the loop thread updates the
      // same object at the same time.
      using (_canChannel.BusStatus.SyncObject.EnterScope())
      {
        _canChannel.BusStatus.Clear();
      }

      // Go bus on
      if (Canlib.canBusOn(_handle).HasError(_canChannel.Number, "canBusOn", null, out errorMsg))
      {
        Logging.LogCanlibError(_logger, errorMsg);
        return false;
      }

      // Flush the receive queue
      if (Canlib.canFlushReceiveQueue(_handle).HasError(_canChannel.Number, "canFlushReceiveQueue", null, out errorMsg))
      {
        Logging.LogCanlibWarning(_logger, errorMsg);
      }

      // Fresh status after bus on: the bus is marked OK and the error and overrun levels start
      // clear, then listeners are notified.
      using (_canChannel.BusStatus.SyncObject.EnterScope())
      {
        _canChannel.BusStatus.BusOnStatus = StatusLevel.Ok;
        _canChannel.BusStatus.ErrorStatus = StatusLevel.None;
        _canChannel.BusStatus.OverrunStatus = StatusLevel.None;
      }
      // Raised outside the lock so handlers do not run while SyncObject is held.
      _canChannel.RaiseStatusChanged();

      // Set the input is bus on
      IsBusOn = true;

      // Start input thread
      return Start();
    }

    /// <summary>
    /// The thread is stopped before canBusOff so the loop does not poll a handle that is going off
    /// the bus; IsBusOn is cleared even when the channel was never opened.
    /// </summary>
    public void BusOff()
    {
      // Stop input thread
      Stop();

      // Set input to bus off
      IsBusOn = false;

      if (_handle < 0)
      {
        return;
      }

      // Go bus off
      string errorMsg = string.Empty;
      if (Canlib.canBusOff(_handle).HasError(_canChannel.Number, "canBusOff", null, out errorMsg))
      {
        Logging.LogCanlibError(_logger, errorMsg);
      }

      // Flush the receive queue
      if (Canlib.canFlushReceiveQueue(_handle).HasError(_canChannel.Number, "canFlushReceiveQueue", null, out errorMsg))
      {
        Logging.LogCanlibWarning(_logger, errorMsg);
      }

      // Bus load is zeroed here, while counters such as RxMessageCounter are left as they are
      // until the next BusOn clears them.
      using (_canChannel.BusStatus.SyncObject.EnterScope())
      {
        _canChannel.BusStatus.BusOnStatus = StatusLevel.None;
        _canChannel.BusStatus.ErrorStatus = StatusLevel.None;
        _canChannel.BusStatus.OverrunStatus = StatusLevel.None;
        _canChannel.BusStatus.BusLoad = 0;
      }
      _canChannel.RaiseStatusChanged();
    }

    #endregion


    #region Private Helpers

    /// <summary>
    /// Called again on an already running channel (for example a second BusOn), it keeps the thread
    /// and only empties the existing queue.
    /// </summary>
    private bool Start()
    {
      if (IsStarted)
      {
        _inputQueue?.Clear();
        return true;
      }

      _inputQueue = new InputFrameQueue<CanFrame>();
      _cancellationTokenSource = new CancellationTokenSource();
      // A background thread will not keep the process alive, and the cancellation token is passed
      // as the start state that ProcessLoop unpacks.
      _thread = new Thread(ProcessLoop) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
      _thread.Start(_cancellationTokenSource.Token);
      Logging.LogDebugMsg(_logger, $"Input channel has been started");
      return true;
    }

    /// <summary>
    /// Does nothing unless started; otherwise it cancels, waits, then drops the thread, token
    /// source and queue.
    /// </summary>
    private void Stop()
    {
      if (IsStarted)
      {
        _cancellationTokenSource?.Cancel();
        // Waits at most 500 ms; the thread reference is dropped afterwards whether or not the loop
        // has ended.
        _thread?.Join(TimeSpan.FromMilliseconds(500));
        _thread = null;
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
        _inputQueue?.Clear();
        _inputQueue = null;
        Logging.LogDebugMsg(_logger, $"Input channel has been stopped");
      }
    }

    /// <summary>
    /// Runs on the input thread until cancelled or the handle becomes negative, each pass draining
    /// all pending events into one batch and then optionally refreshing status.
    /// </summary>
    private void ProcessLoop(object? state)
    {
      CancellationToken cancellationToken;
      // Anything other than a CancellationToken as state ends the thread at once.
      if (state is CancellationToken token)
      {
        cancellationToken = token;
      }
      else
      {
        return;
      }

      if (_handle < 0)
      {
        return;
      }

      try
      {
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Seconds added to every frame time to undo counter wrap-around; it grows by a fixed step
        // each time a wrap is accepted.
        double upperTimestamp = 0;
        long latestTimestamp = -1;
        bool readWaitError = false;
        // Stopwatch milliseconds of the last status refresh; -1 forces a refresh on the first
        // pass.
        double lastStatusTime = -1;
        int latestRxMessageCounter = 0;
        int latestTxMessageCounter = 0;
        int latestErrorFrameCounter = 0;
        int latestOverrunCounter = 0;
        // Set when any frame reports an overrun and kept until the next status refresh turns it
        // into OverrunStatus.
        bool overrunDetected = false;

        // One event buffer sized for the largest CAN XL payload is reused for every poll and
        // disposed when the loop ends.
        using (CanlibXL.EventMsg Event = new CanlibXL.EventMsg(CanFrame.MaxCanXlDataLength))
        {
          while (!cancellationToken.IsCancellationRequested && _handle >= 0)
          {
            // A new list each pass, so each enqueued array holds only the frames from this pass.
            var canReceiveFrames = new List<CanFrame>();

            // Poll for event
            Canlib.canStatus status = Event.PollEvent(_handle);
            // If nothing is pending, wait for an event for up to 50 ms and poll once more; the
            // timeout keeps cancellation and status refreshes running on a quiet bus.
            if (status == Canlib.canStatus.canERR_NOMSG)
            {
              // Wait for event or 50 ms timeout
              Canlib.canWaitForEvent(_handle, 50);
              status = Event.PollEvent(_handle);
            }

            // Drains everything already available without waiting, so bursts become one batch.
            while (status == Canlib.canStatus.canOK && !cancellationToken.IsCancellationRequested && _handle >= 0)
            {
              Logging.LogDebugMsg(_logger, $"Received event on channel {_canChannel.Number}: ID=0x{Event.CleanId:X}, Length={Event.Length}, Timestamp={Event.Header.timestamp}, Flags=0x{Event.Header.flags:X}");

              // Skip non-frame events
              if (!Event.IsValidEvent)
              {
                // Non-frame events are skipped and the next event is polled at once, without
                // adding a frame or touching counters.
                Logging.LogDebugMsg(_logger, $"Invalid event received on channel {_canChannel.Number}, skipping.");
                status = Event.PollEvent(_handle);
                continue;
              }

              // Process frame events

              // Check for wrap-around
              long timestamp = (long)(Event.Header.timestamp / 1000);
              // A timestamp smaller than the last one counts as a wrap only if the stopwatch shows
              // more than 4290 s beyond the current offset. For example, at 4300 s elapsed with
              // offset 0 a backwards step adds 4294.967296, while a backwards step at 100 s is
              // ignored.
              if (latestTimestamp >= 0 && timestamp < latestTimestamp)
              {
                if (((stopwatch.Elapsed.TotalSeconds - upperTimestamp) > 4290.0))
                {
                  upperTimestamp += 4294.967296;
                  _logger.LogDebug("Wrap-around: {latestTimestamp}; {time}; {upperTimestamp}", latestTimestamp, Event.Header.timestamp, upperTimestamp);
                }
              }
              latestTimestamp = timestamp;
              // The raw header value is divided by 1000 and then by 1,000,000; for example raw
              // 2,500,000,000 becomes 2,500,000 and then 2.5 s, plus the wrap offset.
              double time = (double)timestamp / 1000000 + upperTimestamp;

              // Get data
              int length = (Event.IsErrorEvent ? 0 : Event.Length);
              // Error events carry no data, and other lengths are capped at MaxCanXlDataLength
              // before the frame is built.
              length = Math.Min(CanFrame.MaxCanXlDataLength, length);

              // The extended-id flag chooses Ext or Std; each header flag present then adds its
              // matching CanFrameFlags bit.
              CanFrameFlags flags = Event.IdHasExtendedFlag ? CanFrameFlags.Ext : CanFrameFlags.Std;
              if (Event.IsErrorEvent)
              {
                flags |= CanFrameFlags.ErrorFrame;
              }
              if (Event.IsTxEvent)
              {
                flags |= CanFrameFlags.TxAck;
              }
              if (Event.Header.flags.HasFlag(CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_RTR))
              {
                flags |= CanFrameFlags.Rtr;
              }
              if (Event.Header.flags.HasFlag(CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_FDF))
              {
                flags |= CanFrameFlags.FdFdf;
              }
              if (Event.Header.flags.HasFlag(CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_BRS))
              {
                flags |= CanFrameFlags.FdBrs;
              }
              if (Event.Header.flags.HasFlag(CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_ESI))
              {
                flags |= CanFrameFlags.FdEsi;
              }
              if (Event.Header.flags.HasFlag(CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_SINGLE_SHOT))
              {
                flags |= CanFrameFlags.SingleShot;
              }
              if (Event.Header.flags.HasFlag(CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_XLF))
              {
                flags |= CanFrameFlags.XlXlf;
              }
              if (Event.IdHasVcidFlag)
              {
                flags |= CanFrameFlags.XlVcid;
              }
              // The DLC for XL frames is length minus 1 (64 bytes gives 63); for other frames it
              // is the length's index in ValidCanFdDataLengths, or -1 when the length is not in
              // that table.
              var frame = new CanFrame(_canChannel.Number,
                                       (int)Event.CleanId,
                                       Event.GetDataReadOnlySpan(),
                                       length,
                                       flags.HasFlag(CanFrameFlags.XlXlf) ? (length - 1) : Array.IndexOf(CanFrame.ValidCanFdDataLengths, length),
                                       flags,
                                       time);

              #region Update Input Bus Status
              // The counters are updated per frame under the lock; the per-second rates are worked
              // out from them later, in the status block.
              using (_canChannel.BusStatus.SyncObject.EnterScope())
              {
                if (frame.ErrorFrame)
                {
                  _canChannel.BusStatus.ErrorFrameCounter++;
                }
                if (frame.Tx)
                {
                  _canChannel.BusStatus.TxMessageCounter++;
                }
                else
                {
                  _canChannel.BusStatus.RxMessageCounter++;
                }
                // An overrun both bumps the running counter and latches overrunDetected for the
                // next status refresh.
                if (frame.Overrun)
                {
                  _canChannel.BusStatus.OverrunCounter++;
                  overrunDetected = true;
                }
              }
              #endregion

              // Frames pass through the queue only in batches; nothing is enqueued until the inner
              // loop ends.
              canReceiveFrames.Add(frame);

              // Get next message if any
              status = Event.PollEvent(_handle);
            }


            // Empty passes enqueue nothing, so readers are not woken by timeouts alone.
            if (canReceiveFrames.Count > 0)
            {
              Logging.LogDebugMsg(_logger, $"Received {canReceiveFrames.Count} frames on channel {_canChannel.Number}");

              // Put received messages into the input queue if any
              _inputQueue?.Enqueue(canReceiveFrames.ToArray());
            }

            // Handle read errors
            if (status != Canlib.canStatus.canERR_NOMSG && status.HasError(_canChannel.Number, "canReadWait", null, out var errorMsg))
            {
              // A read error is logged only once per run of failing passes; the first pass that
              // ends without an error re-arms the log.
              if (!readWaitError)
              {
                Logging.LogCanlibError(_logger, errorMsg);
                readWaitError = true;
              }
            }
            else
            {
              readWaitError = false;
            }

            // Update bus status counters every 2 seconds
            if (lastStatusTime < 0 || (stopwatch.ElapsedMilliseconds - lastStatusTime) > 2000)
            {
              // Runs on the first pass and then whenever more than 2000 ms have passed since the
              // last refresh, all under one lock so readers see a consistent snapshot.
              using (_canChannel.BusStatus.SyncObject.EnterScope())
              {
                double status_time = stopwatch.ElapsedMilliseconds;
                // On the first refresh the difference is 0, so the per-second rates are left
                // unchanged rather than divided by zero.
                double status_time_diff = lastStatusTime > 0 ? (status_time - lastStatusTime) : 0;

                #region Read Bus Load %
                Canlib.canBusStatistics stat;
                status = Canlib.canGetBusStatistics(_handle, out stat);
                if (status == Canlib.canStatus.canOK)
                {
                  _canChannel.BusStatus.BusOnStatus = StatusLevel.Ok;
                  // The statistic is divided by 100 and capped at 100; a failed read sets the load
                  // to 0 and marks the bus status None.
                  _canChannel.BusStatus.BusLoad = stat.busLoad / 100;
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
                #endregion

                #region Error and Overrun Counters
                int txErrorCounter, rxErrorCounter, overrunErrorCounter;
                status = Canlib.canReadErrorCounters(_handle, out txErrorCounter, out rxErrorCounter, out overrunErrorCounter);
                // A later successful read can set BusOnStatus back to Ok even if the statistics
                // read just failed; failures zero all three counters.
                if (status == Canlib.canStatus.canOK)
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
                #endregion

                #region Read Chip Status
                long statusFlags;
                status = Canlib.canReadStatus(_handle, out statusFlags);
                if (status == Canlib.canStatus.canOK)
                {
                  // Either the error-passive or the error-warning bit raises ErrorStatus to
                  // Warning; if neither is set it goes back to None.
                  if ((statusFlags & (Canlib.canSTAT_ERROR_PASSIVE | Canlib.canSTAT_ERROR_WARNING)) != 0)
                  {
                    _canChannel.BusStatus.ErrorStatus = StatusLevel.Warning;
                  }
                  else
                  {
                    _canChannel.BusStatus.ErrorStatus = StatusLevel.None;
                  }
                  // IsBusOn is false only when the bus-off bit is set or the status read fails.
                  IsBusOn = (statusFlags & Canlib.canSTAT_BUS_OFF) != Canlib.canSTAT_BUS_OFF;
                }
                else
                {
                  IsBusOn = false;
                }
                #endregion

                #region Bus statistics per second
                // Rates are new counts scaled to one second; for example 300 new Rx frames over
                // 2500 ms gives 1000 * 300 / 2500 = 120 per second. Negative differences, as after
                // the counters are cleared, are clamped to 0.
                if (status_time_diff > 0)
                {
                  int diff = Math.Max(0, _canChannel.BusStatus.RxMessageCounter - latestRxMessageCounter);
                  _canChannel.BusStatus.RxMessagesPerSecond = (int)(1000 * diff / status_time_diff);
                  diff = Math.Max(0, _canChannel.BusStatus.TxMessageCounter - latestTxMessageCounter);
                  _canChannel.BusStatus.TxMessagesPerSecond = (int)(1000 * diff / status_time_diff);
                  diff = Math.Max(0, _canChannel.BusStatus.ErrorFrameCounter - latestErrorFrameCounter);
                  _canChannel.BusStatus.ErrorFramesPerSecond = (int)(1000 * diff / status_time_diff);
                  diff = Math.Max(0, _canChannel.BusStatus.OverrunCounter - latestOverrunCounter);
                  _canChannel.BusStatus.OverrunsPerSecond = (int)(1000 * diff / status_time_diff);
                }

                // Warning if any overrun was seen since the last refresh, otherwise None; the
                // latch is cleared below.
                _canChannel.BusStatus.OverrunStatus = overrunDetected ? StatusLevel.Warning : StatusLevel.None;

                // Snapshots the counters so the next refresh measures only the frames that arrive
                // after this one.
                latestRxMessageCounter = _canChannel.BusStatus.RxMessageCounter;
                latestTxMessageCounter = _canChannel.BusStatus.TxMessageCounter;
                latestErrorFrameCounter = _canChannel.BusStatus.ErrorFrameCounter;
                latestOverrunCounter = _canChannel.BusStatus.OverrunCounter;
                overrunDetected = false;

                #endregion

                lastStatusTime = status_time;
              }

              // raise status changed event
              _canChannel.RaiseStatusChanged();

              // Issued after each refresh so the driver is asked to update the statistics and chip
              // status read in a later round; their results are not checked.
              Canlib.canRequestBusStatistics(_handle);
              Canlib.canRequestChipStatus(_handle);
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Any exception ends the loop and the thread after logging; the thread field stays set
        // until Stop runs.
        Logging.LogErrorMsg(_logger, $"Exception thrown in input channel process loop on channel {_canChannel.Number}: {ex.Message}");
      }

      Logging.LogDebugMsg(_logger, $"Input channel ProcessLoop has been stopped");
    }
    #endregion

  }
