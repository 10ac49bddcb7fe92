/*
 * Base class for target nodes. It holds the node's properties and keeps their list of connected
 * node identifiers in step with the DataSources collection. The setter rejects properties that
 * carry another identifier. On a real change, it also raises a change notification for
 * BaseNodeProperties, which is derived from the same value.
 */
using Kvaser.CanKing.Protos.Measurement;
using CanKingService.Services;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace CanKingService.DataFlows.Targets
{
	public abstract class TargetNode : DataFlowSubscriberNode, ITargetNode
	{
		private TargetNodeProperties _targetNodeProperties;

		#region Constructors

		public TargetNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager, TargetNodeProperties nodeProperties)
			: base(nodeProperties.BaseNode.Identifier, loggerFactory, measurementManager)
		{
			_targetNodeProperties = nodeProperties;

			DataSources.CollectionChanged += DataSources_CollectionChanged;
		}

		#endregion

		#region Public methods

		public override BaseNodeProperties BaseNodeProperties => TargetNodeProperties.BaseNode;

		public virtual TargetNodeProperties TargetNodeProperties
		{
			get => _targetNodeProperties;
			set
			{
				if (value.BaseNode.Identifier == Identifier)
				{
					// The BaseNodeProperties notification is raised only when SetProperty reports
					// that the value changed.
					if (SetProperty(ref _targetNodeProperties, value))
						OnPropertyChanged(nameof(BaseNodeProperties));
				}
				else
					throw MeasurementManager.CommandExceptionsService.InvalidSettings();
			}
		}

		#endregion

		#region Private methods

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			// Clear runs while the handler is still attached, so any change notification it raises
			// also updates ConnectedNodes.
			DataSources.Clear();
			DataSources.CollectionChanged -= DataSources_CollectionChanged;
		}

		protected virtual void DataSources_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			// A Reset clears every identifier first, so the added and removed items that follow
			// apply to an empty list.
			if (e.Action == NotifyCollectionChangedAction.Reset)
				TargetNodeProperties.ConnectedNodes.Clear();

			if (e.NewItems != null)
			{
				foreach (var item in e.NewItems.OfType<IDataFlowNode>())
				{
					// The Contains check keeps identifiers unique when the same source is added
					// twice.
					if (!TargetNodeProperties.ConnectedNodes.Contains(item.Identifier))
						TargetNodeProperties.ConnectedNodes.Add(item.Identifier);
				}
			}

			if (e.OldItems != null)
			{
				foreach (var item in e.OldItems.OfType<IDataFlowNode>())
					TargetNodeProperties.ConnectedNodes.Remove(item.Identifier);
			}
		}

		#endregion
	}
}
