using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.DataFlows.Sources;

/// <summary>
/// Source nodes are data flows that do not subscribe to other data flows.
/// </summary>
public interface ISourceNode : IDataFlowNode
{
    /// <summary>
    /// Gets or sets source node properties.
    /// </summary>
    SourceNodeProperties SourceNodeProperties { get; set; }

    /// <summary>
    /// Opens the hardware channel. It must be called prior to calling GoOnBus.
    /// </summary>
    /// <returns>Success.</returns>
    bool Open();

    /// <summary>
    /// Goes on bus. This call makes it possible to send frames.
    /// </summary>
    /// <returns>Success.</returns>
    bool GoOnBus();

    /// <summary>
    /// Closes the channel, releasing all resources.
    /// </summary>
    void Close();
}
