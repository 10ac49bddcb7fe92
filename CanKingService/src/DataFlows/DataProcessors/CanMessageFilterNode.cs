using System.Collections.Generic;
using CanKingService.Data;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Exceptions;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
using Microsoft.Extensions.Logging;
using CanFrame = Kvaser.Sdk.Can.CanFrame;

namespace CanKingService.DataFlows.DataProcessors;

/// <summary>
/// Represents a data processor node for filtering CAN messages.
/// </summary>
public sealed class CanMessageFilterNode : DataProcessorNode
{
    private readonly ILogger<CanMessageFilterNode> _logger;
    private readonly CanMessageFilter _messageFilter;

    /// <summary>
    /// Initializes a new instance of the CanMessageFilterNode class with the specified logger factory and configuration.
    /// </summary>
    /// <remarks>The node is configured using the CAN message filter settings provided in the DataProcessorNodeProperties.</remarks>
    /// <param name="loggerFactory">The logger factory used to create loggers for this instance.</param>
    /// <param name="measurementManager">The measurement manager providing command exception handling and utility services.</param>
    /// <param name="nodeProperties">The configuration settings for the data processor node, including the CAN message filter settings.</param>
    public CanMessageFilterNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager,
                                DataProcessorNodeProperties nodeProperties)
        : base(loggerFactory, measurementManager, nodeProperties)
    {
        try
        {
            // Only a CanMessageFilterSettings oneof is accepted. Any other settings case is
            // rejected before the filter is built.
            if (nodeProperties.SettingsCase != DataProcessorNodeProperties.SettingsOneofCase.CanMessageFilterSettings)
            {
                throw measurementManager.CommandExceptionsService.InvalidSettings();
            }
            _logger = loggerFactory.CreateLogger<CanMessageFilterNode>();
            // The filter is built from the settings and may throw CanKingException on invalid ids.
            // That exception is caught below and the node is disposed.
            _messageFilter = new CanMessageFilter(measurementManager.CommandExceptionsService, nodeProperties.CanMessageFilterSettings);
            UpdateDescription();
        }
        catch
        {
            // Base construction has already run when the settings check fails, so the node is
            // disposed before the exception is rethrown. This keeps a half-built node from
            // leaking.
            Dispose();
            throw;
        }
    }


    /// <summary>
    /// Gets the set of standard CAN IDs configured for this filter.
    /// </summary>
    public HashSet<int> StandardCanIds => _messageFilter.StandardCanIds;

    /// <summary>
    /// Gets the set of extended CAN IDs configured for this filter.
    /// </summary>
    public HashSet<int> ExtendedCanIds => _messageFilter.ExtendedCanIds;

    /// <summary>
    /// Gets the filter type for this filter.
    /// </summary>
    public CanMessageFilterType FilterType => _messageFilter.FilterType;

    /// <summary>
    /// Gets the filter settings for this filter.
    /// </summary>
    public CanMessageFilterSettings CanMessageFilterSettings => DataProcessorNodeProperties.CanMessageFilterSettings;

    /// <summary>
    /// Gets or sets the properties of this node.
    /// </summary>
    public override DataProcessorNodeProperties DataProcessorNodeProperties
    {
        get => base.DataProcessorNodeProperties;
        set
        {
            // A new value is accepted only if it carries filter settings and keeps this node's
            // identifier. Anything else is rejected with InvalidSettings, even when it equals the
            // current value.
            if (value.SettingsCase == DataProcessorNodeProperties.SettingsOneofCase.CanMessageFilterSettings
                && value.BaseNode.Identifier == Identifier)
            {
                // Equal properties are ignored, so the filter is neither rebuilt nor re-described.
                if (!Equals(DataProcessorNodeProperties, value))
                {
                    DataProcessorNodeProperties oldProperties = base.DataProcessorNodeProperties;
                    // The properties are stored before the filter is validated. If SetFilter
                    // throws, the old properties are put back so that the stored settings and the
                    // active filter stay in step.
                    base.DataProcessorNodeProperties = value;

                    try
                    {
                        // Check if filter settings are valid.
                        _messageFilter.SetFilter(value.CanMessageFilterSettings);
                    }
                    catch (CanKingException)
                    {
                        // Invalid filter settings. Go back to previous settings.
                        base.DataProcessorNodeProperties = oldProperties;

                        throw;
                    }

                    // This runs only after SetFilter has succeeded, so the description never
                    // reflects settings that were rejected.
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
    /// Validates the configuration of this dataflow node.
    /// All SourceNodes and TargetNodes must be created before calling this method.
    /// </summary>
    /// <param name="sources">Input nodes used by this node that have already been created.</param>
    /// <param name="dataProcessors">Processor nodes used by this node that have already been created. Each DataProcessorNode extends ISource and ISink.</param>
    /// <param name="targets">Target sinks used by this node that have already been created.</param>
    public override bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources,
                                               IReadOnlyList<IDataProcessorNode> dataProcessors,
                                               IReadOnlyList<ITargetNode> targets)
    {
        // CanMessageFilterNode does not require SourceNodes or other OutputProcessors.
        Errors = string.Empty;

        return true;
    }

    /// <summary>
    /// Handles an incoming CAN frame.
    /// </summary>
    /// <param name="frame">The incoming CAN frame received from the source.</param>
    /// <returns>CanFrame to be further processed by subsequent data processors if it passes the filter;
    /// otherwise, <see langword="null"/> if the frame does not match the filter criteria.</returns>
    public override Frame OnRxFrame(Frame frame)
    {
        // A null return means the frame is dropped. Frames that pass are returned as the same
        // instance, without being copied.
        if (!_messageFilter.PassFilter(frame))
        {
            return null;
        }

        return frame;
    }

    /// <summary>
    /// Updates the node's description to reflect the current filter settings.
    /// </summary>
    public override void UpdateDescription()
    {
        // In case the filter values are changed, update _messageFilter.StdCanIdsString, _messageFilter.ExtCanIdsString, and _messageFilter.FilterType to match the settings.
        try
        {
            // A CanKingException here is swallowed. The description then shows whatever id strings
            // and filter type the filter held from its last successful SetFilter.
            _messageFilter.SetFilter(CanMessageFilterSettings);
        }
        catch (CanKingException) { }

        string strIds = string.Empty;
        if (!string.IsNullOrWhiteSpace(_messageFilter.StdCanIdsString))
        {
            strIds += _messageFilter.StdCanIdsString;
        }

        if (!string.IsNullOrWhiteSpace(_messageFilter.ExtCanIdsString))
        {
            // The comma is added only when a standard-id part exists. For example, std "100" and
            // ext "1FFF" give "100,1FFF", while ext alone gives "1FFF" with no leading comma.
            if (!string.IsNullOrWhiteSpace(strIds))
            {
                strIds += ",";
            }

            strIds += _messageFilter.ExtCanIdsString;
        }

        // Only the Match type shows "BLOCK". Every other FilterType value is shown as "PASS".
        string filterType = _messageFilter.FilterType == CanMessageFilterType.Match ? "BLOCK" : "PASS";

        Description =
        [
            // Summary on first line.
             $"{filterType} IDs: {strIds}",
        ];
    }
}
