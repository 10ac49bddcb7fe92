/*
 * Queues CAN XL frames from callers and sends them from a background thread through the CANlib XL
 * event API. Open gets a channel handle and may add it to a time domain. BusOn turns the bus on
 * and then starts the sender thread. BusOff and Close stop that thread before they release the bus
 * or the handle. Write only enqueues a frame and signals an AutoResetEvent; the thread wakes,
 * drains the queue, builds one native event buffer per frame and calls canWriteXL. A negative
 * _handle means not open, and the send loops stop as soon as it goes negative.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Kvaser.CanLib;
using Microsoft.Extensions.Logging;

namespace Kvaser.Sdk.Can
{
    internal sealed class CanXLOutputChannel : ICanOutputChannel
    {
        private readonly CanChannel _canChannel;
        private readonly ILogger<CanXLOutputChannel> _logger;

        /// <summary>
        /// The token source, thread, queue and event exist only between Start and Stop and are null
        /// otherwise; Write and ProcessLoop check for null before using them.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        private Thread? _thread;

        private ConcurrentQueue<CanFrame>? _outputQueue;
        private AutoResetEvent? _queuedFrameExists;

        /// <summary>
        /// Holds the handle from canOpenChannel; int.MinValue, or any negative value, means not
        /// open, and BusOn, BusOff, Close and ProcessLoop all test for that.
        /// </summary>
        private int _handle;

        public CanXLOutputChannel(CanChannel canChannel)
        {
            _canChannel = canChannel;
            _logger = Logging.LoggerFactory.CreateLogger<CanXLOutputChannel>();
            _handle = int.MinValue;
        }

        /// <summary>
        /// Depends only on the thread field, which Start sets and Stop clears, so a channel that is
        /// open but not bus on reports false.
        /// </summary>
        public bool IsStarted => _thread is not null;

        /// <summary>
        /// Returns false without queuing while the sender thread is not running. The stored length
        /// index is the position of dataLength in CanFrame.ValidCanFdDataLengths, or -1 when
        /// dataLength is not an entry there. Any exception is swallowed and reported as false.
        /// </summary>
        public bool Write(int id, byte[] data, int dataLength, CanFrameFlags flags = CanFrameFlags.None)
        {
            try
            {
                if (!IsStarted || _outputQueue is null || _queuedFrameExists is null)
                {
                    return false;
                }

                _outputQueue.Enqueue(new CanFrame(_canChannel.Number, id, data, dataLength, Array.IndexOf(CanFrame.ValidCanFdDataLengths, dataLength), flags, 0));
                // Set comes after Enqueue so the woken thread finds the frame; several Sets before
                // one wake fold into one signal, which is enough because the thread drains the
                // whole queue.
                _queuedFrameExists.Set();
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Only CanXl and CanXlOnly are accepted. The XL open flag is always set, and the FD flag
        /// is added only for CanXl. Override-exclusive and no-init-access are always set, and
        /// virtual channels also get accept-virtual. Bus parameters are not set here.
        /// </summary>
        public bool Open(CanMode canMode, object? timeDomain)
        {
            if (canMode is not CanMode.CanXl and not CanMode.CanXlOnly)
            {
                Logging.LogErrorMsg(_logger, "Cannot open CAN XL output channel: canMode must be set to CanXl.");
                return false;
            }

            var openFlags = CanlibXL.canOPEN_CAN_XL;
            if (canMode == CanMode.CanXl)
            {
                openFlags |= Canlib.canOPEN_CAN_FD;
            }
            openFlags |= Canlib.canOPEN_OVERRIDE_EXCLUSIVE | Canlib.canOPEN_NO_INIT_ACCESS;
            if (_canChannel.IsVirtual)
            {
                openFlags |= Canlib.canOPEN_ACCEPT_VIRTUAL;
            }

            var errorText = string.Empty;
            var handle = Canlib.canOpenChannel(_canChannel.Number, openFlags);
            if (handle < 0)
            {
                if (((Canlib.canStatus)handle).HasError(_canChannel.Number, "canOpenChannel", null, out errorText))
                {
                    Logging.LogCanlibError(_logger, errorText);
                }
                return false;
            }

            // Auto-reset of the bus-on time is 1 without a time domain and 0 with one. A failure
            // here, or when joining the time domain, is only logged as a warning and Open still
            // succeeds.
            object value = timeDomain is null ? (uint)0x01 : (uint)0x00;
            var status = Canlib.canIoCtl(handle, Canlib.canIOCTL_SET_BUSON_TIME_AUTO_RESET, ref value);
            if (status.HasError(_canChannel.Number, "canIoCtl", "canIOCTL_SET_BUSON_TIME_AUTO_RESET", out errorText))
            {
                Logging.LogCanlibWarning(_logger, errorText);
            }

            if (timeDomain is not null)
            {
                status = Canlib.kvTimeDomainAddHandle(timeDomain, handle);
                if (status.HasError(_canChannel.Number, "kvTimeDomainAddHandle", null, out errorText))
                {
                    Logging.LogCanlibWarning(_logger, errorText);
                }
            }

            // The handle is stored only at the end, so a failed canOpenChannel leaves the channel
            // closed.
            _handle = handle;
            return true;
        }

        /// <summary>
        /// Stop runs first so the sender thread no longer writes on the handle when it is closed.
        /// The handle is reset to int.MinValue even when canClose reports an error. Callers should
        /// pass the same time domain they gave to Open.
        /// </summary>
        public void Close(object? timeDomain)
        {
            Stop();

            if (_handle < 0)
            {
                return;
            }

            var errorText = string.Empty;
            if (timeDomain is not null)
            {
                var status = Canlib.kvTimeDomainRemoveHandle(timeDomain, _handle);
                if (status.HasError(_canChannel.Number, "kvTimeDomainRemoveHandle", null, out errorText))
                {
                    Logging.LogCanlibWarning(_logger, errorText);
                }
            }
            if (Canlib.canClose(_handle).HasError(_canChannel.Number, "canClose", null, out errorText))
            {
                Logging.LogCanlibError(_logger, errorText);
            }
            _handle = int.MinValue;
        }

        /// <summary>
        /// Fails while not open. If the thread is already running, Start keeps it and discards the
        /// queued frames.
        /// </summary>
        public bool BusOn()
        {
            if (_handle < 0)
            {
                return false;
            }

            var status = Canlib.canBusOn(_handle);
            if (status.HasError(_canChannel.Number, "canBusOn", null, out var errorText))
            {
                Logging.LogCanlibError(_logger, errorText);
                return false;
            }

            return Start();
        }

        /// <summary>
        /// Stop cancels the thread and waits for it, so frames still queued are flushed by the
        /// drain loop in ProcessLoop before canBusOff runs.
        /// </summary>
        public void BusOff()
        {
            Stop();

            if (_handle < 0)
            {
                return;
            }

            var status = Canlib.canBusOff(_handle);
            if (status.HasError(_canChannel.Number, "canBusOff", null, out var errorText))
            {
                Logging.LogCanlibError(_logger, errorText);
            }
        }

        /// <summary>
        /// A running thread is kept, but pending frames are dropped and the event is reset.
        /// Otherwise new queue, event and token are made. The thread is a background thread, so it
        /// does not keep the process alive, and it gets the token as its start argument.
        /// </summary>
        private bool Start()
        {
            if (IsStarted)
            {
                _outputQueue?.Clear();
                _queuedFrameExists?.Reset();
                return true;
            }

            _outputQueue = new ConcurrentQueue<CanFrame>();
            _queuedFrameExists = new AutoResetEvent(false);
            _cancellationTokenSource = new CancellationTokenSource();
            _thread = new Thread(ProcessLoop)
            {
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            _thread.Start(_cancellationTokenSource.Token);

            Logging.LogDebugMsg(_logger, "Output channel has been started");
            return true;
        }

        /// <summary>
        /// The join waits at most 500 ms. The queue is cleared after the join, so frames the thread
        /// did not send by then are dropped.
        /// </summary>
        private void Stop()
        {
            if (IsStarted)
            {
                _cancellationTokenSource?.Cancel();
                _thread?.Join(TimeSpan.FromMilliseconds(500));
                _thread = null;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
                _outputQueue?.Clear();
                _outputQueue = null;
                _queuedFrameExists?.Dispose();
                _queuedFrameExists = null;

                Logging.LogDebugMsg(_logger, "Output channel has been stopped");
            }
        }

        /// <summary>
        /// The state must be the CancellationToken given by Start; anything else ends the thread at
        /// once.
        /// </summary>
        private void ProcessLoop(object? state)
        {
            if (state is not CancellationToken cancellationToken)
            {
                return;
            }

            if (_handle < 0)
            {
                return;
            }

            try
            {
                var lastError = Canlib.canStatus.canOK;
                var lastErrorTime = 0L;
                var sw = Stopwatch.StartNew();

                // The 50 ms wait timeout lets the loop see cancellation or a closed handle within
                // about 50 ms even when no frame arrives.
                while (!cancellationToken.IsCancellationRequested && _handle >= 0)
                {
                    if (_queuedFrameExists?.WaitOne(TimeSpan.FromMilliseconds(50)) ?? false)
                    {
                        // Sends every queued frame after one signal and stops when the queue is
                        // empty or on cancellation.
                        while (!cancellationToken.IsCancellationRequested && _handle >= 0)
                        {
                            if (!(_outputQueue?.TryDequeue(out var frame) ?? false))
                            {
                                break;
                            }

                            // The native buffer is sized for this frame's data and is freed at the
                            // end of each pass by the using declaration.
                            using var txEvent = new CanlibXL.EventMsg(frame.DataLength);
                            // Header returns a copy of the native struct, so the copy is changed
                            // here and written back below. Each CanFrameFlags bit maps to the
                            // header flag of the same meaning, and the timestamp is zeroed.
                            var hdr = txEvent.Header;
                            hdr.tag = CanlibXL.kvEventTag.kvEVENT_TRANSMIT_XL_MSG;
                            CanlibXL.kvEventHdrFlags flags = CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_NONE;
                            if (frame.Flags.HasFlag(CanFrameFlags.Rtr))
                            {
                                flags |= CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_RTR;
                            }

                            if (frame.Flags.HasFlag(CanFrameFlags.FdFdf))
                            {
                                flags |= CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_FDF;
                            }

                            if (frame.Flags.HasFlag(CanFrameFlags.FdBrs))
                            {
                                flags |= CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_BRS;
                            }

                            if (frame.Flags.HasFlag(CanFrameFlags.FdEsi))
                            {
                                flags |= CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_ESI;
                            }

                            if (frame.Flags.HasFlag(CanFrameFlags.SingleShot))
                            {
                                flags |= CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_SINGLE_SHOT;
                            }

                            if (frame.Flags.HasFlag(CanFrameFlags.XlXlf))
                            {
                                flags |= CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_XLF;
                            }

                            hdr.flags = flags;
                            hdr.timestamp = 0;
                            txEvent.Header = hdr;

                            // kvEVENT_VCID is the mask 0xFF0000, so XlVcid sets all eight bits of
                            // that field; for example id 0x123 with XlVcid becomes 0x00FF0123.
                            txEvent.Id = (uint)frame.Id;
                            if (frame.ExtendedId)
                            {
                                txEvent.Id |= (uint)CanlibXL.kvEventIdFlags.kvEVENT_EFF; //Extended identifier
                            }
                            if (frame.Flags.HasFlag(CanFrameFlags.XlVcid))
                            {
                                txEvent.Id |= (uint)CanlibXL.kvEventIdFlags.kvEVENT_VCID; //VCID
                            }

                            txEvent.Length = (ushort)frame.DataLength;

                            // Only DataLength bytes: the pooled Data array may be longer than the buffer.
                            txEvent.SetData(frame.Data.AsSpan(0, frame.DataLength));

                            var stat = txEvent.WriteXL(_handle);

                            // Errors are logged at most once per status code every 2000 ms. A
                            // status that differs from the last one logged is logged at once. For
                            // example, the same error repeating every millisecond is logged about
                            // once every two seconds.
                            if (stat.HasError(_canChannel.Number, "canWriteXL", null, out var errorText))
                            {
                                if (stat != lastError || (sw.ElapsedMilliseconds - lastErrorTime) > 2000)
                                {
                                    Logging.LogCanlibError(_logger, errorText);
                                    lastError = stat;
                                    lastErrorTime = sw.ElapsedMilliseconds;
                                }
                            }
                        }
                    }
                }

                //Clean up all the pending write;
                while (_handle >= 0)
                {
                    // Runs after cancellation and sends the frames still queued, with the same
                    // encoding and the same error throttling, until the queue is empty or the
                    // handle is closed.
                    if (!(_outputQueue?.TryDequeue(out var frame) ?? false))
                    {
                        break;
                    }

                    using var txEvent = new CanlibXL.EventMsg(frame.DataLength);
                    var hdr = txEvent.Header;
                    hdr.tag = CanlibXL.kvEventTag.kvEVENT_TRANSMIT_XL_MSG;
                    CanlibXL.kvEventHdrFlags flags = CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_NONE;
                    if (frame.Flags.HasFlag(CanFrameFlags.Rtr))
                    {
                        flags |= CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_RTR;
                    }

                    if (frame.Flags.HasFlag(CanFrameFlags.FdFdf))
                    {
                        flags |= CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_FDF;
                    }

                    if (frame.Flags.HasFlag(CanFrameFlags.FdBrs))
                    {
                        flags |= CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_BRS;
                    }

                    if (frame.Flags.HasFlag(CanFrameFlags.FdEsi))
                    {
                        flags |= CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_ESI;
                    }

                    if (frame.Flags.HasFlag(CanFrameFlags.SingleShot))
                    {
                        flags |= CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_SINGLE_SHOT;
                    }

                    if (frame.Flags.HasFlag(CanFrameFlags.XlXlf))
                    {
                        flags |= CanlibXL.kvEventHdrFlags.kvEVENT_FLAG_XLF;
                    }

                    hdr.flags = flags;
                    hdr.timestamp = 0;
                    txEvent.Header = hdr;

                    txEvent.Id = (uint)frame.Id;
                    if (frame.ExtendedId)
                    {
                        txEvent.Id |= (uint)CanlibXL.kvEventIdFlags.kvEVENT_EFF; //Extended identifier
                    }
                    if (frame.Flags.HasFlag(CanFrameFlags.XlVcid))
                    {
                        txEvent.Id |= (uint)CanlibXL.kvEventIdFlags.kvEVENT_VCID; //VCID
                    }

                    txEvent.Length = (ushort)frame.DataLength;

                    txEvent.SetData(frame.Data.AsSpan(0, frame.DataLength));

                    var stat = txEvent.WriteXL(_handle);

                    if (stat.HasError(_canChannel.Number, "canWriteXL", null, out var errorText))
                    {
                        if (stat != lastError || (sw.ElapsedMilliseconds - lastErrorTime) > 2000)
                        {
                            Logging.LogCanlibError(_logger, errorText);
                            lastError = stat;
                            lastErrorTime = sw.ElapsedMilliseconds;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Any exception ends the thread without a log of its own; this debug message is still
            // written.
            Logging.LogDebugMsg(_logger, "Output channel ProcessLoop has been stopped");
        }
    }
}
