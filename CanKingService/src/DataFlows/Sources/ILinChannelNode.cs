/*
 * Specializes a channel source node for LIN, hiding Channel with a LIN-typed one.
 */
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.Sdk.Lin;

namespace CanKingService.DataFlows.Sources;

public interface ILinChannelNode : IChannelNode
{
    new ILinChannel Channel { get; }
    LinChannelConfiguration Configuration { get; }
}
