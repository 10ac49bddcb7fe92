/*
 * Generates periodic CAN or LIN traffic, and sends queued frame sequences on a fixed schedule.
 * PeriodicTransmissionData builds frames from its settings on each tick of a variable
 * high-performance timer. Each tick sends a burst and can randomise the data length, the data and
 * the identifier, or scan identifiers through a range. It reports changes in send success to the
 * stream node and returns the delay before the next tick. Reaching NumberOfMessages makes the
 * measurement manager stop the run, and the instance stops itself. QueuedTransmissionData sends a
 * fixed number of frames on its own background thread at FirstFrameTimeMs plus SeparationTimeMs
 * per index, and completes a task whether it ends by finishing, cancellation, a rejected frame or
 * an exception.
 */
using System.Diagnostics;
using CanKingService.DataFlows.Sources;
using CanKingService.Misc;
using CanKingService.Services;
using Microsoft.Extensions.Logging;
using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.Data;

/// <summary>
/// The returned bool is taken as send success by ReportSendStatus; false puts an error status on
/// the source node.
/// </summary>
public delegate bool WriteDelegate(int id, byte[] data, int dataLength, Kvaser.Sdk.Can.CanFrameFlags flags);

public delegate bool LinWriteDelegate(int id, byte[] data, int dataLength, Kvaser.Sdk.Lin.LinFrameFlags flags);

public class PeriodicTransmissionData : IDisposable
{
    private readonly string _identifier;
    private readonly string? _sourceIdentifier;
    private readonly string? _name;
    private readonly MeasurementManager _measurementManager;
    private readonly ILogger<TrafficGeneratorNode>? _logger;
    private readonly Random _random = new Random();
    /// <summary>
    /// Non-null while running; IsStarted depends on this, and Stop sets it back to null.
    /// </summary>
    private IDisposable? _timer;
    /// <summary>
    /// Incremented with Interlocked from the timer callback and reset to zero by each Start; it
    /// counts every attempt, including failed sends.
    /// </summary>
    private int _counter;
    private const int MaxLinIdentifier = 0x3F;
    private const int MaxLinDataLength = 8;
    private const int MaxCanDataLength = 8;
    private const int MaxFdDataLength = Kvaser.Sdk.Can.CanFrame.MaxCanFdDataLength;
    private const int MinXlDataLength = 1;
    private const int MaxXlDataLength = Kvaser.Sdk.Can.CanFrame.MaxCanXlDataLength;
    private const int MaxStandardIdentifier = 0x7FF;
    private const int MaxExtendedIdentifier = 0x1FFFFFFF;
    /// <summary>
    /// Last identifier produced by the scan; -1 makes the next scan begin at IdentifierMin. Start
    /// does not reset it, so a restarted scan continues from where it left off.
    /// </summary>
    private int _lastIdentifier = -1;
    /// <summary>
    /// Null before the first send, and that null counts as success: a first successful send reports
    /// nothing, while a first failure reports an error.
    /// </summary>
    private bool? _prevSendStatus;

    /// <summary>
    /// Without a source identifier and a name, Stop and ReportSendStatus never send node status and
    /// nothing is logged, because both require those two fields.
    /// </summary>
    public PeriodicTransmissionData(string identifier, PeriodicTransmissionSettings settings, MeasurementManager measurementManager)
    {
        _identifier = identifier;
        Settings = settings;
        _measurementManager = measurementManager;
    }
    public PeriodicTransmissionData(string identifier, string sourceIdentifier, string name, PeriodicTransmissionSettings settings, MeasurementManager measurementManager, ILogger<TrafficGeneratorNode> logger)
    {
        _identifier = identifier;
        _sourceIdentifier = sourceIdentifier;
        _name = name;
        Settings = settings;
        _measurementManager = measurementManager;
        _logger = logger;
    }

    public string Identifier => _identifier;

    public PeriodicTransmissionSettings Settings { get; set; }

    /// <summary>
    /// Read from the current Settings on each access, so a frame change made through UpdateSettings
    /// affects the next write.
    /// </summary>
    private Kvaser.Sdk.Can.CanFrameFlags CanFlags
    {
        get
        {
            var flags = Settings.Frame.CanFrameFlags;
            return flags is null ? Kvaser.Sdk.Can.CanFrameFlags.None : flags.ToServiceFlags();
        }
    }

