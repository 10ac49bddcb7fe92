using System.Collections.ObjectModel;
using CanKingService.DataFlows.Sources;
namespace CanKingService.DataFlows;

/// <summary>
/// Interface for data flow nodes that subscribe to other data sources.
/// </summary>
public interface IDataFlowSubscriberNode : IDataFlowNode
{
    /// <summary>
    /// Gets the list of data sources.
    /// </summary>
    ObservableCollection<IDataFlowNode> DataSources { get; }

    /// <summary>
    /// Finds all source nodes directly or indirectly connected to this subscriber.
    /// </summary>
    /// <returns>A list of source nodes.</returns>
    IList<ISourceNode> FindSources();
}
