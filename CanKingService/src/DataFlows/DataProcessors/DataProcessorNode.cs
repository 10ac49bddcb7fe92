/*
 * Base for data-processor nodes. It holds the node's properties, whose identifier is fixed from
 * construction on. It keeps the ConnectedNodes list inside those properties in step with the
 * DataSources collection, so saved properties record the nodes that feed this one.
 */
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
using Microsoft.Extensions.Logging;
using System.Collections.Specialized;


namespace CanKingService.DataFlows.DataProcessors;


public abstract class DataProcessorNode : DataFlowSubscriberNode, IDataProcessorNode
{
    /// <summary>
    /// Replaced whole by the setter; ConnectedNodes inside it is edited in place.
    /// </summary>
    private DataProcessorNodeProperties _dataProcessorNodeProperties;


    /// <param name="nodeProperties">
    /// <see cref="DataProcessorNodeProperties"/> can be changed after construction.
    /// </param>
    public DataProcessorNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager, DataProcessorNodeProperties nodeProperties) :
        base(nodeProperties.BaseNode.Identifier, loggerFactory, measurementManager)
    {
        _dataProcessorNodeProperties = nodeProperties;
        // Removed again in Dispose(bool) after the sources are cleared.
        DataSources.CollectionChanged += DataSources_CollectionChanged;
    }


    public override BaseNodeProperties BaseNodeProperties => DataProcessorNodeProperties.BaseNode;


    public virtual DataProcessorNodeProperties DataProcessorNodeProperties
    {
        get => _dataProcessorNodeProperties;
        set
        {
            if (value.BaseNode.Identifier == Identifier)
            {
                // BaseNodeProperties is derived from these properties, so its change is announced
                // too.
                if (SetProperty(ref _dataProcessorNodeProperties, value))
                {
                    OnPropertyChanged(nameof(BaseNodeProperties));
                }
            }
            else
            {
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();
            }
        }
    }


    protected override bool DrainInputOnStop => true;


    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);


        // The clear runs while the handler is still attached, so its notification still reaches
        // DataSources_CollectionChanged and ConnectedNodes is emptied.
        DataSources.Clear();
        DataSources.CollectionChanged -= DataSources_CollectionChanged;
    }


    /*
     * Private methods
     */


    protected virtual void DataSources_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Don't save 'Errors' or 'IsValid'.


        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // A reset carries no old items, so the whole list is cleared.
            DataProcessorNodeProperties.ConnectedNodes.Clear();
        }


        if (e.NewItems is not null)
        {
            foreach (IDataFlowNode node in e.NewItems.OfType<IDataFlowNode>())
            {
                // Skips identifiers already listed, so a node added twice is recorded once.
                if (!DataProcessorNodeProperties.ConnectedNodes.Contains(node.Identifier))
                {
                    DataProcessorNodeProperties.ConnectedNodes.Add(node.Identifier);
                }
            }
        }


        if (e.OldItems is not null)
        {
            foreach (IDataFlowNode node in e.OldItems.OfType<IDataFlowNode>())
            {
                // Removes one occurrence of the identifier.
                DataProcessorNodeProperties.ConnectedNodes.Remove(node.Identifier);
            }
        }
    }
}