    private Kvaser.Sdk.Lin.LinFrameFlags LinFlags
    {
        get
        {
            var flags = Settings.Frame.LinFrameFlags;
            return flags is null ? Kvaser.Sdk.Lin.LinFrameFlags.None : flags.ToServiceFlags();
        }
    }

    public bool IsStarted => _timer is not null;
    /// <summary>
    /// A NumberOfMessages of zero or less never finishes. With 10, HasFinished turns true right
    /// after the tenth frame is counted.
    /// </summary>
    public bool HasFinished => Settings.NumberOfMessages > 0 && _counter >= Settings.NumberOfMessages;

    /// <summary>
    /// Stop also clears the source node's error status and raises PeriodicTransmissionStopped, so
    /// disposing an idle instance still raises that event.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        Stop();
    }

    /// <summary>
    /// The timer keeps running. TransmitFnc and NextInterval read Settings on each tick, so the new
    /// values, including the interval, apply from the next tick.
    /// </summary>
    public void UpdateSettings(PeriodicTransmissionSettings newSettings)
    {
        Settings = newSettings;
    }

    public void Start(WriteDelegate frameWriter)
    {
        ArgumentNullException.ThrowIfNull(frameWriter);
        // The lambda reads CanFlags on each write rather than capturing it once, so flags follow
        // later settings changes.
        Start(Kvaser.Sdk.Protocols.CAN, (id, data, dataLength) => frameWriter(id, data, dataLength, CanFlags));
    }

    public void Start(LinWriteDelegate frameWriter)
    {
        ArgumentNullException.ThrowIfNull(frameWriter);
        Start(Kvaser.Sdk.Protocols.LIN, (id, data, dataLength) => frameWriter(id, data, dataLength, LinFlags));
    }

    /// <summary>
    /// Disposes any running timer before starting a new one, so calling Start again restarts
    /// instead of running two timers. The first delay comes from NextInterval, and after that
    /// TransmitFnc returns each following delay.
    /// </summary>
    private void Start(Kvaser.Sdk.Protocols protocol, FrameWriter frameWriter)
    {
        _timer?.Dispose();
        _counter = 0;
        _timer = HighPerformanceTimer.StartVariableTimer(() => TransmitFnc(protocol, frameWriter), TimeSpan.FromMilliseconds(NextInterval()));
        _measurementManager.RaiseMeasurementEvent(new MeasurementEventArgs { EventType = MeasurementEvent.PeriodicTransmissionStarted, Identifier = _identifier });
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;

        // The empty Errors string clears an error that ReportSendStatus may have set earlier.
        if (_sourceIdentifier != null && _name != null)
        {
            // Clear any error status from the source node
            _measurementManager.StreamNode?.SendStatus(new Kvaser.CanKing.Protos.Status.NodeStatus
            {
                NodeId = _sourceIdentifier,
                NodeName = _name,
                StreamId = _measurementManager.StreamNode!.Identifier,
                ErrorStatus = new Kvaser.CanKing.Protos.Status.ErrorStatus { Errors = string.Empty }
            }
);
        }
        _measurementManager.RaiseMeasurementEvent(new MeasurementEventArgs { EventType = MeasurementEvent.PeriodicTransmissionStopped, Identifier = _identifier });
    }

    private delegate bool FrameWriter(int id, byte[] data, int dataLength);

    /// <summary>
    /// Burst size: with RandomBurstSize and bounds 2 and 5, Next(2, 6) yields 2 to 5. If the bounds
    /// are non-positive or min is not below max, ConstantBurstSize is used.
    /// </summary>
    private TimeSpan TransmitFnc(Kvaser.Sdk.Protocols protocol, FrameWriter output)
    {
        var frame = Settings.Frame;
        bool linTransmit = protocol == Kvaser.Sdk.Protocols.LIN;
        var canFlags = CanFlags;
        int packetCount = Settings.RandomBurstSize switch
        {
            false => Settings.ConstantBurstSize,
            true when Settings.RandomBurstSizeMin > 0
                && Settings.RandomBurstSizeMax > 0
                && Settings.RandomBurstSizeMin < Settings.RandomBurstSizeMax => _random.Next(Settings.RandomBurstSizeMin, Settings.RandomBurstSizeMax + 1),
            _ => Settings.ConstantBurstSize
        };
        for (int i = 0; i < packetCount; ++i)
        {
            bool sendStatus;
            // A new buffer is built only when some randomisation or scanning is on; otherwise the
            // configured frame is sent unchanged.
            if (Settings is { RandomDataLength: true } or { RandomMessageData: true } or { RandomIdentifier: true } or { ScanIdentifier: true })
            {
                int dataLength = frame.Data.Count;
                if (Settings.RandomDataLength)
                {
                    if (linTransmit)
                    {
                        // With random data, the LIN length ranges from 0 to 8. Otherwise it is
                        // capped by the configured bytes, so 4 configured bytes give 0 to 4 and
                        // the copy below stays in range.
                        int maxLinDataLength = Settings.RandomMessageData ? MaxLinDataLength : Math.Min(dataLength, MaxLinDataLength);
                        dataLength = _random.Next(0, maxLinDataLength + 1);
                    }
                    else if (canFlags.HasFlag(Kvaser.Sdk.Can.CanFrameFlags.FdFdf))
                    {
                        // Draws lengths until one is in the SDK's valid CAN FD length list.
                        // Without random data the maximum is the configured byte count. The FdFdf
                        // check comes before XlXlf, so FD wins if both flags are set.
                        int maxFdDataLength = Settings.RandomMessageData ? MaxFdDataLength : dataLength;
                        do
                        {
                            dataLength = _random.Next(0, maxFdDataLength + 1);
                        } while (!Kvaser.Sdk.Can.CanFrame.ValidCanFdDataLengths.Contains(dataLength));
                    }
                    else if (canFlags.HasFlag(Kvaser.Sdk.Can.CanFrameFlags.XlXlf))
                    {
                        int maxXlDataLength = Settings.RandomMessageData ? MaxXlDataLength : dataLength;
                        // XL lengths start at MinXlDataLength, so an XL frame never gets zero data
                        // bytes.
                        dataLength = _random.Next(MinXlDataLength, maxXlDataLength + 1);
                    }
                    else
                    {
                        // Classic CAN ranges from 0 to 8 with random data, or from 0 to the
                        // configured byte count when the bytes are copied.
                        int maxDataLength = Settings.RandomMessageData ? MaxCanDataLength : dataLength;
                        dataLength = _random.Next(0, maxDataLength + 1);
                    }
                }
                var data = new byte[dataLength];
                for (int dataIndex = 0; dataIndex < dataLength; ++dataIndex)
                {
                    // Without random data this copies the first dataLength configured bytes; the
                    // length limits above keep dataIndex inside frame.Data.
                    data[dataIndex] = Settings.RandomMessageData ? (byte)_random.Next(0, byte.MaxValue + 1) : (byte)frame.Data[dataIndex];
                }

                int id = frame.Id;
                // The identifier limit is 0x3F for LIN, 0x1FFFFFFF for extended CAN and 0x7FF for
                // standard CAN; both range bounds must lie within it.
                int identifierLimit = linTransmit
                    ? MaxLinIdentifier
                    : canFlags.HasFlag(Kvaser.Sdk.Can.CanFrameFlags.Ext)
                        ? MaxExtendedIdentifier
                        : MaxStandardIdentifier;

                // Random identifiers take precedence over scanning when both are enabled. A range
                // from 0x100 to 0x10F calls Next(0x100, 0x110). An invalid or incomplete range
                // keeps frame.Id.
                if (Settings is { RandomIdentifier: true, IdentifierMin: { } imin, IdentifierMax: { } imax }
                    && imin >= 0 && imin <= identifierLimit
                    && imax >= 0 && imax <= identifierLimit
                    && imin < imax)
                {
                    id = _random.Next(imin, imax + 1);
                }
                else if (Settings is { ScanIdentifier: true, IdentifierMin: { } smin, IdentifierMax: { } smax }
                    && smin >= 0 && smin <= identifierLimit
                    && smax >= 0 && smax <= identifierLimit
                    && smin < smax)
                {
                    // Scanning from 0x10 to 0x12 sends 0x10, 0x11, 0x12, then wraps to 0x10. If
                    // the range is later moved so that the last identifier + 1 falls outside it,
                    // the scan restarts at smin.
                    if (_lastIdentifier < 0)
                    {
                        id = smin;
                    }
                    else
                    {
                        id = _lastIdentifier + 1;
                        if (id > smax || id < smin) id = smin;
                    }
                    _lastIdentifier = id;
                }

                // Here dataLength always equals data.Length.
                sendStatus = output(id, data, dataLength);
            }
            else
            {
                var data = frame.Data.Select(d => (byte)d).ToArray();
                sendStatus = output(frame.Id, data, frame.Data.Count);
            }
            ReportSendStatus(sendStatus);

            // Counted whether or not the send succeeded, so failures still move the run toward
            // NumberOfMessages.
            Interlocked.Increment(ref _counter);
            if (HasFinished)
            {
                // The manager is told first, and Stop runs only if the instance is still started,
                // so it is not stopped twice.
                _measurementManager.StopPeriodicTransmission(_identifier);
                // A simulated traffic generator's run belongs to no node, so it stops itself.
                if (IsStarted)
                {
                    Stop();
                }
                return TimeSpan.FromMilliseconds(50); // Return a new finish decision in 50 ms
            }
        }
        // The delay is taken again on each tick, so a random interval changes from one burst to
        // the next.
        return TimeSpan.FromMilliseconds(NextInterval());
    }

    /// <summary>
    /// Sends node status only when success changes. The sequence true, false, false, true sends one
    /// error on the second send and clears it on the fourth, and logs only that one error.
    /// </summary>
    private void ReportSendStatus(bool sendStatus)
    {
        if (_sourceIdentifier != null && _name != null)
        {
            if (sendStatus != (_prevSendStatus ?? true))
            {
                string errorStatus = sendStatus ? string.Empty : _measurementManager.StringsService["FailedSendMessage"];

                _measurementManager.StreamNode?.SendStatus(new Kvaser.CanKing.Protos.Status.NodeStatus
                {
                    NodeId = _sourceIdentifier,
                    NodeName = _name,
                    StreamId = _measurementManager.StreamNode!.Identifier,
                    ErrorStatus = new Kvaser.CanKing.Protos.Status.ErrorStatus { Errors = errorStatus }
                });

                if (!sendStatus)
                    _logger?.LogError(AppLogEvents.Error, "{ErrorDescription}", errorStatus);
            }
        }
        // Recorded even when no source is set, so status tracking stays current.
        _prevSendStatus = sendStatus;
    }

    private double NextInterval()
    {
        // The random interval is inclusive: bounds of 10 and 20 call Next(10, 21). Random.Next
        // throws if RandomIntervalMinMs is greater than RandomIntervalMaxMs.
        return Settings.RandomInterval ? _random.Next(Settings.RandomIntervalMinMs, Settings.RandomIntervalMaxMs + 1) : Settings.ConstantIntervalMs;
    }
}


