/*
 * Carries the source, processor and target node lists of a measurement setup to handlers of a
 * setup-change event.
 */
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;

namespace CanKingService.Services;

/// <summary>
/// Each list reference is stored as passed, and init setters let an object initializer replace it.
/// </summary>
public sealed class MeasurementSetupChangedEventArgs(
  IReadOnlyList<ISourceNode> sources,
  IReadOnlyList<IDataProcessorNode> dataProcessors,
  IReadOnlyList<ITargetNode> targets) : EventArgs
{
  public IReadOnlyList<ISourceNode> Sources { get; init; } = sources;
  public IReadOnlyList<IDataProcessorNode> DataProcessors { get; init; } = dataProcessors;
  public IReadOnlyList<ITargetNode> Targets { get; init; } = targets;
}
