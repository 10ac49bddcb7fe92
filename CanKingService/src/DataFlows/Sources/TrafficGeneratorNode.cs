/*
 * Generates periodic CAN or LIN traffic from its settings and either hands it to a channel's
 * periodic transmitter or feeds it back into the data flow as simulated received frames.
 * ValidateConfiguration must run before DoWorkAsync on the transmit path, because it resolves the
 * named channel and stores the transmission and channel nodes that path uses. In simulation mode
 * the generator's write callbacks push WriteMessage items into an unbounded queue. The work loop
 * drains that queue, turns each item into a Frame with CreateFrame and forwards it to subscribers.
 * Both paths poll every 500 ms to stop or restart generation as Disabled changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using CanKingService.Data;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Targets;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
using Microsoft.Extensions.Logging;
using CanFrame = Kvaser.Sdk.Can.CanFrame;
using CanFrameFlags = Kvaser.Sdk.Can.CanFrameFlags;
using LinFrameFlags = Kvaser.Sdk.Lin.LinFrameFlags;
using ProtoCanFrameFlag = Kvaser.CanKing.Protos.Frame.CanFrameFlag;
using ProtoLinFrameFlag = Kvaser.CanKing.Protos.Frame.LinFrameFlag;

namespace CanKingService.DataFlows.Sources;

/// <summary>
/// Represents a source node that generates CAN or LIN traffic, either on an output channel or as simulated received frames.
/// </summary>
public class TrafficGeneratorNode : SourceNode, ITrafficGeneratorNode
{
    private readonly ILogger<TrafficGeneratorNode> _logger;
    private readonly ITimestampService _timestampService;
    /// <summary>
    /// Set by ValidateConfiguration to the CAN output channel or the LIN channel that was found;
    /// stays null in simulation mode or when no channel matched, and DoWorkAsync then starts no
    /// transmission.
    /// </summary>
    private IPeriodicTransmissionNode _transmissionNode;
    /// <summary>
    /// Channel node whose Channel must be non-null before a stopped transmission is restarted on
    /// the transmit path.
    /// </summary>
    private IChannelNode _channelNode;

    /// <summary>
    /// Initializes a new instance of the TrafficGeneratorNode class.
    /// </summary>
    /// <param name="loggerFactory">The logger factory used to create loggers for this instance.</param>
    /// <param name="measurementManager">The measurement manager providing command exception handling and utility services.</param>
    /// <param name="timestampService">The service providing timestamps for simulated frames.</param>
    /// <param name="nodeProperties">The configuration settings for the source node, including the traffic generator settings.</param>
    public TrafficGeneratorNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager,
                                ITimestampService timestampService, SourceNodeProperties nodeProperties)
        : base(loggerFactory, measurementManager, nodeProperties)
    {
        // On any failure the partly built node is disposed before rethrowing, because the caller
        // never receives an instance it could dispose.
        try
        {
            if (nodeProperties.SettingsCase != SourceNodeProperties.SettingsOneofCase.TrafficGeneratorSettings)
            {
                throw measurementManager.CommandExceptionsService.InvalidSettings();
            }
            _logger = loggerFactory.CreateLogger<TrafficGeneratorNode>();
            _timestampService = timestampService;
            // These flags are written into the caller's properties object; the setter writes them
            // again so that replacing the properties cannot clear them.
            nodeProperties.IsDataGenerator = true;
            nodeProperties.BaseNode.ReadOnlyConnections = true;
            UpdateDescription();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Gets or sets the properties of this node.
    /// </summary>
    public override SourceNodeProperties SourceNodeProperties
    {
        get => base.SourceNodeProperties;
        set
        {
            // A value holding another kind of settings, or one carrying a different node
            // identifier, is rejected with InvalidSettings and the current properties stay in
            // place.
            if (value.SettingsCase == SourceNodeProperties.SettingsOneofCase.TrafficGeneratorSettings
                && value.BaseNode.Identifier == Identifier)
            {
                // An equal value changes nothing, so the description is not rebuilt.
                if (!Equals(SourceNodeProperties, value))
                {
                    // The flags below are applied to the newly assigned object, since it arrives
                    // without them.
                    base.SourceNodeProperties = value;
                    base.SourceNodeProperties.IsDataGenerator = true;
                    base.SourceNodeProperties.BaseNode.ReadOnlyConnections = true;
                    UpdateDescription();
                }
            }
            else
            {
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();
            }
        }
    }

    /// <summary>
    /// Gets the traffic generator settings for this node.
    /// </summary>
    public PeriodicTransmissionSettings TrafficGeneratorSettings => SourceNodeProperties.TrafficGeneratorSettings;

    /// <summary>
    /// Gets a value indicating whether generated frames are simulated as received frames instead of being transmitted.
    /// </summary>
    public bool IsSimulator => string.Equals(TrafficGeneratorSettings.ChannelIdentifier, "SimulateReceiver", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gets a value indicating whether the generated frames are LIN frames.
    /// </summary>
    public bool IsLin => TrafficGeneratorSettings.Frame.LinFrameFlags != null;

    /// <summary>
    /// Validates the configuration of this dataflow node.
    /// All SourceNodes and TargetNodes must be created before calling this method.
    /// </summary>
    /// <param name="sources">Input nodes that have already been created.</param>
    /// <param name="dataProcessors">Processor nodes that have already been created.</param>
    /// <param name="targets">Target sinks that have already been created.</param>
    public override bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources,
                                               IReadOnlyList<IDataProcessorNode> dataProcessors,
                                               IReadOnlyList<ITargetNode> targets)
    {
        // Simulation feeds frames back into the data flow, so no channel is needed and validation
        // passes.
        if (!IsSimulator)
        {
            string channelIdentifier = TrafficGeneratorSettings.ChannelIdentifier;

            // Lookup order is output channels by identifier, then by name, then CAN channel
            // sources by identifier or name through their OutChannelNode. Name lookups use
            // SingleOrDefault, which throws InvalidOperationException when two nodes share the
            // name, while identifier lookups take the first match.
            OutChannelNode outChannelNode =
                targets.OfType<OutChannelNode>().FirstOrDefault(ch => ch.Identifier == channelIdentifier)
                ?? targets.OfType<OutChannelNode>().SingleOrDefault(ch => ch.Name == channelIdentifier)
                ?? sources.OfType<CanChannelNode>().FirstOrDefault(ch => ch.Identifier == channelIdentifier)?.OutChannelNode
                ?? sources.OfType<CanChannelNode>().SingleOrDefault(ch => ch.Name == channelIdentifier)?.OutChannelNode;

            // LIN channels are searched only when no CAN output channel matched.
            LinChannelNode linChannelNode = outChannelNode != null
                ? null
                : sources.OfType<LinChannelNode>().FirstOrDefault(ch => ch.Identifier == channelIdentifier)
                  ?? sources.OfType<LinChannelNode>().SingleOrDefault(ch => ch.Name == channelIdentifier);

            // Typing the CAN node as the interface first lets ?? combine it with the LIN node,
            // which is a different class.
            IPeriodicTransmissionNode transmissionNode = outChannelNode;
            _transmissionNode = transmissionNode ?? linChannelNode;

            IChannelNode channelNode = outChannelNode?.ChannelNode;
            _channelNode = channelNode ?? linChannelNode;

            // Neither a CAN nor a LIN channel matched the configured identifier or name.
            if (_transmissionNode == null)
            {
                Errors = MeasurementManager.StringsService["ChannelNotFound"];
                _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
                return false;
            }

            // Settings with LIN flags need a LIN channel and CAN settings need a CAN channel; for
            // example, LIN settings whose name matches a CAN channel leave linChannelNode null and
            // fail here.
            if (IsLin != (linChannelNode != null))
            {
                Errors = MeasurementManager.StringsService["ChannelProtocolMismatch"];
                _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
                return false;
            }
        }

        Errors = string.Empty;
        return true;
    }

    /// <summary>
    /// Generates traffic until cancelled, either by simulating received frames or by periodic transmission on a channel.
    /// </summary>
    /// <param name="cancellationToken">Token used to stop the generation.</param>
    protected override async Task DoWorkAsync(CancellationToken cancellationToken = default)
    {
        // A node that is disabled or invalid when work starts returns at once and does not
        // generate during this run, even if enabled later.
        if (HasErrors || Disabled)
        {
            return;
        }

        // Each run gets a new transmission id, and the using declaration disposes the transmission
        // data when either path returns.
        string transmissionId = Guid.NewGuid().ToString("D");
        using PeriodicTransmissionData periodicTransmissionData =
            new PeriodicTransmissionData(transmissionId, Identifier, Name, TrafficGeneratorSettings, MeasurementManager, _logger);

        if (IsSimulator)
        {
            // Only this loop reads the queue. An unbounded queue keeps the generator's TryWrite
            // calls from failing for lack of capacity.
            Channel<WriteMessage> queue = Channel.CreateUnbounded<WriteMessage>(new UnboundedChannelOptions { SingleReader = true });

            // Picks the LIN or CAN delegate; each generated frame becomes a WriteMessage with
            // exactly one of the two flag sets filled, which CreateFrame uses to tell the
            // protocols apart.
            void StartSimulation()
            {
                if (IsLin)
                {
                    periodicTransmissionData.Start(new LinWriteDelegate((int id, byte[] data, int dataLength, LinFrameFlags flags) =>
                        queue.Writer.TryWrite(new WriteMessage(id, data, dataLength, null, flags))));
                    return;
                }

                periodicTransmissionData.Start(new WriteDelegate((int id, byte[] data, int dataLength, CanFrameFlags flags) =>
                    queue.Writer.TryWrite(new WriteMessage(id, data, dataLength, flags, null))));
            }

            StartSimulation();

            // Linked source, so either outer cancellation or the poll timeout ends the wait.
            CancellationTokenSource pollCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Bounds each wait to 500 ms so the Disabled checks below still run when
                        // no frames arrive; when a wait ends early, this call restarts the timer.
                        pollCts.CancelAfter(500);
                        try
                        {
                            // Once data is ready, every queued message is drained before the next
                            // wait.
                            if (await queue.Reader.WaitToReadAsync(pollCts.Token).ConfigureAwait(false))
                            {
                                while (queue.Reader.TryRead(out WriteMessage message))
                                {
                                    // Writes use the outer token, not the poll token, so a poll
                                    // timeout cannot abort a write in progress.
                                    await _dataSink.WriteToSubscribersAsync(new Frame[] { CreateFrame(message) }, cancellationToken).ConfigureAwait(false);
                                }
                            }
                        }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                            // Poll timeout. Renew the token source for the next poll.
                            pollCts.Dispose();
                            // A cancelled token source stays cancelled, so reusing it would make
                            // every later wait fail immediately.
                            pollCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        }

                        // Disabling stops the generator, and re-enabling restarts it. A finished
                        // run is not started again.
                        if (Disabled && periodicTransmissionData.IsStarted)
                        {
                            periodicTransmissionData.Stop();
                        }
                        else if (!Disabled && !periodicTransmissionData.IsStarted && !periodicTransmissionData.HasFinished)
                        {
                            // The same transmission data object is restarted; no new run is
                            // created.
                            StartSimulation();
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is OperationCanceledException)) { }
                    catch (Exception ex)
                    {
                        // The error is only logged and the loop continues, so one failed write
                        // does not end generation.
                        _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while processing data: {message}", ex.Message);
                    }
                }
            }
            finally
            {
                // Disposes whichever token source is current, including one renewed inside the
                // loop.
                pollCts.Dispose();
            }

            return;
        }

        // Transmit path, reached only when validation found a channel.
        if (_transmissionNode != null)
        {
            // Transmission is started once here; the loop below only polls for Disabled changes.
            _transmissionNode.StartPeriodicTransmission(periodicTransmissionData);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // When cancelled, Task.Delay throws; the exception is swallowed below and the
                    // loop condition then exits.
                    await Task.Delay(500, cancellationToken).ConfigureAwait(false);

                    if (Disabled && periodicTransmissionData.IsStarted)
                    {
                        periodicTransmissionData.Stop();
                    }
                    else if (!Disabled && !periodicTransmissionData.IsStarted && !periodicTransmissionData.HasFinished)
                    {
                        // A restart is attempted only while the channel exists; otherwise the next
                        // poll tries again.
                        if (_channelNode?.Channel != null)
                        {
                            _transmissionNode.StartPeriodicTransmission(periodicTransmissionData);
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is OperationCanceledException)) { }
                catch (Exception ex)
                {
                    _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while processing data: {message}", ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Updates the node's description to reflect the current traffic generator settings.
    /// </summary>
    public override void UpdateDescription()
    {
        var canFrameFlags = TrafficGeneratorSettings.Frame.CanFrameFlags;
        // The "x" suffix follows every identifier shown when the Extended flag is set.
        string extSuffix = canFrameFlags?.Flags.Contains(ProtoCanFrameFlag.Extended) == true ? "x" : string.Empty;

        string idText = $"Id {TrafficGeneratorSettings.Frame.Id:X}{extSuffix}";
        // A null hex setting counts as decimal. For identifier 0x1A3 with the Extended flag, hex
        // gives "Id 1A3x" and decimal gives "Id 419x". Random identifiers take precedence over
        // scan.
        if (StringToIntConverter.UseHexNumericBase.GetValueOrDefault())
        {
            if (TrafficGeneratorSettings.RandomIdentifier)
            {
                idText = $"Random Id {TrafficGeneratorSettings.IdentifierMin:X}{extSuffix}-{TrafficGeneratorSettings.IdentifierMax:X}{extSuffix}";
            }
            else if (TrafficGeneratorSettings.ScanIdentifier)
            {
                idText = $"Scan Id {TrafficGeneratorSettings.IdentifierMin:X}{extSuffix}-{TrafficGeneratorSettings.IdentifierMax:X}{extSuffix}";
            }
        }
        else
        {
            idText = $"Id {TrafficGeneratorSettings.Frame.Id}{extSuffix}";
            if (TrafficGeneratorSettings.RandomIdentifier)
            {
                idText = $"Random Id {TrafficGeneratorSettings.IdentifierMin}{extSuffix}-{TrafficGeneratorSettings.IdentifierMax}{extSuffix}";
            }
            else if (TrafficGeneratorSettings.ScanIdentifier)
            {
                idText = $"Scan Id {TrafficGeneratorSettings.IdentifierMin}{extSuffix}-{TrafficGeneratorSettings.IdentifierMax}{extSuffix}";
            }
        }

        string intervalText = $"{TrafficGeneratorSettings.ConstantIntervalMs} ms";
        // A random interval replaces the constant one; for example, min 10 and max 50 give "10-50
        // ms".
        if (TrafficGeneratorSettings.RandomInterval)
        {
            intervalText = $"{TrafficGeneratorSettings.RandomIntervalMinMs}-{TrafficGeneratorSettings.RandomIntervalMaxMs} ms";
        }

        string frameText = IsLin ? GetLinFrameDescription() : GetCanFrameDescription();

        // For example, "Id 100, 100 ms, CAN DLC: 8" is possible for a plain CAN frame with eight
        // data bytes in hex mode.
        Description =
        [
            // Summary on first line.
            $"{idText}, {intervalText}, {frameText}",
        ];
    }

    /// <summary>
    /// The label prefers CAN XL over CAN FD over error frame. Error frames get no RTR, BRS,
    /// single-shot, length or data details.
    /// </summary>
    private string GetCanFrameDescription()
    {
        var canFrameFlags = TrafficGeneratorSettings.Frame.CanFrameFlags;
        bool isErrorFrame = canFrameFlags?.Flags.Contains(ProtoCanFrameFlag.ErrorFrame) ?? false;
        bool isCanXl = canFrameFlags?.Flags.Contains(ProtoCanFrameFlag.Xl) ?? false;
        bool isCanFd = canFrameFlags?.Flags.Contains(ProtoCanFrameFlag.Fd) ?? false;

        string text = isCanXl ? "CAN XL" : isCanFd ? "CAN FD" : isErrorFrame ? "ERRORFRAME" : "CAN";
        if (!isErrorFrame)
        {
            if (canFrameFlags?.Flags.Contains(ProtoCanFrameFlag.Rtr) == true)
            {
                text += " RTR";
            }

            if (canFrameFlags?.Flags.Contains(ProtoCanFrameFlag.FdBrs) == true)
            {
                text += " BRS";
            }

            if (canFrameFlags?.Flags.Contains(ProtoCanFrameFlag.SingleShot) == true)
            {
                text += " SS";
            }

            if (TrafficGeneratorSettings.RandomDataLength)
            {
                text += " Random DL";
            }
            else
            {
                int dataCount = TrafficGeneratorSettings.Frame.Data.Count;
                // For CAN XL the DLC is the byte count minus one, so 64 bytes give 63. Otherwise
                // it is the count's index in ValidCanFdDataLengths, or -1 if the count is not in
                // that table.
                int dlc = isCanXl ? dataCount - 1 : Array.IndexOf(CanFrame.ValidCanFdDataLengths, dataCount);
                text += $" DLC: {dlc}";
                if (isCanFd)
                {
                    // FD frames also show the byte count next to the DLC.
                    text += $" DL: {dataCount}";
                }
            }

            if (TrafficGeneratorSettings.RandomMessageData)
            {
                text += " Random Data";
            }
        }

        return text;
    }

    private string GetLinFrameDescription()
    {
        string text = "LIN";
        // A request frame carries no data, so its description stops after REQUEST.
        if (TrafficGeneratorSettings.Frame.LinFrameFlags?.Flags.Contains(ProtoLinFrameFlag.NoData) ?? false)
        {
            return text + " REQUEST";
        }

        if (TrafficGeneratorSettings.RandomDataLength)
        {
            text += " Random DL";
        }
        else
        {
            // For LIN the DLC shown is simply the number of data bytes.
            text += $" DLC: {TrafficGeneratorSettings.Frame.Data.Count}";
        }

        if (TrafficGeneratorSettings.RandomMessageData)
        {
            text += " Random Data";
        }

        return text;
    }

    /// <summary>
    /// Uses the same DLC rule as the description, and the presence of LIN flags decides the
    /// protocol. The timestamp is taken when the loop dequeues the message, not when the generator
    /// produced it.
    /// </summary>
    private Frame CreateFrame(WriteMessage message)
    {
        int dlc;
        if (!message.LinFlags.HasValue)
        {
            // The XlXlf flag marks CAN XL, whose DLC is length minus one.
            bool isCanXl = message.CanFlags?.HasFlag(CanFrameFlags.XlXlf) ?? false;
            dlc = isCanXl ? message.DataLength - 1 : Array.IndexOf(CanFrame.ValidCanFdDataLengths, message.DataLength);
        }
        else
        {
            dlc = message.DataLength;
        }

        return new Frame(Identifier, Name, -1, message.Id, message.Data, message.DataLength, dlc,
                         message.CanFlags, message.LinFlags, null, (ulong)_timestampService.ElapsedMicroseconds, null);
    }

    /// <summary>
    /// Immutable carrier from a generator callback to the work loop. The data array is kept as
    /// given, not copied.
    /// </summary>
    private sealed class WriteMessage
    {
        public WriteMessage(int id, byte[] data, int dataLength, CanFrameFlags? canFlags, LinFrameFlags? linFlags)
        {
            Id = id;
            Data = data;
            DataLength = dataLength;
            CanFlags = canFlags;
            LinFlags = linFlags;
        }

        public int Id { get; }

        public byte[] Data { get; }

        public int DataLength { get; }

        public CanFrameFlags? CanFlags { get; }

        public LinFrameFlags? LinFlags { get; }
    }
}
