/*
 * Gives a source node a hardware channel and its settings, plus operations to start, stop and
 * refresh that channel.
 */
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.Sdk;

namespace CanKingService.DataFlows.Sources;

public interface IChannelNode : ISourceNode
{
    IChannel Channel { get; }
    ChannelSettings ChannelSettings { get; }
    bool StartChannel();
    void StopChannel();
    bool RefreshChannel(bool updateMeasurementManager, IList<int>? usedChannels = null);
}
