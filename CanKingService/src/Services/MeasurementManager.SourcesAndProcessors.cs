/*
 * Edits the measurement's data-flow setup: it updates or deletes source nodes, creates data
 * processors and splices them into existing flows, reads processor settings, and updates
 * processors along with their input connections. Links are stored as the DataSources list of each
 * subscriber (processors and targets), so wiring and unwiring a flow means adding to or removing
 * from those lists. Every editing method takes the shared _syncObject lock and throws if IsStarted
 * is true. Each one raises OnSetupChanged only when updateSetup is true, so a caller making
 * several edits can pass false and notify once.
 */
using Kvaser.CanKing.Protos;
using Kvaser.CanKing.Protos.Measurement;
using CanKingService.DataFlows;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using Kvaser.CanLib;
using Kvaser.KvmLib;
using Kvaser.Sdk;
using CanKingService.Misc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace CanKingService.Services;

public sealed partial class MeasurementManager : PropertyChangedNotifier
{
    #region Edit Setup
    /// <summary>
    /// Finds the existing source whose type matches the settings case and whose Identifier matches,
    /// then replaces its properties. A node of a different type with the same identifier is not
    /// found, so the call ends in IdentifierNotFound.
    /// </summary>
    public CommandResult UpdateSource(SourceNodeProperties nodeProperties, bool updateSetup = true)
    {
        using (_syncObject.Lock())
        {
            if (IsStarted == true)
            {
                throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();
            }

            SourceNode? source;

            switch (nodeProperties.SettingsCase)
            {
                case SourceNodeProperties.SettingsOneofCase.ChannelSettings:
                    // Any configuration other than CanConfiguration, including none set, selects a
                    // LIN channel node. For example, a CAN channel node sent LIN settings is
                    // looked up as LIN, is not found, and fails.
                    source = nodeProperties.ChannelSettings.ConfigurationCase != ChannelSettings.ConfigurationOneofCase.CanConfiguration
                        ? Sources.OfType<LinChannelNode>().FirstOrDefault(ds => ds.Identifier == nodeProperties.BaseNode.Identifier)
                        : Sources.OfType<CanChannelNode>().FirstOrDefault(ds => ds.Identifier == nodeProperties.BaseNode.Identifier);

                    // Channel numbers must be unique across all channel nodes, CAN and LIN
                    // together, excluding the node being updated. If no node matched above, source
                    // is null and no node is excluded, so a clash raises InvalidSettings before
                    // the not-found check.
                    if (Sources.OfType<IChannelNode>().Any(cn => ReferenceEquals(cn, source) == false && cn.ChannelSettings.ChannelNumber == nodeProperties.ChannelSettings.ChannelNumber))
                    {
                        throw _commandExceptionsService.InvalidSettings();
                    }
                    break;
                case SourceNodeProperties.SettingsOneofCase.TrafficGeneratorSettings:
                    var trafficGenerator = Sources.OfType<TrafficGeneratorNode>().FirstOrDefault(ds => ds.Identifier == nodeProperties.BaseNode.Identifier);

                    // The comparison ignores case, so "simulatereceiver" also skips resolution. A
                    // missing generator skips it too, and then fails below as not found.
                    if (trafficGenerator != null && !string.Equals(nodeProperties.TrafficGeneratorSettings.ChannelIdentifier, "SimulateReceiver", StringComparison.OrdinalIgnoreCase))
                    {
                        // The incoming channel identifier is resolved before the assignment
                        // below; the simulated receiver names no channel.
                        nodeProperties.TrafficGeneratorSettings.ChannelIdentifier = ResolveTrafficGeneratorChannelIdentifier(nodeProperties.TrafficGeneratorSettings.ChannelIdentifier);
                    }

                    source = trafficGenerator;
                    break;
                case SourceNodeProperties.SettingsOneofCase.LogReplaySettings:
                    source = Sources.OfType<LogReplayNode>().FirstOrDefault(ds => ds.Identifier == nodeProperties.BaseNode.Identifier);
                    break;
                default:
                    throw _commandExceptionsService.InvalidSettings();
            }

            // Null here means no node of the matching type has this identifier.
            if (source == null)
            {
                throw _commandExceptionsService.IdentifierNotFound();
            }

            // Nodes marked with read-only properties reject any update, even one that would leave
            // them unchanged.
            if (source.BaseNodeProperties.ReadOnlyProperties == true)
            {
                throw _commandExceptionsService.ReadOnlyProperties(source.Name);
            }

            // The out-channel node is read before and after assigning the properties because that
            // assignment can create or drop it. Comparing the two keeps Targets in step: created
            // means add, dropped means remove.
            var previousOutChannelNode = (source as CanChannelNode)?.OutChannelNode;

            source.SourceNodeProperties = nodeProperties;

            var currentOutChannelNode = (source as CanChannelNode)?.OutChannelNode;

            if (previousOutChannelNode == null && currentOutChannelNode != null)
            {
                // Adding OutChannelNode to manager.
                Targets.Add(currentOutChannelNode);
            }
            else if (previousOutChannelNode != null && currentOutChannelNode == null)
            {
                // Removing OutChannelNode from manager.
                Targets.Remove(previousOutChannelNode);
            }

            // With updateSetup false the change is applied, but no setup notification is raised.
            if (updateSetup == true)
            {
                OnSetupChanged();
            }

            _logger.LogInformation("{message}", _stringsService["UpdatedDataSource", source.Name]);

            return CommandResult.Success();
        }
    }
    /// <summary>
    /// Looks a source up by Identifier first, then by Name. SingleOrDefault throws if two sources
    /// share that name. It then unwires the source everywhere, removes it, and disposes it while
    /// still holding the lock.
    /// </summary>
    public async Task<CommandResult> DeleteSourceAsync(string identifier, bool updateSetup = true)
    {
        using (_syncObject.Lock())
        {
            if (IsStarted == true)
            {
                throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();
            }

            ISourceNode source = Sources.FirstOrDefault(ds => ds.Identifier == identifier)
                ?? Sources.SingleOrDefault(ds => ds.Name == identifier)
                ?? throw _commandExceptionsService.IdentifierNotFound();

            // Every processor and target drops the source from its inputs, so no subscriber keeps
            // a link to the node that is disposed below.
            foreach (var dp in DataProcessors)
            {
                dp.DataSources.Remove(source);
            }

            foreach (var t in Targets)
            {
                t.DataSources.Remove(source);
            }

            // A CAN channel's out-channel node lives in Targets, so it is removed together with
            // its channel.
            if (source is CanChannelNode canChannelNode && canChannelNode.OutChannelNode != null)
            {
                Targets.Remove(canChannelNode.OutChannelNode);
            }

            Sources.Remove(source);

            // Disposal comes only after the node has left every collection.
            await source.DisposeAsync()
                .ConfigureAwait(false);

            if (updateSetup == true)
            {
                OnSetupChanged();
            }

            _logger.LogInformation("{message}", _stringsService["DeletedDataSource", source.Name]);

            return CommandResult.Success();
        }
    }
    /// <summary>
    /// Builds a processor of the type selected by the settings case, adds it, and then wires it by
    /// how many neighbour ids are given. With both ids it sits between the two nodes. With only the
    /// previous id it takes over that node's subscribers. With only the next id it takes over that
    /// node's inputs. With neither it stays unconnected.
    /// </summary>
    public CommandResult AddDataProcessor(DataProcessorNodeProperties nodeProperties, string previousNodeId, string nextNodeId, bool updateSetup = true)
    {
        using (_syncObject.Lock())
        {
            if (IsStarted == true)
            {
                throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();
            }

            // Uniqueness is checked only among processors, not among sources or targets.
            if (DataProcessors.Any(dp => dp.Identifier == nodeProperties.BaseNode.Identifier))
            {
                throw _commandExceptionsService.DuplicatedIdentifier();
            }

            // An unknown settings case throws here, before anything has been added.
            var addedDataProcessor = nodeProperties.SettingsCase switch
            {
                DataProcessorNodeProperties.SettingsOneofCase.CanMessageFilterSettings => (IDataProcessorNode)new CanMessageFilterNode(_loggerFactory, this, nodeProperties),
                DataProcessorNodeProperties.SettingsOneofCase.DatabasesSettings => new DatabasesNode(_loggerFactory, this, nodeProperties),
                DataProcessorNodeProperties.SettingsOneofCase.InterpreterSettings => new InterpreterNode(_loggerFactory, this, nodeProperties),
                DataProcessorNodeProperties.SettingsOneofCase.ExtensionSettings => new DataProcessorExtensionNode(_loggerFactory, this, _extensionService, _timestampService, nodeProperties),
                _ => throw _commandExceptionsService.InvalidSettings()
            };

            // The processor is added before wiring, so it stays in the setup even if a neighbour
            // id matches nothing.
            DataProcessors.Add(addedDataProcessor);

            // Both neighbours get linked to the new node, but the existing link from previous to
            // next is left as is.
            if (string.IsNullOrWhiteSpace(previousNodeId) == false && string.IsNullOrWhiteSpace(nextNodeId) == false)
            {
                // The new node was added between exisiting nodes.

                IDataFlowNode? previousNode = Sources.OfType<IDataFlowNode>().FirstOrDefault(s => s.Identifier == previousNodeId)
                    ?? DataProcessors.FirstOrDefault(dp => dp.Identifier == previousNodeId)
                    ?? Sources.OfType<IDataFlowNode>().SingleOrDefault(s => s.Name == previousNodeId)
                    ?? DataProcessors.SingleOrDefault(dp => dp.Name == previousNodeId);

                if (previousNode != null)
                {
                    addedDataProcessor.DataSources.Add(previousNode);
                }

                IDataFlowSubscriberNode? nextNode = DataProcessors.OfType<IDataFlowSubscriberNode>().FirstOrDefault(dp => dp.Identifier == nextNodeId)
                    ?? Targets.FirstOrDefault(t => t.Identifier == nextNodeId)
                    ?? DataProcessors.OfType<IDataFlowSubscriberNode>().SingleOrDefault(dp => dp.Name == nextNodeId)
                    ?? Targets.SingleOrDefault(t => t.Name == nextNodeId);

                // The stream node never gets the new processor as an input. When nextNode is null,
                // the null-conditional add does nothing.
                if (nextNode?.Identifier != _streamNodeId)
                {
                    nextNode?.DataSources.Add(addedDataProcessor);
                }
            }
            else if (string.IsNullOrWhiteSpace(previousNodeId) == false)
            {
                // The new node was added somewhere in the middle of an existing flow.

                var previousNode = Sources.OfType<IDataFlowNode>().FirstOrDefault(s => s.Identifier == previousNodeId)
                    ?? DataProcessors.FirstOrDefault(dp => dp.Identifier == previousNodeId)
                    ?? Sources.OfType<IDataFlowNode>().SingleOrDefault(s => s.Name == previousNodeId)
                    ?? DataProcessors.SingleOrDefault(dp => dp.Name == previousNodeId);

                if (previousNode != null)
                {
                    // Snapshots every subscriber of the previous node before rewiring, so the loop
                    // below does not enumerate lists it changes. Example: source S feeds filter F
                    // and target T; afterwards the new node N reads S, and F and T read N instead
                    // of S.
                    IDataFlowSubscriberNode[] nextNodes =
                    [
                        .. DataProcessors.OfType<IDataFlowSubscriberNode>().Where(dp => dp.DataSources.Contains(previousNode)),
                        .. Targets.Where(t => t.DataSources.Contains(previousNode)),
                    ];
                    addedDataProcessor.DataSources.Add(previousNode);

                    foreach (var nextNode in nextNodes)
                    {
                        nextNode.DataSources.Remove(previousNode);
                        nextNode.DataSources.Add(addedDataProcessor);
                    }
                }
            }
            else if (string.IsNullOrWhiteSpace(nextNodeId) == false)
            {
                // The new node was added somewhere in the middle of an existing flow.

                var nextNode = DataProcessors.OfType<IDataFlowSubscriberNode>().FirstOrDefault(dp => dp.Identifier == nextNodeId)
                    ?? Targets.FirstOrDefault(t => t.Identifier == nextNodeId)
                    ?? DataProcessors.OfType<IDataFlowSubscriberNode>().SingleOrDefault(dp => dp.Name == nextNodeId)
                    ?? Targets.SingleOrDefault(t => t.Name == nextNodeId);

                if (nextNode != null)
                {
                    // Copies the next node's inputs before they are cleared. Example: target T fed
                    // by A and B ends up fed only by N, which is fed by A and B. For the stream
                    // node the inputs are kept, and N still copies them, so N reads the same
                    // inputs without feeding the stream node.
                    var previousNodes = nextNode.DataSources.ToArray();

                    if (nextNode.Identifier != _streamNodeId)
                    {
                        nextNode.DataSources.Clear();
                        nextNode.DataSources.Add(addedDataProcessor);
                    }

                    foreach (var node in previousNodes)
                    {
                        addedDataProcessor.DataSources.Add(node);
                    }
                }
            }



            // The notification follows all wiring, so listeners see the final connections.
            if (updateSetup == true)
            {
                OnSetupChanged();
            }

            _logger.LogInformation("{message}", _stringsService["AddedDataProcessor", addedDataProcessor.Name]);

            return CommandResult.Success();
        }
    }
    /// <summary>
    /// Reads without the lock, matching by Identifier first, then by Name; a duplicated name makes
    /// SingleOrDefault throw. It returns the processor's current properties object.
    /// </summary>
    public GetDataProcessorResponse GetDataProcessor(string dataProcessorId)
    {
        var dataProcessor = DataProcessors.FirstOrDefault(dp => dp.Identifier == dataProcessorId)
            ?? DataProcessors.SingleOrDefault(dp => dp.Name == dataProcessorId)
            ?? throw _commandExceptionsService.IdentifierNotFound();

        return new GetDataProcessorResponse() { DataProcessor = dataProcessor.DataProcessorNodeProperties };
    }
    /// <summary>
    /// Unlike the other lookups, this one matches only by Identifier within the type implied by the
    /// settings case. It then syncs the processor's inputs to nodeProperties.ConnectedNodes.
    /// </summary>
    public CommandResult UpdateDataProcessor(DataProcessorNodeProperties nodeProperties, bool updateSetup = true)
    {
        using (_syncObject.Lock())
        {
            if (IsStarted == true)
            {
                throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();
            }

            DataProcessorNode? dataProcessor = nodeProperties.SettingsCase switch
            {
                DataProcessorNodeProperties.SettingsOneofCase.CanMessageFilterSettings => DataProcessors.OfType<CanMessageFilterNode>().FirstOrDefault(ds => ds.Identifier == nodeProperties.BaseNode.Identifier),
                DataProcessorNodeProperties.SettingsOneofCase.DatabasesSettings => DataProcessors.OfType<DatabasesNode>().FirstOrDefault(ds => ds.Identifier == nodeProperties.BaseNode.Identifier),
                DataProcessorNodeProperties.SettingsOneofCase.InterpreterSettings => DataProcessors.OfType<InterpreterNode>().FirstOrDefault(ds => ds.Identifier == nodeProperties.BaseNode.Identifier),
                DataProcessorNodeProperties.SettingsOneofCase.ExtensionSettings => DataProcessors.OfType<DataProcessorExtensionNode>().FirstOrDefault(ds => ds.Identifier == nodeProperties.BaseNode.Identifier),
                _ => throw _commandExceptionsService.InvalidSettings()
            };

            if (dataProcessor == null)
            {
                throw _commandExceptionsService.IdentifierNotFound();
            }

            if (dataProcessor.BaseNodeProperties.ReadOnlyProperties == true)
            {
                throw _commandExceptionsService.ReadOnlyProperties(dataProcessor.Name);
            }

            // The properties are replaced before the connections are synced, and the sync reads
            // ConnectedNodes from the new properties.
            dataProcessor.DataProcessorNodeProperties = nodeProperties;

            // A processor with read-only connections keeps its inputs whatever ConnectedNodes
            // lists.
            if (dataProcessor.BaseNodeProperties.ReadOnlyConnections == false)
            {
                // Inputs missing from ConnectedNodes are removed unless that input node itself has
                // read-only connections. The array snapshot lets the loop remove from DataSources
                // safely.
                var disconnectedSources = dataProcessor.DataSources.Where(ds => nodeProperties.ConnectedNodes.Contains(ds.Identifier) == false).ToArray();

                foreach (var disconnectedSource in disconnectedSources)
                {
                    if (disconnectedSource.BaseNodeProperties.ReadOnlyConnections == false)
                    {
                        dataProcessor.DataSources.Remove(disconnectedSource);
                    }
                }

                // Ids not yet connected are looked up by Identifier among sources, then
                // processors. Unknown ids and nodes with read-only connections are skipped without
                // error. Example: inputs {A, B} with ConnectedNodes [B, C] end as {B, C}.
                var addedSources = nodeProperties.ConnectedNodes.Where(id => dataProcessor.DataSources.Any(ds => id == ds.Identifier) == false).ToArray();

                foreach (var addedSource in addedSources)
                {
                    var sourceNode = Sources.OfType<IDataFlowNode>().FirstOrDefault(ds => ds.Identifier == addedSource)
                        ?? DataProcessors.FirstOrDefault(dp => dp.Identifier == addedSource);

                    if (sourceNode != null && sourceNode.BaseNodeProperties.ReadOnlyConnections == false)
                    {
                        // The link itself is made through ConnectNodesInternal, not by adding to
                        // DataSources directly.
                        ConnectNodesInternal(sourceNode, dataProcessor);
                    }
                }
            }

            if (updateSetup == true)
            {
                OnSetupChanged();
            }

            _logger.LogInformation("{message}", _stringsService["UpdatedDataProcessor", dataProcessor.Name]);

            return CommandResult.Success();
        }
    }
    #endregion
}