/// <summary>
/// Receives the zero-based frame index; returning false ends the run and records that index in
/// FailedFrameIndex.
/// </summary>
public delegate bool QueuedFrameWriter(int frameIndex);

public sealed class QueuedTransmissionData : IDisposable
{
    /// <summary>
    /// Static and shared by all instances, so each instance gets a distinct, increasing Sequence.
    /// </summary>
    private static long _sequenceCounter;

    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting RunAsync does not run on the transmission
    /// thread inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Written with Interlocked on the worker thread and read through Volatile by SentFrames from
    /// other threads.
    /// </summary>
    private int _sentFrames;
    private bool _disposed;

    public QueuedTransmissionData(
        string identifier,
        string channelIdentifier,
        int totalFrames,
        uint firstFrameTimeMs,
        uint separationTimeMs)
    {
        ArgumentNullException.ThrowIfNull(identifier);
        ArgumentNullException.ThrowIfNull(channelIdentifier);
        // Zero frames is allowed: Run skips the loop and completes at once.
        ArgumentOutOfRangeException.ThrowIfNegative(totalFrames);

        Identifier = identifier;
        ChannelIdentifier = channelIdentifier;
        TotalFrames = totalFrames;
        FirstFrameTimeMs = firstFrameTimeMs;
        SeparationTimeMs = separationTimeMs;
        Sequence = Interlocked.Increment(ref _sequenceCounter);
    }

