/*
 * Sends CAN frames on one channel through its own canlib handle. Write queues frames from any
 * thread and signals an event, and a background thread started by BusOn dequeues them and passes
 * them to canWrite. Open must come first and gets a handle without init access; BusOff and Close
 * stop the writer before turning the bus off or closing the handle. The writer retries briefly
 * when the transmit buffer is full, skips frames whose data is too long, and rate-limits repeated
 * error logs.
 */
using System;
using System.Collections.Concurrent;
using Kvaser.CanLib;
using Microsoft.Extensions.Logging;
using static Kvaser.CanLib.Canlib;

namespace Kvaser.Sdk.Can;

/// <summary>
/// Manages the output channel. Responsible for packaging and sending messages to the CAN bus.
/// </summary>
internal sealed class CanOutputChannel : ICanOutputChannel
{
    /// <summary>
    /// Further failed attempts allowed after an initial canERR_TXBUFOFL before retrying is switched
    /// off.
    /// </summary>
    private const int MaxTxBufferOverflowRetries = 5;
    private readonly CanChannel _canChannel;
    private readonly ILogger<CanOutputChannel> _logger;

    private System.Threading.CancellationTokenSource _cancellationTokenSource;
    private System.Threading.Thread _thread;
    /// <summary>
    /// Filled by Write on any thread and drained only by ProcessLoop; it is recreated on a fresh
    /// Start and nulled by Stop.
    /// </summary>
    private ConcurrentQueue<CanFrame> _outputQueue;
    /// <summary>
    /// One Set wakes the writer once, and the writer then drains the whole queue, so several writes
    /// between wake-ups are all sent.
    /// </summary>
    private System.Threading.AutoResetEvent _queuedFrameExists;
    /// <summary>
    /// Canlib handle, or Int32.MinValue while closed; a negative value means no handle.
    /// </summary>
    private int _handle;

    public CanOutputChannel(CanChannel canChannel)
    {
        _canChannel = canChannel;
        _logger = Logging.LoggerFactory.CreateLogger<CanOutputChannel>();
        _handle = Int32.MinValue;
    }

    public bool IsStarted => _thread != null;

