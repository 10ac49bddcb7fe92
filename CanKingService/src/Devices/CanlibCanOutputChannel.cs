/*
 * Sends CAN frames through a Kvaser CANlib channel from a dedicated background thread. Open gets a
 * CANlib handle, with flags chosen from the channel's virtual flag and CAN mode, and joins it to
 * the timestamp service's time domain when one exists; Close undoes both steps. BusOn puts the
 * channel on bus and then starts the writer thread, while BusOff stops the thread before taking
 * the channel off bus. Write only queues a frame and signals an event, and the thread drains the
 * queue through canWrite. Calls are expected in the order Open, BusOn, Write, BusOff, Close.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using CanKingService.Data;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanLib;

namespace CanKingService.Devices
{
    public sealed class CanlibCanOutputChannel : IOutputChannel
    {
        private readonly CanlibCanChannel _canlibCanChannel;
        private readonly ILogger _logger;
        private readonly ITimestampService _timestampService;
        private CancellationTokenSource? _cancellationTokenSource;
        private Thread? _thread;
        /// <summary>
        /// Int32.MinValue means no open channel. Every method treats any negative value as closed,
        /// which fits canOpenChannel returning a negative status code on failure.
        /// </summary>
        private int _handle = Int32.MinValue;
        private ConcurrentQueue<CanFrameRecord>? _outputQueue;
        private AutoResetEvent? _queuedFrameExists;

        public CanlibCanOutputChannel(CanlibCanChannel canlibCanChannel, ILogger<CanlibCanOutputChannel> logger, ITimestampService timestampService)
        {
            _canlibCanChannel = canlibCanChannel;
            _logger = logger;
            _timestampService = timestampService;
        }

        /// <summary>
        /// Running is keyed on the thread reference, which only Start sets and only Stop clears.
        /// </summary>
        public bool IsStarted => _thread is not null;

        /// <summary>
        /// Returns false before BusOn or after BusOff, or if queueing throws. True means the frame
        /// was queued, not sent, because later canWrite failures are only logged.
        /// </summary>
        public bool Write(CanFrameRecord record)
        {
            try
            {
                if (!IsStarted || _outputQueue == null || _queuedFrameExists == null)
                {
                    return false;
                }
                _outputQueue.Enqueue(record);
                _queuedFrameExists.Set();
                return true;
            }
            catch (Exception) 
            { 
            }
            return false;
        }

        public bool Open()
        {
            // CANlib's no-init-access flag opens the channel without claiming the right to set bus
            // parameters, and override-exclusive lets it open even if another handle holds it
            // exclusively.
            var canOpenFlags = Canlib.canOPEN_NO_INIT_ACCESS
                             | Canlib.canOPEN_OVERRIDE_EXCLUSIVE;
            if (_canlibCanChannel.IsVirtual)
            {
                canOpenFlags |= Canlib.canOPEN_ACCEPT_VIRTUAL;
            }

            // FdIso adds the CAN FD flag and FdNonIso adds the non-ISO FD flag. Any other mode
            // opens classic CAN.
            if(_canlibCanChannel.Settings.CanMode == CanMode.FdIso)
            {
                canOpenFlags |= Canlib.canOPEN_CAN_FD;
            }
            else if (_canlibCanChannel.Settings.CanMode == CanMode.FdNonIso)
            {
                canOpenFlags |= Canlib.canOPEN_CAN_FD_NONISO;
            }

            var status = Canlib.canStatus.canOK;
            string error = string.Empty;

            var handle = Canlib.canOpenChannel(_canlibCanChannel.Number, canOpenFlags);
            // A negative result is a canStatus code, not a handle, so it is cast back to get error
            // text. _handle is left unchanged.
            if (handle < 0)
            {
                status = (Canlib.canStatus)handle;
                if(status.HasError(_canlibCanChannel.Number, "canOpenChannel", null, out error))
                {
                    _logger.LogError(AppLogEvents.Error, "{error}", error);
                }
                return false;
            }

            // Automatically re-sync hardware clock with PC time when going on bus.
            object autoResetTimeOnBusOn = _timestampService.Handle == null ? 1U : 0U;
            // The value is boxed as a uint because canIoCtl takes it by ref object. Auto-reset is
            // 1 only without a time domain, and 0 otherwise. A failure only warns and the open
            // still succeeds.
            status = Canlib.canIoCtl(handle, Canlib.canIOCTL_SET_BUSON_TIME_AUTO_RESET, ref autoResetTimeOnBusOn);
            if(status.HasError(_canlibCanChannel.Number, "canIoCtl", "canIOCTL_SET_BUSON_TIME_AUTO_RESET", out error))
            {
                _logger.LogWarning(AppLogEvents.Warning, "{error}", error);
            }

            if(_timestampService.Handle != null)
            {
                status = Canlib.kvTimeDomainAddHandle(_timestampService.Handle, handle);
                if(status.HasError(_canlibCanChannel.Number, "kvTimeDomainAddHandle", null, out error))
                {
                    _logger.LogWarning(AppLogEvents.Warning, "{error}", error);
                }
            }

            // The handle is stored only after setup, so a non-negative _handle means Open
            // completed.
            _handle = handle;

            return true;
        }

        public void Close()
        {
            // Calling Close with nothing open, or calling it twice, returns at once.
            if(_handle < 0)
            {
                return;
            }

            var status = Canlib.canStatus.canOK;
            string error = string.Empty;
            // The handle is removed from the time domain first, because it is no longer valid
            // after canClose.
            if (_timestampService.Handle != null)
            {
                status = Canlib.kvTimeDomainRemoveHandle(_timestampService.Handle, _handle);
                if(status.HasError(_canlibCanChannel.Number, "kvTimeDomainRemoveHandle", null, out error))
                {
                    _logger.LogWarning(AppLogEvents.Warning, "{error}", error);
                }
            }

            status = Canlib.canClose(_handle);
            if(status.HasError(_canlibCanChannel.Number, "canClose", null, out error))
            {
                _logger.LogError(AppLogEvents.Error, "{error}", error);
            }
            // The handle is reset even if canClose reported an error.
            _handle = Int32.MinValue;
        }

        public bool BusOn()
        {
            if (_handle < 0)
            {
                return false;
            }
            var status = Canlib.canBusOn(_handle);
            if(status.HasError(_canlibCanChannel.Number, "canBusOn", null, out string error))
            {
                _logger.LogError(AppLogEvents.Error, "{error}", error);
                return false;
            }
            // The writer thread starts only after canBusOn succeeds.
            return Start();
        }

        public void BusOff()
        {
            // Stop runs first so the thread stops calling canWrite before the bus goes off. It
            // runs even when no handle is open.
            Stop();
            if (_handle < 0)
            {
                return;
            }
            var status = Canlib.canBusOff(_handle);
            if(status.HasError(_canlibCanChannel.Number, "canBusOff", null, out string error))
            {
                _logger.LogError(AppLogEvents.Error, "{error}", error);
            }
        }

        private bool Start()
        {
            // When the thread is already running, pending frames are discarded and the signal
            // cleared, and the same thread carries on.
            if(IsStarted)
            {
                _outputQueue?.Clear();
                _queuedFrameExists?.Reset();
                return true;
            }
            _outputQueue = new ConcurrentQueue<CanFrameRecord>();
            _queuedFrameExists = new AutoResetEvent(false);
            _cancellationTokenSource = new CancellationTokenSource();
            // A background thread does not keep the process alive on exit.
            _thread = new Thread(ProcessLoop)
            {
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal,
            };
            _thread.Start(_cancellationTokenSource.Token);
            _logger.LogDebug("Output channel has been started");
            return true;
        }

        private void Stop()
        {
            if(IsStarted)
            {
                _cancellationTokenSource?.Cancel();
                // The loop sees cancellation within one 50 ms wait, so 500 ms normally covers the
                // join.
                _thread?.Join(TimeSpan.FromMilliseconds(500));
                _thread = null;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
                _outputQueue?.Clear();
                _outputQueue = null;
                _queuedFrameExists?.Dispose();
                _queuedFrameExists = null;
                _logger.LogDebug("Output channel has been stopped");
            }
        }

        private void ProcessLoop(object? state)
        {
            // The token arrives boxed as object through the thread start parameter.
            if(state is not CancellationToken cancellationToken)
            {
                return;
            }
            if(_handle < 0) 
            { 
                return;
            }
            try
            {
                Canlib.canStatus lastError = Canlib.canStatus.canOK;
                long lastErrorTime = 0;
                var watch = Stopwatch.StartNew();
                // The 50 ms wait timeout makes the loop recheck cancellation and the handle at
                // least that often, even with no frames.
                while (!cancellationToken.IsCancellationRequested && _handle >= 0)
                {
                    if (_queuedFrameExists?.WaitOne(TimeSpan.FromMilliseconds(50)) == true)
                    {
                        // An AutoResetEvent merges repeated Set calls into one wake-up, so one
                        // signal may cover many frames. The inner loop drains the queue until it
                        // is empty.
                        do
                        {
                            if (cancellationToken.IsCancellationRequested || _handle < 0)
                            {
                                break;
                            }
                            if (!(_outputQueue?.TryDequeue(out var record) ?? false))
                            {
                                break;
                            }
                            var status = Canlib.canWrite(_handle, record.Id, record.Data, record.DataLength, record.Flag);

                            if(status.HasError(_canlibCanChannel.Number, "canWrite", null, out string error))
                            {
                                // This throttles repeated errors. If canWrite fails with the same
                                // status at 0, 500 and 2100 ms, logs appear at 0 and 2100 only,
                                // since 2100 - 0 exceeds 2000. A different status is logged at
                                // once. Either way the frame is dropped and the next one is
                                // dequeued.
                                if (status == lastError && watch.ElapsedMilliseconds - lastErrorTime <= 2000)
                                {
                                    continue;
                                }
                                _logger.LogError(AppLogEvents.Error, "{error}", error);
                                lastError = status;
                                lastErrorTime = watch.ElapsedMilliseconds;
                            }
                        } while (true);
                    }
                }
            }
            catch(Exception)
            {
            }
            // This is reached both on normal exit and after a swallowed exception.
            _logger.LogDebug("Output channel ProcessLoop has been stopped");
        }
    }
}
