/*
 * Source node that replays a log and exposes its replay settings.
 */
using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.DataFlows.Sources;

public interface ILogReplayNode : ISourceNode
{
    LogReplaySettings LogReplaySettings { get; }
}
