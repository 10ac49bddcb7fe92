/*
 * Rebuilds the measurement's data-flow graph from a MeasurementSetup, reports whether a
 * measurement is running, and writes CAN or LIN frames to a channel while it runs. SetSetupAsync,
 * holding _syncObject, disposes the current sources, data processors and targets, keeping only the
 * persistent _streamNode. It then creates one node per setup entry, chosen by its settings case,
 * and afterwards links processors and targets to their inputs by matching ConnectedNodes
 * identifiers. GetOnlineStatus, SendMessage and SendMessages take the same _syncObject, so none of
 * them runs while a rebuild is in progress. Both send methods throw unless IsStarted is true.
 */
using System.Collections.Concurrent;
using CanKingService.Data;
using CanKingService.DataFlows;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Extensions;
using CanKingService.Misc;
using Google.Protobuf;
using Grpc.Core;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.Sdk.Can;
using Microsoft.Extensions.Logging;

namespace CanKingService.Services;

public sealed partial class MeasurementManager : PropertyChangedNotifier
{
    /// <summary>
    /// Replaces the whole graph, so the measurement must be stopped first. Returns Success once it
    /// finishes, even if some entries were skipped or failed; any exception that escapes the
    /// per-entry handlers is logged and rethrown. OnSetupChanged is raised only when updateSetup is
    /// true.
    /// </summary>
    public async Task<CommandResult> SetSetupAsync(MeasurementSetup setup, bool updateSetup = true)
    {
        try
        {
            // The lock is held for the whole teardown and rebuild, so the other members never see
            // a half-built graph.
            using var _ = await _syncObject.LockAsync();

            if (IsStarted)
                throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();

            // GetOnlineStatus reports this counter, so a new setup starts it again from zero.
            _onlineCounter = 0;

            foreach (var source in Sources)
                await source.DisposeAsync().ConfigureAwait(false);

            Sources.Clear();

            foreach (var dataProcessor in DataProcessors)
                await dataProcessor.DisposeAsync().ConfigureAwait(false);

            DataProcessors.Clear();

            // _streamNode is excluded because it outlives setups and is re-added below; disposing
            // it here would leave a disposed node in Targets.
            foreach (var target in Targets.Where(t => t != _streamNode))
                await target.DisposeAsync().ConfigureAwait(false);

            Targets.Clear();
            // Clears the stream node's buffer so data from the previous setup is not delivered
            // under the new one.
            _streamNode.ClearDataBuffer();

            Targets.Add(_streamNode);

            // Each entry has its own try, so one malformed entry is logged and skipped while the
            // rest are still built.
            foreach (var source in setup.Sources)
            {
                try
                {
                    ISourceNode? sourceNode = null;
                    switch (source.SettingsCase)
                    {
                        case SourceNodeProperties.SettingsOneofCase.ChannelSettings:
                            // A node is created only if the oneof holds a non-null CAN
                            // configuration and no source already uses this identifier. For
                            // duplicates the first entry wins: if two entries are both "A", the
                            // second is silently ignored.
                            if (source.ChannelSettings is not null
                                && source.ChannelSettings.ConfigurationCase == ChannelSettings.ConfigurationOneofCase.CanConfiguration
                                && source.ChannelSettings.CanConfiguration is not null
                                && Sources.All(ds => ds.Identifier != source.BaseNode!.Identifier))
                            {
                                sourceNode = new CanChannelNode(_loggerFactory, this, source, _deviceManager, _timestampService);
                            }
                            else if (source.ChannelSettings is not null
                                && source.ChannelSettings.ConfigurationCase == ChannelSettings.ConfigurationOneofCase.LinConfiguration
                                && source.ChannelSettings.LinConfiguration is not null
                                && Sources.All(ds => ds.Identifier != source.BaseNode!.Identifier))
                            {
                                sourceNode = new LinChannelNode(_loggerFactory, this, source, _deviceManager, _timestampService);
                            }
                            // Channel settings with neither a CAN nor a LIN configuration produce
                            // no node and no log entry.
                            break;
                        case SourceNodeProperties.SettingsOneofCase.LogReplaySettings:
                            if (source.LogReplaySettings is not null && Sources.All(ds => ds.Identifier != source.BaseNode!.Identifier))
                            {
                                sourceNode = new LogReplayNode(_loggerFactory, this, _timestampService, source);
                            }
                            break;
                        case SourceNodeProperties.SettingsOneofCase.TrafficGeneratorSettings:
                            if (source.TrafficGeneratorSettings is not null && Sources.All(ds => ds.Identifier != source.BaseNode!.Identifier))
                            {
                                sourceNode = new TrafficGeneratorNode(_loggerFactory, this, _timestampService, source);
                            }
                            break;
                    }

                    if (sourceNode != null)
                    {
                        Sources.Add(sourceNode);
                        // A CAN channel's output node is also registered as a target. Its
                        // identifier is then taken in Targets, so a later setup target with the
                        // same identifier fails the duplicate check below.
                        if (sourceNode is CanChannelNode canChannelNode && canChannelNode.OutChannelNode is not null)
                            Targets.Add(canChannelNode.OutChannelNode);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(AppLogEvents.Error, ex, "{message}", _stringsService["ErrorReadingSetup", ex.Message]);
                }
            }

            // Processors are only created in this loop and connected in a later pass. This lets a
            // processor refer to another processor that appears later in the list.
            foreach (var dataProcessor in setup.DataProcessors)
            {
                try
                {
                    IDataProcessorNode? dataProcessorNode = null;
                    switch (dataProcessor.SettingsCase)
                    {
                        case DataProcessorNodeProperties.SettingsOneofCase.CanMessageFilterSettings:
                            if (dataProcessor.CanMessageFilterSettings is not null && DataProcessors.All(ds => ds.Identifier != dataProcessor.BaseNode!.Identifier))
                            {
                                dataProcessorNode = new CanMessageFilterNode(_loggerFactory, this, dataProcessor);
                            }
                            break;
                        case DataProcessorNodeProperties.SettingsOneofCase.DatabasesSettings:
                            if (dataProcessor.DatabasesSettings is not null && DataProcessors.All(ds => ds.Identifier != dataProcessor.BaseNode!.Identifier))
                            {
                                dataProcessorNode = new DatabasesNode(_loggerFactory, this, dataProcessor);
                            }
                            break;
                        case DataProcessorNodeProperties.SettingsOneofCase.InterpreterSettings:
                            if (dataProcessor.InterpreterSettings is not null && DataProcessors.All(ds => ds.Identifier != dataProcessor.BaseNode!.Identifier))
                            {
                                dataProcessorNode = new InterpreterNode(_loggerFactory, this, dataProcessor);
                            }
                            break;
                        case DataProcessorNodeProperties.SettingsOneofCase.ExtensionSettings:
                            if (dataProcessor.ExtensionSettings is not null && DataProcessors.All(ds => ds.Identifier != dataProcessor.BaseNode!.Identifier))
                            {
                                dataProcessorNode = new DataProcessorExtensionNode(_loggerFactory, this, _extensionService, _timestampService, dataProcessor);
                            }
                            break;
                    }

                    if (dataProcessorNode != null)
                    {
                        DataProcessors.Add(dataProcessorNode);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(AppLogEvents.Error, ex, "{message}", _stringsService["ErrorReadingSetup", ex.Message]);
                }
            }

            // Targets are checked against everything already in Targets, which includes
            // _streamNode and any CAN output nodes.
            foreach (var target in setup.Targets)
            {
                try
                {
                    ITargetNode? targetNode = null;
                    switch (target.SettingsCase)
                    {
                        case TargetNodeProperties.SettingsOneofCase.MessageLoggerSettings:
                            if (target.MessageLoggerSettings is not null && Targets.All(t => t.Identifier != target.BaseNode!.Identifier))
                            {
                                targetNode = new MessageLoggerNode(_loggerFactory, this, target, _timestampService);
                            }
                            break;
                        case TargetNodeProperties.SettingsOneofCase.SignalLoggerSettings:
                            if (target.SignalLoggerSettings is not null && Targets.All(t => t.Identifier != target.BaseNode!.Identifier))
                            {
                                targetNode = new SignalLoggerNode(_loggerFactory, this, target, _timestampService);
                            }
                            break;
                        case TargetNodeProperties.SettingsOneofCase.ExtensionSettings:
                            if (target.ExtensionSettings is not null && Targets.All(t => t.Identifier != target.BaseNode!.Identifier))
                            {
                                targetNode = new TargetExtensionNode(_loggerFactory, this, _extensionService, _timestampService, target);
                            }
                            break;
                    }

                    if (targetNode != null)
                    {
                        Targets.Add(targetNode);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(AppLogEvents.Error, ex, "{message}", _stringsService["ErrorReadingSetup", ex.Message]);
                }
            }

            // The second pass runs after every node exists. Entries whose node was never created
            // find no match and are skipped.
            foreach (var dataProcessor in setup.DataProcessors)
            {
                // Lookup is by identifier, so a duplicate entry skipped earlier resolves to the
                // first node with that identifier. Its ConnectedNodes are then merged into that
                // node's DataSources.
                var dpNode = DataProcessors.FirstOrDefault(dp => dp.Identifier == dataProcessor.BaseNode!.Identifier);
                if (dpNode is not null)
                {
                    foreach (var nodeIdentifier in dataProcessor.ConnectedNodes)
                    {
                        // Sources are searched before processors, so if a source and a processor
                        // share an identifier the source is used. Unknown identifiers are ignored,
                        // and the Contains check keeps each input from being added twice.
                        IDataFlowNode? dataSource = Sources.OfType<IDataFlowNode>().FirstOrDefault(ds => ds.Identifier == nodeIdentifier);
                        dataSource ??= DataProcessors.FirstOrDefault(dp => dp.Identifier == nodeIdentifier);
                        if (dataSource is not null && !dpNode.DataSources.Contains(dataSource))
                        {
                            dpNode.DataSources.Add(dataSource);
                        }
                    }
                }
            }

            // Inputs for targets may be sources or processors only; other targets are never looked
            // up as inputs.
            foreach (var target in setup.Targets)
            {
                // Because Targets also holds _streamNode and CAN output nodes, a setup target
                // whose identifier matches one of them adds its connections to that existing node.
                var tNode = Targets.FirstOrDefault(t => t.Identifier == target.BaseNode!.Identifier);
                if (tNode is not null)
                {
                    foreach (var nodeIdentifier in target.ConnectedNodes)
                    {
                        IDataFlowNode? dataSource = Sources.OfType<IDataFlowNode>().FirstOrDefault(ds => ds.Identifier == nodeIdentifier);
                        dataSource ??= DataProcessors.FirstOrDefault(dp => dp.Identifier == nodeIdentifier);
                        if (dataSource is not null && !tNode.DataSources.Contains(dataSource))
                        {
                            tNode.DataSources.Add(dataSource);
                        }
                    }
                }
            }

            if (updateSetup)
            {
                OnSetupChanged();
            }

            _logger.LogInformation("{message}", _stringsService["MeasurementSetupChanged"]);
            return CommandResult.Success();
        }
        catch (Exception ex)
        {
            // Entry-level errors were already caught above, so this path covers failures outside
            // them, such as the measurement-started check and disposal errors.
            _logger.LogError(AppLogEvents.Error, ex, "{message}", _stringsService["FailedSetMeasurementSetup", ex.Message]);
            throw;
        }
    }

    /// <summary>
    /// Reads IsStarted and _onlineCounter under the lock so the two values come from the same
    /// moment.
    /// </summary>
    public OnlineStatus GetOnlineStatus()
    {
        using var _ = _syncObject.Lock();

        return new OnlineStatus
        {
            IsOnline = IsStarted,
            OnlineCounter = _onlineCounter
        };
    }

    /// <summary>
    /// Any frame whose flags case is not CanFrameFlags takes the LIN path. Returns Failure with a
    /// localized message when the channel's Write returns false, and throws if no measurement is
    /// started.
    /// </summary>
    public CommandResult SendMessage(string channelIdentifier, WriteFrame frame)
    {
        using var _ = _syncObject.Lock();

        if (!IsStarted)
            throw _commandExceptionsService.NoMeasurementIsStarted();

        if (frame.FlagsCase == WriteFrame.FlagsOneofCase.CanFrameFlags)
        {
            var writeTarget = ResolveCanWriteTarget(channelIdentifier);

            // Each data element is cast to byte; in an unchecked context a value such as 0x1FF
            // keeps only its low byte, 0xFF.
            var data = frame.Data.Select(d => (byte)d).ToArray();
            // The length passed to Write is the element count, which equals data.Length.
            var canFrameFlags = frame.CanFrameFlags.ToServiceFlags();

            // ReSharper disable once InvertIf
            if (!writeTarget.Write(frame.Id, data, frame.Data.Count, canFrameFlags))
                return CommandResult.Failure(_stringsService["FailedSendMessage"]);
        }
        else
        {
            var writeTarget = ResolveLinWriteTarget(channelIdentifier);

            var data = frame.Data.Select(d => (byte)d).ToArray();
            // ReSharper disable once InvertIf
            if (!writeTarget.Write(frame.Id, data, frame.Data.Count))
                return CommandResult.Failure(_stringsService["FailedSendMessage"]);
        }

        return CommandResult.Success();
    }

    /// <summary>
    /// Sends a batch to one channel. It throws on a null or empty batch, or when CAN and LIN frames
    /// are mixed. Writing stops at the first failure; frames already written are not undone.
    /// </summary>
    public CommandResult SendMessages(string channelIdentifier, IEnumerable<WriteFrame> frames)
    {
        using var _ = _syncObject.Lock();

        if (!IsStarted)
            throw _commandExceptionsService.NoMeasurementIsStarted();

        if (frames is null || !frames.Any())
            throw _commandExceptionsService.InvalidSettings();

        // A frame with neither flags case set makes both flags false, so the batch is rejected.
        var canFramesOnly = frames.All(f => f.FlagsCase == WriteFrame.FlagsOneofCase.CanFrameFlags);
        var linFramesOnly = frames.All(f => f.FlagsCase == WriteFrame.FlagsOneofCase.LinFrameFlags);

        // Example: flags [CAN, LIN] give canFramesOnly = false and linFramesOnly = false, so
        // InvalidSettings is thrown; [LIN, LIN] takes the LIN branch.
        if (!canFramesOnly && !linFramesOnly)
            throw _commandExceptionsService.InvalidSettings();

        if (canFramesOnly)
        {
            // The write target is resolved once and reused for every frame in the batch.
            var writeTarget = ResolveCanWriteTarget(channelIdentifier);
            foreach (var frame in frames)
            {
                var data = frame.Data.Select(d => (byte)d).ToArray();
                var canFrameFlags = frame.CanFrameFlags.ToServiceFlags();

                // ReSharper disable once InvertIf
                if (!writeTarget.Write(frame.Id, data, data.Length, canFrameFlags))
                    return CommandResult.Failure(_stringsService["FailedSendMessage"]);
            }
        }
        else
        {
            var writeTarget = ResolveLinWriteTarget(channelIdentifier);
            foreach (var frame in frames)
            {
                // Same byte conversion as the CAN branch; LIN writes take no per-frame flags.
                var data = frame.Data.Select(d => (byte)d).ToArray();
                // ReSharper disable once InvertIf
                if (!writeTarget.Write(frame.Id, data, data.Length))
                    return CommandResult.Failure(_stringsService["FailedSendMessage"]);
            }
        }

        // Reached only when every frame in the batch was written.
        return CommandResult.Success();
    }
}
