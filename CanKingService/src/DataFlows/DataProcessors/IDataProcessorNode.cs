using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.DataFlows.DataProcessors;

/// <summary>
/// Interface for data processor nodes.
/// A data processor subscribes to one or more other data sources.
/// </summary>
public interface IDataProcessorNode : IDataFlowSubscriberNode
{
    /// <summary>
    /// Gets or sets data processor node properties.
    /// </summary>
    DataProcessorNodeProperties DataProcessorNodeProperties { get; set; }
}
