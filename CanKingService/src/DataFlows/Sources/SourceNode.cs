/*
 * Base class for source nodes that holds their SourceNodeProperties and takes BaseNodeProperties
 * from them. The setter rejects properties for another node and raises a change for
 * BaseNodeProperties when SetProperty reports a change. Open and GoOnBus return true and Close
 * does nothing, unless a subclass overrides them.
 */
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
using Microsoft.Extensions.Logging;

namespace CanKingService.DataFlows.Sources;

public abstract class SourceNode : DataFlowNode, ISourceNode
{
  private SourceNodeProperties _sourceNodeProperties;

  public SourceNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager, SourceNodeProperties nodeProperties) : base(nodeProperties.BaseNode.Identifier, loggerFactory, measurementManager)
  {
    _sourceNodeProperties = nodeProperties;
  }

  public override BaseNodeProperties BaseNodeProperties => SourceNodeProperties.BaseNode;

  public virtual SourceNodeProperties SourceNodeProperties
  {
    get => _sourceNodeProperties;

    set
    {
      // The identifier cannot change through this setter; a different one throws InvalidSettings.
      if (value.BaseNode.Identifier == Identifier)
      {
        if (SetProperty(ref _sourceNodeProperties, value))
        {
          OnPropertyChanged(nameof(BaseNodeProperties));
        }
      }
      else
        throw MeasurementManager.CommandExceptionsService.InvalidSettings();
    }
  }

  public virtual bool Open() => true;
  public virtual bool GoOnBus() => true;
  public virtual void Close() { }
}
