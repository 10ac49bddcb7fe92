/*
 * Edits the measurement's data-flow graph of sources, data processors and targets: deleting
 * processors, adding, updating and deleting targets, adding and removing output channel nodes, and
 * wiring nodes together. Each editing method holds the _syncObject lock for its whole body, and
 * most refuse with an exception while IsStarted is true. The output channel methods are the
 * exception: during a running measurement they start or stop the sources that feed that channel.
 * Lookups try Identifier first and fall back to Name, and each editor takes updateSetup so callers
 * can batch several edits and call OnSetupChanged once.
 */
using Kvaser.CanKing.Protos.Measurement;
using CanKingService.Misc;
using CanKingService.DataFlows;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using Microsoft.Extensions.Logging;

namespace CanKingService.Services;

public sealed partial class MeasurementManager : PropertyChangedNotifier
{
  /// <summary>
  /// Removes a processor and bypasses it: every processor that consumed it inherits its inputs, so
  /// a chain A -&gt; P -&gt; B becomes A -&gt; B, while targets only lose the link.
  /// </summary>
  public async Task<CommandResult> DeleteDataProcessorAsync(string identifier, bool updateSetup = true)
  {
    using (_syncObject.Lock())
    {
      if (IsStarted)
      {
        throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();
      }

      // Identifier matches use FirstOrDefault, but the Name fallback uses SingleOrDefault, so a
      // name shared by two processors throws instead of picking one.
      var dataProcessor = DataProcessors.FirstOrDefault(dp => dp.Identifier == identifier) ??
                          DataProcessors.SingleOrDefault(dp => dp.Name == identifier) ??
                          throw _commandExceptionsService.IdentifierNotFound();

      foreach (var dataProc in DataProcessors)
      {
        // check if the dataProcessor is used as input
        if (!dataProc.DataSources.Remove(dataProcessor))
        {
          continue;
        }

        // update the inputs for dataProc
        foreach (var inputNode in dataProcessor.DataSources)
        {
          // The Contains check avoids duplicate inputs; if B had {P, A} and P had {A, C}, B ends
          // with {A, C}.
          if (dataProc.DataSources.Contains(inputNode) == false)
          {
            dataProc.DataSources.Add(inputNode);
          }
        }
      }

      // Targets are not rewired to the deleted processor's inputs; they simply drop it.
      foreach (var target in Targets)
      {
        target.DataSources.Remove(dataProcessor);
      }

      DataProcessors.Remove(dataProcessor);

      // Disposal happens only after every reference from processors, targets and the
      // DataProcessors list is gone.
      await dataProcessor.DisposeAsync().ConfigureAwait(false);

      if (updateSetup)
      {
        OnSetupChanged();
      }

      _logger.LogInformation("{message}", _stringsService["DeletedDataProcessor", dataProcessor.Name]);

      return CommandResult.Success();
    }
  }

  /// <summary>
  /// Creates a target of the kind chosen by the settings oneof and connects it to the current end
  /// points of the graph; the duplicate check compares Identifier only, not Name.
  /// </summary>
  public CommandResult AddTarget(TargetNodeProperties nodeProperties, bool updateSetup = true)
  {
    using (_syncObject.Lock())
    {
      if (IsStarted)
      {
        throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();
      }

      if (Targets.Any(ds => ds.Identifier == nodeProperties.BaseNode.Identifier))
      {
        throw _commandExceptionsService.DuplicatedIdentifier();
      }

      ITargetNode target;
      // An unset or unknown settings case throws InvalidSettings before anything is created or
      // added.
      switch (nodeProperties.SettingsCase)
      {
        case TargetNodeProperties.SettingsOneofCase.MessageLoggerSettings:
          {
            // Start and stop trigger settings go through UpdateTriggerSettings before the node is
            // built from nodeProperties.
            UpdateTriggerSettings(nodeProperties.MessageLoggerSettings.StartTriggerSettings);
            UpdateTriggerSettings(nodeProperties.MessageLoggerSettings.StopTriggerSettings);
        
            target = new MessageLoggerNode(_loggerFactory, this, nodeProperties, _timestampService);
            // Each new target is connected to every node DataFlowNode.GetEndPoints returns for the
            // current sources and processors; all three branches wire the same way.
            foreach (var source in DataFlowNode.GetEndPoints(Sources.AsReadOnly(), DataProcessors.AsReadOnly()))
            {
              target.DataSources.Add(source);
            }

            break;
          }

        case TargetNodeProperties.SettingsOneofCase.SignalLoggerSettings:
          {
            // Signal loggers also pass their signal filter through UpdateSignalFilterSettings,
            // before the trigger settings.
            UpdateSignalFilterSettings(nodeProperties.SignalLoggerSettings.SignalFilter);
            UpdateTriggerSettings(nodeProperties.SignalLoggerSettings.StartTriggerSettings);
            UpdateTriggerSettings(nodeProperties.SignalLoggerSettings.StopTriggerSettings);

            target = new SignalLoggerNode(_loggerFactory, this, nodeProperties, _timestampService);
            foreach (var source in DataFlowNode.GetEndPoints(Sources.AsReadOnly(), DataProcessors.AsReadOnly()))
            {
              target.DataSources.Add(source);
            }

            break;
          }
        case TargetNodeProperties.SettingsOneofCase.ExtensionSettings:
          {
            target = new TargetExtensionNode(_loggerFactory, this, _extensionService, _timestampService, nodeProperties);
            foreach (var source in DataFlowNode.GetEndPoints(Sources.AsReadOnly(), DataProcessors.AsReadOnly()))
            {
              target.DataSources.Add(source);
            }

            break;
          }
        default:
          throw _commandExceptionsService.InvalidSettings();
      }

      // The target joins Targets only after construction and wiring succeed, so a throw above
      // leaves Targets unchanged.
      Targets.Add(target);

      if (updateSetup)
      {
        OnSetupChanged();
      }

      _logger.LogInformation("{message}", _stringsService["AddedTarget", target.Name]);

      return CommandResult.Success();
    }
  }