    public string Identifier { get; }

    public long Sequence { get; }

    public string ChannelIdentifier { get; }

    public uint FirstFrameTimeMs { get; }

    public uint SeparationTimeMs { get; }

    public int TotalFrames { get; }

    public int SentFrames => Volatile.Read(ref _sentFrames);

    /// <summary>
    /// Becomes true once Run's finally block has run, whether the run finished, was cancelled, hit
    /// a rejected frame or threw.
    /// </summary>
    public bool Finished => _completion.Task.IsCompleted;

    /// <summary>
    /// Set on the worker thread when a frame is rejected; stays null otherwise.
    /// </summary>
    public int? FailedFrameIndex { get; private set; }

    public string? FailureMessage { get; private set; }

    /// <summary>
    /// Starts queued transmission on a background thread.
    /// </summary>
    /// <param name="frameWriter">
    /// Sends one frame. Return true if the frame was accepted for transmission.
    /// </param>
    public void Start(QueuedFrameWriter frameWriter)
    {
        ArgumentNullException.ThrowIfNull(frameWriter);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The thread is a background thread, so it does not keep the process alive; the
        // above-normal priority keeps the frame timing tight.
        var thread = new Thread(() => Run(frameWriter))
        {
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal,
            Name = $"QueuedTransmission {Identifier}"
        };

        // Suppressing flow keeps the caller's execution context, such as AsyncLocal values, from
        // reaching the worker thread.
        using (ExecutionContext.SuppressFlow())
        {
            thread.Start();
        }
    }

