/*
 * Handles the commands that edit node connections and enabled state, start or stop single
 * channels, and start or stop the whole measurement. Every public method here holds _syncObject
 * for its whole body, so these commands run one at a time. StartMeasurement opens all sources,
 * resets the shared timestamp base and puts the opened channels on bus. It then collects each
 * node's StartAsync task in _runningTasks. StopMeasurementAsync stops sources, data processors,
 * transmissions and targets in that order, closes the sources, then awaits and clears those tasks.
 * IsStarted and TimerResolution are set on start and put back on stop.
 */
using System.Collections.Concurrent;
using CanKingService.DataFlows;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Misc;
using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.Services;

public sealed partial class MeasurementManager : PropertyChangedNotifier
{
    /// <summary>
    /// Removes the start node from the end node's DataSources. Each side is looked up by Identifier
    /// first and then by Name. The start node may be a source or a data processor; the end node may
    /// be a subscriber data processor or a target. Name lookups use SingleOrDefault, so two nodes
    /// sharing a name make the lookup throw instead of picking one.
    /// </summary>
    public CommandResult DisconnectNodes(string startNodeId, string endNodeId, bool updateSetup = true)
    {
        using (_syncObject.Lock())
        {
            if (IsStarted)
            {
                throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();
            }

            // Example: "CAN 1" given as a name fails both Identifier checks. It then matches
            // through the Name lookup, as long as only one source has that name.
            var sourceNode = Sources.OfType<IDataFlowNode>().FirstOrDefault(ds => ds.Identifier == startNodeId)
                    ?? (IDataFlowNode?)DataProcessors.FirstOrDefault(dp => dp.Identifier == startNodeId)
                    ?? Sources.OfType<IDataFlowNode>().SingleOrDefault(ds => ds.Name == startNodeId)
                    ?? DataProcessors.SingleOrDefault(dp => dp.Name == startNodeId) as IDataFlowNode
                    ?? throw _commandExceptionsService.IdentifierNotFound();
            // Both ends are checked, so a read-only connection list on either node blocks the
            // change.
            if (sourceNode.BaseNodeProperties.ReadOnlyConnections)
            {
                throw _commandExceptionsService.ReadOnlyConnections(sourceNode.Name);
            }

            var subscriberNode = DataProcessors.OfType<IDataFlowSubscriberNode>().FirstOrDefault(ds => ds.Identifier == endNodeId)
                ?? (IDataFlowSubscriberNode?)Targets.FirstOrDefault(t => t.Identifier == endNodeId)
                ?? DataProcessors.OfType<IDataFlowSubscriberNode>().SingleOrDefault(ds => ds.Name == endNodeId)
                ?? Targets.SingleOrDefault(t => t.Name == endNodeId) as IDataFlowSubscriberNode
                ?? throw _commandExceptionsService.IdentifierNotFound();
            if (subscriberNode.BaseNodeProperties.ReadOnlyConnections)
            {
                throw _commandExceptionsService.ReadOnlyConnections(subscriberNode.Name);
            }

            subscriberNode.DataSources.Remove(sourceNode);

            // Passing false lets a caller make several edits and raise OnSetupChanged once at the
            // end.
            if (updateSetup)
            {
                OnSetupChanged();
            }

            _logger.LogInformation("{message}", _stringsService["DisconnectedNodes", sourceNode.Name, subscriberNode.Name]);
            return CommandResult.Success();
        }
    }

    /// <summary>
    /// Clears Disabled on a node found among sources, then processors, then targets, trying
    /// Identifier before Name in each. Unlike connection edits, this does not check IsStarted, so
    /// it is accepted while a measurement runs.
    /// </summary>
    public CommandResult EnableNode(string identifier, bool updateSetup = true)
    {
        using (_syncObject.Lock())
        {
            var node = Sources.OfType<IDataFlowNode>().FirstOrDefault(ds => ds.Identifier == identifier)
                ?? DataProcessors.OfType<IDataFlowNode>().FirstOrDefault(dp => dp.Identifier == identifier)
                ?? Targets.OfType<IDataFlowNode>().FirstOrDefault(t => t.Identifier == identifier)
                ?? Sources.OfType<IDataFlowNode>().SingleOrDefault(ds => ds.Name == identifier)
                ?? DataProcessors.OfType<IDataFlowNode>().SingleOrDefault(dp => dp.Name == identifier)
                ?? Targets.OfType<IDataFlowNode>().SingleOrDefault(t => t.Name == identifier)
                ?? throw _commandExceptionsService.IdentifierNotFound();

            if (node.BaseNodeProperties.ReadOnlyProperties)
            {
                throw _commandExceptionsService.ReadOnlyProperties(node.Name);
            }

            node.Disabled = false;

            // A CAN channel's paired out-channel node takes the same Disabled value, so both
            // halves stay in step.
            if (node is CanChannelNode canChannel && canChannel.OutChannelNode != null)
            {
                canChannel.OutChannelNode.Disabled = false;
            }

            if (updateSetup)
            {
                OnSetupChanged();
            }

            _logger.LogInformation("{message}", _stringsService["EnabledNode", node.Name]);

            return CommandResult.Success();
        }
    }

