using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.DataFlows.Targets;

/// <summary>
/// Target nodes are data flows that subscribes to at least one other data flow.
/// The source is one or more source nodes.
/// </summary>
public interface ITargetNode : IDataFlowSubscriberNode
{
    /// <summary>
    /// Gets or sets target node properties.
    /// </summary>
    TargetNodeProperties TargetNodeProperties { get; set; }
}