    /// <summary>
    /// Starts queued transmission and waits until it finishes or is cancelled.
    /// </summary>
    public async Task RunAsync(
        QueuedFrameWriter frameWriter,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(frameWriter);

        // Registering after Start is still safe: if the token is already cancelled, Register calls
        // Stop at once and the loop exits at its next check.
        Start(frameWriter);

        using CancellationTokenRegistration registration =
            cancellationToken.Register(Stop);

        // Does not throw on cancellation, a rejected frame or a caught exception; callers inspect
        // SentFrames, FailedFrameIndex and FailureMessage.
        await _completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Requests queued transmission to stop.
    /// </summary>
    public void Stop()
    {
        // After Dispose this does nothing, and it cancels at most once.
        if (!_disposed && !_cts.IsCancellationRequested)
        {
            _cts.Cancel();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Stop();
        _disposed = true;
        _cts.Dispose();
    }

    private void Run(QueuedFrameWriter frameWriter)
    {
        // Schedule times are measured from the moment the worker thread starts, not from when
        // Start was called.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            CancellationToken cancellationToken = _cts.Token;

            for (int frameIndex = 0; frameIndex < TotalFrames; frameIndex++)
            {
                // With FirstFrameTimeMs 100 and SeparationTimeMs 20, frames go out at 100, 120 and
                // 140 ms. Because uint times int promotes to long, the product does not wrap.
                TimeSpan scheduledTime = TimeSpan.FromMilliseconds(
                    FirstFrameTimeMs +
                    (SeparationTimeMs * frameIndex));

                HighPerformanceTimer.WaitUntil(stopwatch, scheduledTime, cancellationToken);

                // Checking after the wait keeps a cancelled run from sending one more frame.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // A rejected frame is not counted in SentFrames.
                if (!frameWriter(frameIndex))
                {
                    FailedFrameIndex = frameIndex;
                    break;
                }

                Interlocked.Increment(ref _sentFrames);
            }
        }
        catch (Exception ex)
        {
            // SentFrames still holds the number of frames sent before the exception.
            FailureMessage = ex.Message;
        }
        finally
        {
            // In finally, so completion is always signalled and RunAsync awaiters are always
            // released.
            _completion.TrySetResult();
        }
    }
}
