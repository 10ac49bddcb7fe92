using System.Collections;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using CanKingService.Data;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Services;
using Google.Protobuf.Collections;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.Sdk;
using Kvaser.Sdk.Can;
using OutChannelNode = CanKingService.DataFlows.Targets.OutChannelNode;
namespace CanKingService.DataFlows;

/// <summary>
/// Interface for all data flow nodes.
/// </summary>
public interface IDataFlowNode : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>
    /// Gets the measurement manager.
    /// </summary>
    MeasurementManager MeasurementManager { get; }

    /// <summary>
    /// Gets the identifier for the node.
    /// </summary>
    string Identifier { get; }

    /// <summary>
    /// Gets the name of the node.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets a description of the node.
    /// </summary>
    IList<string> Description { get; }

    /// <summary>
    /// Gets a value indicating whether the node has errors.
    /// </summary>
    bool HasErrors { get; }

    /// <summary>
    /// Gets an error message.
    /// </summary>
    string Errors { get; }

    /// <summary>
    /// Gets or sets a value indicating whether the node is disabled. Source and target nodes
    /// are always enabled.
    /// </summary>
    bool Disabled { get; set; }

    /// <summary>
    /// Gets debug counters.
    /// </summary>
    DataFlowNodeDebugData DebugData { get; }

    /// <summary>
    /// Gets a value indicating whether the node is running.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Gets the base node properties.
    /// </summary>
    BaseNodeProperties BaseNodeProperties { get; }

    /// <summary>
    /// Gets all property names available (from cmts and dbcs).
    /// The keys are the qualified message names.
    /// </summary>
    IDictionary<string, string[]> FramePropertyNames { get; }

    /// <summary>
    /// Gets the branches from the source nodes to this node.
    /// </summary>
    /// <returns>A list of list of nodes.</returns>
    IList<IList<IDataFlowNode>> GetBranchesToSource();

    /// <summary>
    /// Clears the status errors.
    /// </summary>
    void ClearStatus();

    /// <summary>
    /// Validates the configuration of the node so that the node is ready to start.
    /// </summary>
    /// <param name="sources">Available source nodes.</param>
    /// <param name="dataProcessors">Available data processors nodes.</param>
    /// <param name="targets">Available target nodes.</param>
    /// <returns>A value indicating whether the node is in a valid configuration.</returns>
    bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<ITargetNode> targets);

    /// <summary>
    /// Starts the node.
    /// </summary>
    /// <param name="sources">The available source nodes.</param>
    /// <param name="dataProcessors">The available data processor nodes.</param>
    /// <param name="targets">The available target nodes.</param>
    Task StartAsync(
        IReadOnlyList<ISourceNode> sources,
        IReadOnlyList<IDataProcessorNode> dataProcessors,
        IReadOnlyList<ITargetNode> targets);

    /// <summary>
    /// Stops the node.
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Subscribes the data flow node to another data flow node.
    /// </summary>
    /// <param name="channelWriter">The channel writer.</param>
    void Subscribe(ChannelWriter<Frame[]> channelWriter);

    /// <summary>
    /// Unsubscribes the data flow node from another data flow node.
    /// </summary>
    /// <param name="channelWriter">The channel writer.</param>
    void Unsubscribe(ChannelWriter<Frame[]> channelWriter);

    /// <summary>
    /// Updates the description of the node.
    /// </summary>
    void UpdateDescription();
}
