/*
 * Source node that generates traffic and exposes its periodic transmission settings.
 */
using CanKingService.Data;
using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.DataFlows.Sources;

public interface ITrafficGeneratorNode : ISourceNode
{
    PeriodicTransmissionSettings TrafficGeneratorSettings { get; }
}
