using CanKingService.Data;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Targets;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using System.Buffers;
using System.Runtime.CompilerServices;
namespace CanKingService.DataFlows.Sources;

/// <summary>
/// Started is the first member, so a default-initialized state reads as Started, not Stopped.
/// </summary>
public enum LogReplayNodeState
{
    /// <summary>
    /// The log replay node is started.
    /// </summary>
    Started,

    /// <summary>
    /// The log replay node is stopped.
    /// </summary>
    Stopped,
}