  /// <summary>
  /// Returns the stored TargetNodeProperties; unlike the editors it has no IsStarted check, so it
  /// works while measuring.
  /// </summary>
  public GetTargetResponse GetTarget(string targetId)
  {
    var target = Targets.FirstOrDefault(t => t.Identifier == targetId) ??
                 Targets.SingleOrDefault(t => t.Name == targetId) ??
                 throw _commandExceptionsService.IdentifierNotFound();

    return new GetTargetResponse
    {
      Target = target.TargetNodeProperties
    };
  }

  /// <summary>
  /// The target is looked up by Identifier only, and only among nodes of the type the settings case
  /// implies, so SignalLoggerSettings sent for a message logger's identifier ends in
  /// IdentifierNotFound.
  /// </summary>
  public CommandResult UpdateTarget(TargetNodeProperties nodeProperties, bool updateSetup = true)
  {
    using (_syncObject.Lock())
    {
      if (IsStarted)
      {
        throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();
      }

      ITargetNode? target = null;
      switch (nodeProperties.SettingsCase)
      {
        case TargetNodeProperties.SettingsOneofCase.MessageLoggerSettings:
          {
            target = Targets.OfType<MessageLoggerNode>()
                            .FirstOrDefault(t => t.Identifier == nodeProperties.BaseNode.Identifier);

            // update settings if target exists.
            if (target != null)
            {
              // Trigger settings are updated only when a matching target exists, so an unknown
              // identifier throws below without touching them.
              UpdateTriggerSettings(nodeProperties.MessageLoggerSettings.StartTriggerSettings);
              UpdateTriggerSettings(nodeProperties.MessageLoggerSettings.StopTriggerSettings);
            }

            break;
          }

        case TargetNodeProperties.SettingsOneofCase.SignalLoggerSettings:
          {
            target = Targets.OfType<SignalLoggerNode>()
                            .FirstOrDefault(t => t.Identifier == nodeProperties.BaseNode.Identifier);

            // update settings if target exists.
            if (target != null)
            {
              UpdateSignalFilterSettings(nodeProperties.SignalLoggerSettings.SignalFilter);
              UpdateTriggerSettings(nodeProperties.SignalLoggerSettings.StartTriggerSettings);
              UpdateTriggerSettings(nodeProperties.SignalLoggerSettings.StopTriggerSettings);
            }

            break;
          }
        case TargetNodeProperties.SettingsOneofCase.ExtensionSettings:
          {
            target = Targets.OfType<TargetExtensionNode>()
                            .FirstOrDefault(t => t.Identifier == nodeProperties.BaseNode.Identifier);
            break;
          }
        default:
          throw _commandExceptionsService.InvalidSettings();
      }

      if (target == null)
      {
        throw _commandExceptionsService.IdentifierNotFound();
      }

      // Read-only targets are rejected before their properties are replaced.
      if (target.BaseNodeProperties.ReadOnlyProperties)
      {
        throw _commandExceptionsService.ReadOnlyProperties(target.Name);
      }

      target.TargetNodeProperties = nodeProperties;

      // Connections are reconciled against nodeProperties.ConnectedNodes only when the target's
      // own connections are writable; if current sources are {A, B} and ConnectedNodes is {B, C},
      // A is removed and C is added.
      if (!target.BaseNodeProperties.ReadOnlyConnections)
      {
        // disconnect.
        var notConnectedSources = target.DataSources
                                           .Where(ds => !nodeProperties.ConnectedNodes.Contains(ds.Identifier)).ToArray();
        // ToArray above materializes the list first, so removing from target.DataSources inside
        // this loop does not change the sequence being enumerated.
        foreach (var notConnectedSource in notConnectedSources)
        {
          // A source whose own connections are read-only stays connected even if it is missing
          // from ConnectedNodes.
          if (notConnectedSource.BaseNodeProperties.ReadOnlyConnections)
          {
            continue;
          }

          target.DataSources.Remove(notConnectedSource);
        }

        // Only identifiers not already among the target's sources are added, so existing links are
        // not duplicated.
        var addedSources = nodeProperties.ConnectedNodes
                                         .Where(id => !target.DataSources.Any(ds => id == ds.Identifier)).ToArray();
        foreach (var addedSource in addedSources)
        {
          // Only Identifier is matched here, first among sources, then processors; names in
          // ConnectedNodes find nothing.
          var connectedNode = Sources.OfType<IDataFlowNode>().FirstOrDefault(ds => ds.Identifier == addedSource) ??
                             (IDataFlowNode?)DataProcessors.FirstOrDefault(dp => dp.Identifier == addedSource);

          // connect.
          if (connectedNode is { BaseNodeProperties.ReadOnlyConnections: false })
          {
            ConnectNodesInternal(connectedNode, target);
          }
        }
      }

      if (updateSetup)
      {
        OnSetupChanged();
      }

      _logger.LogInformation("{message}", _stringsService["UpdatedTarget", target.Name]);

      return CommandResult.Success();
    }
  }