    /// <summary>
    /// A true result means the frame was queued, not that it was sent; it returns false when the
    /// writer is not running or when building the frame throws. Queued frames carry timestamp 0,
    /// and a length missing from ValidCanFdDataLengths gets table index -1.
    /// </summary>
    public bool Write(int id, byte[] data, int dataLength, CanFrameFlags flags = CanFrameFlags.None)
    {
        try
        {
            if (!IsStarted || _outputQueue == null || _queuedFrameExists == null)
            {
                return false;
            }

            _outputQueue.Enqueue(new CanFrame(_canChannel.Number, id, data, dataLength, Array.IndexOf(CanFrame.ValidCanFdDataLengths, dataLength), flags, 0));
            _queuedFrameExists.Set();

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool Open(CanMode canMode, object timeDomain)
    {
        if (canMode == CanMode.CanXl || canMode == CanMode.CanXlOnly)
        {
            Logging.LogErrorMsg(_logger, "Cannot open CAN output channel: CAN XL is not supported in canlib.");
            return false;
        }

        // The handle never requests init access, and no bus timing is set here.
        var flags = Canlib.canOPEN_NO_INIT_ACCESS | Canlib.canOPEN_OVERRIDE_EXCLUSIVE;
        if (_canChannel.IsVirtual)
        {
            flags |= Canlib.canOPEN_ACCEPT_VIRTUAL;
        }

        switch (canMode)
        {
            case CanMode.CanFd:
                flags |= Canlib.canOPEN_CAN_FD;
                break;
            case CanMode.CanFdNoniso:
                flags |= Canlib.canOPEN_CAN_FD_NONISO;
                break;
        }

        var message = String.Empty;

        var handle = canOpenChannel(_canChannel.Number, flags);
        if (handle < 0)
        {
            if (((canStatus)handle).HasError(_canChannel.Number, $"{nameof(canOpenChannel)}", null, out message))
            {
                Logging.LogCanlibError(_logger, message);
            }

            return false;
        }

        // Bus-on timestamp auto reset is always enabled here, whether or not a time domain is
        // given; a failure only warns.
        object initialValue = (uint)1;
        if (canIoCtl(handle, Canlib.canIOCTL_SET_BUSON_TIME_AUTO_RESET, ref initialValue).HasError(_canChannel.Number, $"{nameof(canIoCtl)}", "canIOCTL_SET_BUSON_TIME_AUTO_RESET", out message))
        {
            Logging.LogCanlibWarning(_logger, message);
        }

        // The time-domain join happens only when a domain is given; a failure only warns.
        if (timeDomain != null && kvTimeDomainAddHandle(timeDomain, handle).HasError(_canChannel.Number, $"{nameof(kvTimeDomainAddHandle)}", null, out message))
        {
            Logging.LogCanlibWarning(_logger, message);
        }

        _handle = handle;

        return true;
    }

    /// <summary>
    /// Stops the writer first, then leaves the time domain and closes the handle. Errors are only
    /// logged, and the handle is reset regardless.
    /// </summary>
    public void Close(object timeDomain)
    {
        Stop();

        if (_handle < 0)
        {
            return;
        }

        var message = String.Empty;

        if (timeDomain != null && kvTimeDomainRemoveHandle(timeDomain, _handle).HasError(_canChannel.Number, $"{nameof(kvTimeDomainRemoveHandle)}", null, out message))
        {
            Logging.LogCanlibWarning(_logger, message);
        }

        if (canClose(_handle).HasError(_canChannel.Number, $"{nameof(canClose)}", null, out message))
        {
            Logging.LogCanlibError(_logger, message);
        }

        _handle = Int32.MinValue;
    }

    /// <summary>
    /// Returns false without a handle or when canBusOn fails; otherwise it starts the writer, or
    /// restarts it if it is already running.
    /// </summary>
    public bool BusOn()
    {
        if (_handle < 0)
        {
            return false;
        }

        var message = String.Empty;

        if (canBusOn(_handle).HasError(_canChannel.Number, $"{nameof(canBusOn)}", null, out message))
        {
            Logging.LogCanlibError(_logger, message);
            return false;
        }

        return Start();
    }

    public void BusOff()
    {
        // The writer stops before the bus goes off, which discards any frames still queued.
        Stop();

        if (_handle < 0)
        {
            return;
        }

        var message = String.Empty;

        if (canBusOff(_handle).HasError(_canChannel.Number, $"{nameof(canBusOff)}", null, out message))
        {
            Logging.LogCanlibError(_logger, message);
        }
    }

    private bool Start()
    {
        if (IsStarted)
        {
            // A running writer keeps its queue and event but drops pending frames and clears any
            // pending signal.
            _outputQueue?.Clear();
            _queuedFrameExists?.Reset();
            return true;
        }

        _outputQueue = new ConcurrentQueue<CanFrame>();
        _queuedFrameExists = new System.Threading.AutoResetEvent(false);
        _cancellationTokenSource = new System.Threading.CancellationTokenSource();
        _thread = new System.Threading.Thread(ProcessLoop)
        {
            IsBackground = true,
            Priority = System.Threading.ThreadPriority.AboveNormal,
        };
        _thread.Start(_cancellationTokenSource.Token);
        Logging.LogDebugMsg(_logger, "Output channel has been started");

        return true;
    }

    private void Stop()
    {
        if (IsStarted)
        {
            _cancellationTokenSource?.Cancel();
            // The writer wakes at least every 50 ms to check the token. The queue and event are
            // cleared even if the join times out, and Write then returns false because they are
            // null.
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
    /// Loops until cancellation or a negative handle. It waits on the event, writes every queued
    /// frame, and then sends any frames still queued before the thread exits.
    /// </summary>
    private void ProcessLoop(object state)
    {
        if (state is not System.Threading.CancellationToken cancellationToken)
        {
            return;
        }

        if (_handle < 0)
        {
            return;
        }

        try
        {
            // Track last canlib error to enable rate-limited logs
            var lastError = canStatus.canOK;
            // Stopwatch time of the last logged canWrite error, used with lastError for rate
            // limiting.
            var lastErrorTime = 0L;

            // One buffer reused for every frame's payload.
            var outData = new byte[CanFrame.MaxCanFdDataLength];
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Shared across frames: once disabled, later overflows are not retried until some
            // write returns canOK.
            bool retriesEnabled = true;

            while (!cancellationToken.IsCancellationRequested && _handle >= 0)
            {
                // Wait up to 50ms for a frame to be written to the output queue
                if ((_queuedFrameExists?.WaitOne(TimeSpan.FromMilliseconds(50))).GetValueOrDefault())
                {
                    while (!cancellationToken.IsCancellationRequested && _handle >= 0 && _outputQueue?.TryDequeue(out var frame) == true)
                    {
                            // Only the first DataLength bytes are copied, and only DataLength is
                            // passed to canWrite, so leftover bytes from an earlier frame are not
                            // sent.
                            if (frame.DataLength > 0 && frame.DataLength <= outData.Length)
                            {
                                Array.Copy(frame.Data, 0, outData, 0, frame.DataLength);
                            }
                            else if (frame.DataLength == 0)
                            {
                                Array.Clear(outData, 0, outData.Length);
                            }
                            else
                            {
                                // Oversized frames are skipped without any log.
                                continue; // data length above max FD length
                            }

                        var safeFlags = SanitizeFrameFlags(frame.Flags);
                        var status = canWrite(_handle, frame.Id, outData, frame.DataLength, (int)safeFlags);

                        // If the TX FIFO is full, wait a short time for the driver/HW to drain and retry
                        if (status == canStatus.canERR_TXBUFOFL && retriesEnabled)
                        {
                            var retries = 0;
                            while (status == canStatus.canERR_TXBUFOFL)
                            {
                                System.Threading.Thread.Sleep(0);
                                status = canWrite(_handle, frame.Id, outData, frame.DataLength, (int)safeFlags);
                                if (status == canStatus.canERR_TXBUFOFL)
                                {
                                    retries++;
                                    if (retries == MaxTxBufferOverflowRetries)
                                    {
                                        // Disable retries if more than MaxTxBufferOverflowRetries in a row
                                        retriesEnabled = false;
                                        break;
                                    }
                                }
                            }
                        }

                        if (status == canStatus.canOK)
                        {
                            retriesEnabled = true;
                        }
                        // Log any failure, but rate-limit repeated identical errors
                        // Note: tight loops sending the same invalid frames can spam logs.
                        if (status.HasError(_canChannel.Number, $"{nameof(canWrite)}", null, out var message))
                        {
                            // A repeated identical status is logged at most once every 2000 ms,
                            // while a different status is logged at once. For example, TXBUFOFL at
                            // 100 ms and again at 1500 ms logs only the first.
                            if (status != lastError || (sw.ElapsedMilliseconds - lastErrorTime) > 2000 /* ms */)
                            {
                                Logging.LogCanlibError(_logger, message);
                                lastError = status;
                                lastErrorTime = sw.ElapsedMilliseconds;
                            }
                        }
                    }
                }
            }

            // Drain remaining frames
            while (_handle >= 0 && _outputQueue?.TryDequeue(out var frame) == true)
            {
                    if (frame.DataLength > 0 && frame.DataLength <= outData.Length)
                    {
                        Array.Copy(frame.Data, 0, outData, 0, frame.DataLength);
                    }
                    else if (frame.DataLength == 0)
                    {
                        Array.Clear(outData, 0, outData.Length);
                    }
                    else
                    {
                        continue; // data length above max FD length
                    }

                CanFrameFlags safeFlags = SanitizeFrameFlags(frame.Flags);
                var status = canWrite(_handle, frame.Id, outData, frame.DataLength, (int)safeFlags);

                // If the TX FIFO is full, wait a short time for the driver/HW to drain and retry
                if (status == canStatus.canERR_TXBUFOFL && retriesEnabled)
                {
                    var retries = 0;
                    while (status == canStatus.canERR_TXBUFOFL)
                    {
                        System.Threading.Thread.Sleep(0);
                        status = canWrite(_handle, frame.Id, outData, frame.DataLength, (int)safeFlags);
                        if (status == canStatus.canERR_TXBUFOFL)
                        {
                            retries++;
                            if (retries == MaxTxBufferOverflowRetries)
                            {
                                // Disable retries if more than MaxTxBufferOverflowRetries in a row
                                retriesEnabled = false;
                                break;
                            }
                        }
                    }
                }

                if (status == canStatus.canOK)
                {
                    retriesEnabled = true;
                }

                // Log any failure, but rate-limit repeated identical errors
                // Note: tight loops sending the same invalid frames can spam logs.
                if (status.HasError(_canChannel.Number, $"{nameof(canWrite)}", null, out var message))
                {
                    if (status != lastError || (sw.ElapsedMilliseconds - lastErrorTime) > 2000 /* ms */)
                    {
                        Logging.LogCanlibError(_logger, message);
                        lastError = status;
                        lastErrorTime = sw.ElapsedMilliseconds;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        Logging.LogDebugMsg(_logger, "Output channel ProcessLoop has been stopped");
    }

    /// <summary>
    /// Masks flags down to the listed bits, so any other bit, such as one set on a received frame,
    /// is cleared before it reaches canWrite.
    /// </summary>
    private static CanFrameFlags SanitizeFrameFlags(CanFrameFlags flags)
    {
        const CanFrameFlags allowed =
            CanFrameFlags.Rtr |
            CanFrameFlags.Std |
            CanFrameFlags.Ext |
            CanFrameFlags.ErrorFrame |
            CanFrameFlags.DelayMsg |
            CanFrameFlags.SingleShot |
            CanFrameFlags.FdFdf |
            CanFrameFlags.FdBrs;

        return flags & allowed;
    }

}