    /// <summary>
    /// Mirror of EnableNode with the same lookup order and read-only check. It sets Disabled on the
    /// node and on any paired out-channel node.
    /// </summary>
    public CommandResult DisableNode(string identifier, bool updateSetup = true)
    {
        using (_syncObject.Lock())
        {
            var node = Sources.OfType<IDataFlowNode>().FirstOrDefault(ds => ds.Identifier == identifier)
                ?? DataProcessors.OfType<IDataFlowNode>().FirstOrDefault(dp => dp.Identifier == identifier)
                ?? Targets.OfType<IDataFlowNode>().FirstOrDefault(t => t.Identifier == identifier)
                ?? Sources.OfType<IDataFlowNode>().SingleOrDefault(ds => ds.Name == identifier)
                ?? DataProcessors.OfType<IDataFlowNode>().SingleOrDefault(dp => dp.Name == identifier)
                ?? Targets.OfType<IDataFlowNode>().SingleOrDefault(t => t.Name == identifier)
                ?? throw _commandExceptionsService.IdentifierNotFound();

            if (node.BaseNodeProperties.ReadOnlyProperties)
            {
                throw _commandExceptionsService.ReadOnlyProperties(node.Name);
            }

            node.Disabled = true;

            if (node is CanChannelNode canChannel && canChannel.OutChannelNode != null)
            {
                canChannel.OutChannelNode.Disabled = true;
            }

            if (updateSetup)
            {
                OnSetupChanged();
            }

            _logger.LogInformation("{message}", _stringsService["DisabledNode", node.Name]);

            return CommandResult.Success();
        }
    }
    /// <summary>
    /// Opens one channel source outside a full measurement run and puts it on bus if the open
    /// succeeded. Only channel nodes among Sources are searched.
    /// </summary>
    public CommandResult StartChannel(string identifier)
    {
        using var _ = _syncObject.Lock();

        var channelNode = Sources.OfType<IChannelNode>().FirstOrDefault(ds => ds.Identifier == identifier)
            ?? Sources.OfType<IChannelNode>().SingleOrDefault(ds => ds.Name == identifier)
            ?? throw _commandExceptionsService.IdentifierNotFound();

        if (channelNode.Channel is null)
        {
            throw _commandExceptionsService.ChannelNotFound();
        }

        // Computed before Open and GoOnBus, so it reflects only the other channels. With no
        // channel on bus, the timestamp base is reset before this channel goes on bus. If another
        // channel is already on bus, the reset is skipped and the running timeline is kept.
        var firstChannelOpened = !Sources.OfType<IChannelNode>().Any(ds => ds.Channel?.IsBusOn == true);

        var channelRunning = channelNode.Open();

        if (firstChannelOpened)
        {
            _timestampService.Reset();
        }

        // Open returns whether the channel is running; GoOnBus is only attempted when it returned
        // true.
        if (channelRunning)
        {
            channelNode.GoOnBus();
        }

        return CommandResult.Success();
    }

    /// <summary>
    /// Stops a single channel found by Identifier, then by Name. A node with no Channel is rejected
    /// before StopChannel is called.
    /// </summary>
    public CommandResult StopChannel(string identifier)
    {
        using var _ = _syncObject.Lock();

        var channelNode = Sources.OfType<IChannelNode>().FirstOrDefault(ds => ds.Identifier == identifier)
            ?? Sources.OfType<IChannelNode>().SingleOrDefault(ds => ds.Name == identifier)
            ?? throw _commandExceptionsService.IdentifierNotFound();

        if (channelNode.Channel is null)
        {
            throw _commandExceptionsService.ChannelNotFound();
        }

        channelNode.StopChannel();

        return CommandResult.Success();
    }