  public async Task<CommandResult> DeleteTargetAsync(string identifier, bool updateSetup = true)
  {
    using (_syncObject.Lock())
    {
      if (IsStarted)
      {
        throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();
      }

      // Lookup goes by Identifier first, then by Name, as for processors.
      var target = Targets.FirstOrDefault(t => t.Identifier == identifier) ??
                   Targets.SingleOrDefault(t => t.Name == identifier) ??
                   throw _commandExceptionsService.IdentifierNotFound();

      // The stream node is compared by reference and can never be deleted.
      if (target == _streamNode)
      {
        throw _commandExceptionsService.NotDeletable(target.Name);
      }

      Targets.Remove(target);

      // The target is disposed only after it leaves Targets.
      await target.DisposeAsync().ConfigureAwait(false);

      if (updateSetup)
      {
        OnSetupChanged();
      }

      _logger.LogInformation("{message}", _stringsService["DeletedTarget", target.Name]);

      return CommandResult.Success();
    }
  }

  /// <summary>
  /// Registers an output channel as a target, and may run during a measurement; the channel is
  /// added before the snapshots below so they include it.
  /// </summary>
  public void AddOutputChannelNode(OutChannelNode outChannelNode, bool updateSetup = true)
  {
    using (_syncObject.Lock())
    {
      Targets.Add(outChannelNode);

      if (IsStarted)
      {
        var sources = Sources.AsReadOnly();
        var dataProcessors = DataProcessors.AsReadOnly();
        var targets = Targets.AsReadOnly();

        // The channel is started only if it is not already running, and its task is kept in
        // _runningTasks with the others.
        if (outChannelNode.IsRunning == false)
        {
          _runningTasks.Add(outChannelNode.StartAsync(sources, dataProcessors, targets));
        }

        // restart traffic generator
        foreach (var trafficGeneratorNode in Sources.OfType<TrafficGeneratorNode>()
                                                    .Where(
                                                      tg => tg.IsRunning == false && (
                                                        tg.TrafficGeneratorSettings.ChannelIdentifier == outChannelNode.Identifier ||
                                                        tg.TrafficGeneratorSettings.ChannelIdentifier == outChannelNode.Name)).ToArray())
        {
          // Traffic generators that are stopped and whose ChannelIdentifier matches the channel's
          // Identifier or Name are started again.
          _runningTasks.Add(trafficGeneratorNode.StartAsync(sources, dataProcessors, targets));
        }

        // restart log replay node
        foreach (var logReplayNode in Sources.OfType<LogReplayNode>().Where(lr =>
                                           {
                                             // A log replay qualifies when any value of its
                                             // ChannelIdentifiers map matches the channel's
                                             // Identifier or Name and it is not running.
                                             var channelIdentifiers = lr.LogReplaySettings.ChannelIdentifiers.Values
                                                                       .ToArray();
                                             return
                                               lr.IsRunning == false && (
                                                 channelIdentifiers.Contains(outChannelNode.Identifier) ||
                                                 channelIdentifiers.Contains(outChannelNode.Name));
                                           })
                                           .ToArray())
        {
          _runningTasks.Add(logReplayNode.StartAsync(sources, dataProcessors, targets));
        }
      }

      if (updateSetup)
      {
        OnSetupChanged();
      }
    }
  }

