using CanKingService.Data;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
namespace CanKingService.DataFlows.Targets;

/// <summary>
/// PreStart is zero, so a default-initialized logger state reads as not yet started.
/// </summary>
public enum SignalLoggerState
{
    /// <summary>
    /// Are not yet started.
    /// </summary>
    PreStart,

    /// <summary>
    /// Are started.
    /// </summary>
    Started,

    /// <summary>
    /// Are stopped.
    /// </summary>
    Stopped,
}
