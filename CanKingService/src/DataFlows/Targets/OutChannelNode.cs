/*
 * A target node that sends CAN frames through a channel node and keeps a set of periodic
 * transmissions keyed by identifier. Write forwards a frame only when the channel node has an open
 * channel and is not in silent mode, and every periodic transmission is started with Write as its
 * send callback, so the same checks apply to it. The properties setter accepts only settings-free
 * properties for this node's identifier and re-applies the read-only flags and localized name.
 * Transmissions are stopped when removed, cleared or disposed, and running ones are restarted when
 * the measurement setup changes.
 */
using CanKingService.Data;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.Services;
using Grpc.Core;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.Sdk.Can;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace CanKingService.DataFlows.Targets
{
    public sealed class OutChannelNode : TargetNode, IPeriodicTransmissionNode
    {
        private readonly ILogger<OutChannelNode> _logger;
        private readonly ICanChannelNode _channelNode;
        /// <summary>
        /// Keyed by transmission identifier; starting a transmission with an identifier already
        /// present replaces that entry.
        /// </summary>
        public Dictionary<string, PeriodicTransmissionData> PeriodicTransmissions { get; } = [];

        public OutChannelNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager, ICanChannelNode channelNode, TargetNodeProperties nodeProperties) : base(loggerFactory, measurementManager, nodeProperties)
        {
            try
            {
                // This node takes no settings of its own, so properties with any settings case set
                // are rejected.
                if (nodeProperties.SettingsCase != TargetNodeProperties.SettingsOneofCase.None)
                {
                    throw measurementManager.CommandExceptionsService.InvalidSettings();
                }

                _logger = loggerFactory.CreateLogger<OutChannelNode>();

                _channelNode = channelNode;

                nodeProperties.BaseNode.ReadOnlyProperties = true;
                nodeProperties.BaseNode.ReadOnlyConnections = true;

                // The stored name is replaced by the localized "OutChannelName" string, with the
                // current name passed in as its argument.
                nodeProperties.BaseNode.Name = MeasurementManager.StringsService["OutChannelName", nodeProperties.BaseNode.Name];

                UpdateDescription();
            }
            catch
            {
                // The half-built node is disposed before the exception is rethrown, because the
                // caller never receives it to dispose.
                Dispose();

                throw;
            }
        }

        public override TargetNodeProperties TargetNodeProperties
        {
            get => base.TargetNodeProperties;
            set
            {
                // Rejects properties that carry settings or name another node, and also rejects
                // any update while the channel is missing or in silent mode; an equal value passes
                // this check but changes nothing.
                if (value.SettingsCase == TargetNodeProperties.SettingsOneofCase.None && value.BaseNode.Identifier == Identifier && _channelNode.Channel != null && !_channelNode.Configuration.SilentMode)
                {
                    if (!Equals(TargetNodeProperties, value))
                    {
                        base.TargetNodeProperties = value;

                        // The incoming value replaces the stored properties, so the read-only
                        // flags and localized name must be applied again.
                        base.TargetNodeProperties.BaseNode.ReadOnlyProperties = true;
                        base.TargetNodeProperties.BaseNode.ReadOnlyConnections = true;

                        base.TargetNodeProperties.BaseNode.Name = MeasurementManager.StringsService["OutChannelName", base.TargetNodeProperties.BaseNode.Name];

                        UpdateDescription();
                    }
                }
                else
                {
                    throw MeasurementManager.CommandExceptionsService.InvalidSettings();
                }
            }
        }

        public ICanChannelNode ChannelNode => _channelNode;

        public bool Write(int id, byte[] data, int dataLength, CanFrameFlags flags = CanFrameFlags.None)
        {
            // Short-circuits to false without calling the channel when there is no channel or
            // silent mode is on; otherwise returns the channel's own write result.
            return _channelNode.Channel != null && !_channelNode.Configuration.SilentMode && _channelNode.Channel.Write(id, data, dataLength, flags);
        }

        public override bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<ITargetNode> targets)
        {
            // There is nothing to check against other nodes, so errors are cleared and the
            // configuration is always valid.
            Errors = string.Empty;

            return true;
        }

        public string StartPeriodicTransmission(PeriodicTransmissionData periodicTransmissionData)
        {
            PeriodicTransmissions[periodicTransmissionData.Identifier] = periodicTransmissionData;

            // Passing Write as the callback routes each periodic frame through the channel and
            // silent-mode checks.
            periodicTransmissionData.Start(Write);

            return periodicTransmissionData.Identifier;
        }

        public bool UpdatePeriodicTransmission(PeriodicTransmissionSettings newSettings, string periodicTransmissionId)
        {
            // An unknown identifier returns false and leaves every transmission unchanged.
            if (PeriodicTransmissions.TryGetValue(periodicTransmissionId, out var periodicTransmissionData))
            {
                periodicTransmissionData.UpdateSettings(newSettings);

                return true;
            }

            return false;
        }

        public bool StopPeriodicTransmission(string periodicTransmissionId)
        {
            if (PeriodicTransmissions.TryGetValue(periodicTransmissionId, out var periodicTransmissionData))
            {
                // The transmission is stopped before it is removed, so no stopped entry stays in
                // the dictionary.
                periodicTransmissionData.Stop();

                PeriodicTransmissions.Remove(periodicTransmissionId);

                return true;
            }

            return false;
        }

        public void StopAllPeriodicTransmissions()
        {
            foreach (var periodicTransmissionData in PeriodicTransmissions.Values)
            {
                periodicTransmissionData?.Stop();
            }

            PeriodicTransmissions.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            // The base node is disposed first, then every transmission is stopped and the
            // dictionary emptied.
            base.Dispose(disposing);

            foreach (var periodicTransmissionData in PeriodicTransmissions.Values)
            {
                periodicTransmissionData?.Stop();
            }

            PeriodicTransmissions.Clear();
        }

        protected override void MeasurementManager_SetupChanged(object? sender, MeasurementSetupChangedEventArgs e)
        {
            foreach (var periodicTransmissionData in PeriodicTransmissions.Values)
            {
                // Only running transmissions are restarted, with Stop then Start, so transmissions
                // that are not running stay stopped.
                if (periodicTransmissionData?.IsStarted == true)
                {
                    periodicTransmissionData.Stop();
                    periodicTransmissionData.Start(Write);
                }
            }

            base.MeasurementManager_SetupChanged(sender, e);
        }

        public override void UpdateDescription()
        {
            // The description always mirrors the channel node's description.
            Description = _channelNode!.Description;
        }
    }
}