  /// <summary>
  /// Removes an output channel; while measuring, it first stops the running sources that send to
  /// it, matched by the same Identifier-or-Name rules used when adding.
  /// </summary>
  public void DeleteOutputChannelNode(OutChannelNode outChannelNode, bool updateSetup = true)
  {
    using (_syncObject.Lock())
    {
      if (IsStarted)
      {
        // stop traffic generator
        var trafficGeneratorNodes = Sources.OfType<TrafficGeneratorNode>()
                                           .Where(tg =>
                                                    tg.IsRunning &&
                                                    (tg.TrafficGeneratorSettings.ChannelIdentifier == outChannelNode.Identifier ||
                                                     tg.TrafficGeneratorSettings.ChannelIdentifier ==
                                                     outChannelNode.Name))
                                           .ToArray();
        foreach (var trafficGeneratorNode in trafficGeneratorNodes)
        {
          // StopAsync is not awaited; its task is passed to LogUnhandledExceptions with _logger.
          trafficGeneratorNode.StopAsync().LogUnhandledExceptions(_logger);
        }
      }

      if (IsStarted)
      {
        // stop log replay node
        var logReplayNodes = Sources.OfType<LogReplayNode>().Where(lr =>
                                      {
                                        var channelIdentifiers =
                                          lr.LogReplaySettings.ChannelIdentifiers.Values.ToArray();
                                        return lr.IsRunning && (channelIdentifiers.Contains(outChannelNode.Identifier) ||
                                                                channelIdentifiers.Contains(outChannelNode.Name));
                                      })
                                      .ToArray();
        foreach (var logReplay in logReplayNodes)
        {
          logReplay.StopAsync().LogUnhandledExceptions(_logger);
        }
      }

      // The channel leaves Targets whether or not the measurement is running.
      Targets.Remove(outChannelNode);

      if (updateSetup)
      {
        OnSetupChanged();
      }
    }
  }

  /// <summary>
  /// Links a source or processor to a processor or target; sources can only start a link and
  /// targets can only end one.
  /// </summary>
  public CommandResult ConnectNodes(string startNodeId, string endNodeId, bool updateSetup = true)
  {
    using (_syncObject.Lock())
    {
      if (IsStarted)
      {
        throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();
      }

      // Search order is sources by Identifier, processors by Identifier, then sources by Name,
      // then processors by Name, so an identifier match always wins over a name match.
      var startNode = Sources.OfType<IDataFlowNode>().FirstOrDefault(ds => ds.Identifier == startNodeId) ??
                      (IDataFlowNode?)DataProcessors.FirstOrDefault(dp => dp.Identifier == startNodeId) ??
                      Sources.OfType<IDataFlowNode>().SingleOrDefault(ds => ds.Name == startNodeId) ??
                      (IDataFlowNode?)DataProcessors.SingleOrDefault(dp => dp.Name == startNodeId) ??
                      throw _commandExceptionsService.IdentifierNotFound();

      if (startNode.BaseNodeProperties.ReadOnlyConnections)
      {
        throw _commandExceptionsService.ReadOnlyConnections(startNode.Name);
      }

      // Only processors that implement IDataFlowSubscriberNode, and targets, can be end nodes,
      // searched in the same Identifier-then-Name order.
      var endNode = DataProcessors.OfType<IDataFlowSubscriberNode>()
                                  .FirstOrDefault(ds => ds.Identifier == endNodeId) ??
                    (IDataFlowSubscriberNode?)Targets.FirstOrDefault(t => t.Identifier == endNodeId) ??
                    DataProcessors.OfType<IDataFlowSubscriberNode>().SingleOrDefault(ds => ds.Name == endNodeId) ??
                    (IDataFlowSubscriberNode?)Targets.SingleOrDefault(t => t.Name == endNodeId) ??
                    throw _commandExceptionsService.IdentifierNotFound();

      // Both ends must have writable connections; the start node is checked before the end node is
      // looked up.
      if (endNode.BaseNodeProperties.ReadOnlyConnections)
      {
        throw _commandExceptionsService.ReadOnlyConnections(endNode.Name);
      }

      ConnectNodesInternal(startNode, endNode);

      if (updateSetup)
      {
        OnSetupChanged();
      }

      _logger.LogInformation("{message}", _stringsService["ConnectedNodes", startNode.Name, endNode.Name]);

      return CommandResult.Success();
    }
  }
}