    /// <summary>
    /// Rejects a second start, then brings every node up in a fixed order. Sources are opened, the
    /// timestamps are reset, and opened channels go on bus. After that, StartAsync runs for
    /// targets, data processors, channel sources and the remaining sources.
    /// </summary>
    public CommandResult StartMeasurement()
    {
        using var _ = _syncObject.Lock();

        if (IsStarted)
        {
            throw _commandExceptionsService.MeasurementAlreadyStarted();
        }

        // Cleared here and again on stop, so delta times never span two measurements.
        CanKingService.Data.Frame.LiveDeltaTimes.Reset();

        // Set before any node work, so the catch block can clear it again if anything throws.
        IsStarted = true;
        // Raised here and restored both in the catch block and in StopMeasurementAsync.
        TimerResolution.Raise(_logger);
        try
        {
            _runningTasks.Clear();
            // The same read-only views are passed to every StartAsync call.
            var sources = Sources.AsReadOnly();
            var dataProcessors = DataProcessors.AsReadOnly();
            var targets = Targets.AsReadOnly();

            var openedChannels = new List<ISourceNode>();

            // Only sources whose Open returns true are put on bus below.
            foreach (var source in Sources)
            {
                if (source.Open())
                {
                    openedChannels.Add(source);
                }
            }

            // Reset after every source is opened but before any goes on bus, so all channels share
            // one zero point.
            _timestampService.Reset();

            foreach (var channel in openedChannels)
            {
                channel.GoOnBus();
            }

            // Targets and data processors get their tasks before any source task is created, so
            // consumers are started before producers.
            foreach (var target in Targets)
            {
                _runningTasks.Add(target.StartAsync(sources, dataProcessors, targets));
            }

            foreach (var dataProcessor in DataProcessors)
            {
                _runningTasks.Add(dataProcessor.StartAsync(sources, dataProcessors, targets));
            }

            // Start channels before non-channel sources (e.g. CSV reader which requires channels to be on bus already)
            // While Sources is ordered by user sorting everywhere else in the UI
            // we need to ensure channels are started before other sources like the CSV reader because of dependencies between them.
            foreach (var source in Sources.OfType<IChannelNode>())
            {
                _runningTasks.Add(source.StartAsync(sources, dataProcessors, targets));
            }

            foreach (var source in Sources)
            {
                if (source is not IChannelNode)
                {
                    _runningTasks.Add(source.StartAsync(sources, dataProcessors, targets));
                }
            }

            _logger.LogInformation("{message}", _stringsService["MeasurementStarted"]);

            return CommandResult.Success();
        }
        catch (Exception)
        {
            // Do what is needed when something goes wrong.
            TimerResolution.Restore();
            // Clearing the flag lets a later StartMeasurement call pass the already-started check.
            IsStarted = false;
            // Bubble
            throw;
        }
    }

    /// <summary>
    /// Uses LockAsync because the body awaits while holding the lock.
    /// </summary>
    public async Task<CommandResult> StopMeasurementAsync()
    {
        using var _ = await _syncObject.LockAsync();

        if (!IsStarted)
        {
            throw _commandExceptionsService.NoMeasurementIsStarted();
        }

        // We need to stop sources first so that any blocking event raising
        // can be aborted.
        foreach (var source in Sources)
        {
            // A failing StopAsync is only logged at debug level, so one node's error does not stop
            // the rest from being stopped.
            try
            {
                await source.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Source.StopAsync exception: {message}", ex.ToString());
            }
        }

        foreach (var dataProcessor in DataProcessors)
        {
            try
            {
                await dataProcessor.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug("DataProcessor.StopAsync exception: {message}", ex.ToString());
            }
        }

        // Periodic and queued transmissions are stopped after sources and processors and before
        // targets.
        foreach (var node in PeriodicTransmissionNodes)
        {
            node.StopAllPeriodicTransmissions();
        }
        StopAllQueuedTransmissions();

        // Then stop the targets.
        foreach (var target in Targets)
        {
            try
            {
                await target.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Target.StopAsync exception: {message}", ex.ToString());
            }
        }

        // And go off bus.
        foreach (var source in Sources)
        {
            // Every source is closed here, whether or not its Open succeeded at start.
            source.Close();
        }

        // Wait for all to be truly stopped.
        foreach (var runningTask in _runningTasks)
        {
            // Cancellation and other task failures are logged and swallowed, so every task is
            // awaited before the state is reset.
            try
            {
                await runningTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogDebug("Running task canceled during StopMeasurementAsync: {message}", ex.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogDebug("Running task failed during StopMeasurementAsync: {message}", ex.ToString());
            }
        }

        // Cleared so the next StartMeasurement does not await tasks from this run.
        _runningTasks.Clear();

        CanKingService.Data.Frame.LiveDeltaTimes.Reset();

        TimerResolution.Restore();
        // Cleared last, after timer resolution is restored, so IsStarted stays true until shutdown
        // is complete.
        IsStarted = false;
        _logger.LogInformation("{message}", _stringsService["MeasurementStopped"]);
        return CommandResult.Success();
    }

    /// <summary>
    /// Holds the lock so the setup is not built while a command is changing it.
    /// </summary>
    public MeasurementSetup GetSetup()
    {
        using var _ = _syncObject.Lock();

        return GetSetupInternal();
    }
}
