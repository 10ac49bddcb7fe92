/*
 * Specializes a channel source node for CAN, adding its out-channel node and CAN configuration.
 */
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.Sdk.Can;

namespace CanKingService.DataFlows.Sources;

using CanKingService.DataFlows.Targets;

public interface ICanChannelNode : IChannelNode
{
    new ICanChannel Channel { get; }
    OutChannelNode OutChannelNode { get; }
    CanChannelConfiguration Configuration { get; }
}
