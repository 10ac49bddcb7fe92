/*
 * Runs one node of a frame data-flow graph: each node owns a SubscribableDataSink that passes
 * frames on to gRPC stream writers or channel writers, and runs its derived class's DoWorkAsync on
 * a background task between StartAsync and StopAsync. StartAsync validates the setup, calls
 * PreStart, resets and publishes debug data, starts the sink and then launches the work task,
 * whose finally block stops the sink and clears IsRunning. StopAsync cancels and awaits that task,
 * then ClearFinishedRun disposes the task and token source and calls PostStop. Name, description
 * and disabled flag are stored in the derived class's BaseNodeProperties, and changing Errors
 * pushes a status through the measurement manager's stream node.
 */
using CanKingService.Data;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Misc;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.Protos.Status;
using CanKingService.Services;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using Frame = CanKingService.Data.Frame;

namespace CanKingService.DataFlows
{
    public abstract class DataFlowNode : PropertyChangedNotifier, IDataFlowNode
    {
        protected readonly SubscribableDataSink _dataSink;
        private readonly MeasurementManager _measurementManager;
        private readonly ILogger<DataFlowNode> _logger;
        private Task? _runningTask;
        private CancellationTokenSource? _cancellationTokenSource;

        public DataFlowNode(string identifier, ILoggerFactory loggerFactory, MeasurementManager measurementManager)
        {
            _logger = loggerFactory.CreateLogger<DataFlowNode>();
            _dataSink = new SubscribableDataSink(identifier, loggerFactory);
            _measurementManager = measurementManager;
            // The handler stays attached until Dispose(true) detaches it, so every setup change
            // revalidates this node and refreshes its description for as long as the node is not
            // disposed.
            _measurementManager.SetupChanged += MeasurementManager_SetupChanged;
            // The name starts empty here; StartAsync fills in NodeId and NodeName before each run.
            DebugData = new DataFlowNodeDebugData(identifier, string.Empty);
        }

        public MeasurementManager MeasurementManager => _measurementManager;
        /// <summary>
        /// Read from BaseNodeProperties, not from the constructor argument, which only goes to the
        /// sink and the debug data.
        /// </summary>
        public string Identifier => BaseNodeProperties.Identifier;
        public string Name
        {
            get => BaseNodeProperties.Name;
            protected set
            {
                if (BaseNodeProperties.Name != value)
                {
                    BaseNodeProperties.Name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }
        public IList<string> Description
        {
            get => BaseNodeProperties.Description;
            protected set
            {
                // This compares references, so any other list instance, even one with equal
                // contents, clears and refills the stored list in place and raises a change.
                if (BaseNodeProperties.Description != value)
                {
                    BaseNodeProperties.Description.Clear();
                    BaseNodeProperties.Description.AddRange(value);
                    OnPropertyChanged(nameof(Description));
                }
            }
        }
        /// <summary>
        /// A whitespace-only error string counts as no error.
        /// </summary>
        public bool HasErrors => !string.IsNullOrWhiteSpace(Errors);
        private string _errors = string.Empty;
        public string Errors
        {
            get => _errors;
            protected set
            {
                // The status is sent only when SetProperty reports that the value actually
                // changed.
                if (SetProperty(ref _errors, value))
                {
                    MeasurementManager.StreamNode.SendStatus(new NodeStatus
                                                    {
                                                        NodeId = Identifier,
                                                        NodeName = Name,
                                                        StreamId = MeasurementManager.StreamNode.Identifier,
                                                        ErrorStatus = new ErrorStatus
                                                        {
                                                            Errors = value
                                                        },
                                                    });
                }
            }
        }

        public bool Disabled
        {
            get => BaseNodeProperties.Disabled;
            set
            {
                if (BaseNodeProperties.Disabled != value)
                {
                    BaseNodeProperties.Disabled = value;
                    OnPropertyChanged(nameof(Disabled));
                }
            }
        }
        public DataFlowNodeDebugData DebugData { get; init; }

        /// <summary>
        /// Raising a change for this property also raises changes for Name, Description and
        /// Disabled; see OnPropertyChanged.
        /// </summary>
        public abstract BaseNodeProperties BaseNodeProperties { get; }

        private bool _isRunning;
        public bool IsRunning
        {
            get => _isRunning;
            // Set to true by StartAsync before the work task is launched, and back to false in
            // that task's finally block.
            private set => SetProperty(ref _isRunning, value);
        }

        /// <summary>
        /// Each read returns a new empty dictionary unless a derived class overrides it.
        /// </summary>
        public virtual IDictionary<string, string[]> FramePropertyNames => new Dictionary<string, string[]>();

        /// <summary>
        /// An endpoint is a node that no processor consumes. Data-generator sources are never
        /// endpoints, and a processor counts only if FindSources finds a source upstream of it.
        /// Example: source S feeds processor P and nothing consumes P, so the result is [P], and S
        /// is left out because P lists it.
        /// </summary>
        public static IEnumerable<IDataFlowNode> GetEndPoints(IReadOnlyList<ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors)
        {
            var endPoints = new List<IDataFlowNode>();
            foreach (var source in sources.Where(s => !s.SourceNodeProperties.IsDataGenerator))
            {
                if (!dataProcessors.Any(dp => dp.DataSources.Contains(source)))
                    endPoints.Add(source);
            }
            foreach (var dataProcessor in dataProcessors)
            {
                if (!dataProcessors.Any(dp => dp.DataSources.Contains(dataProcessor)) &&
                    dataProcessor.FindSources().Count > 0)
                    endPoints.Add(dataProcessor);
            }
            return [.. endPoints];
        }

        /// <summary>
        /// Builds each path from a source to this node, source first, by recursion. Example for
        /// S→P1→P2: P1 gets [[S]] from S and appends itself to make [[S,P1]], then P2 appends
        /// itself to make [[S,P1,P2]]. Each data source adds its own branches, and a subscriber
        /// with no sources returns an empty list.
        /// </summary>
        public IList<IList<IDataFlowNode>> GetBranchesToSource()
        {
            if (this is ISourceNode)
            {
                var branch = new List<IDataFlowNode> { this };
                return new List<IList<IDataFlowNode>> { branch };
            }
            var branches = new List<IList<IDataFlowNode>> { };
            if (this is IDataFlowSubscriberNode subscriber)
            {
                foreach (var ds in subscriber.DataSources)
                {
                    var dsBranches = ds.GetBranchesToSource();
                    branches.AddRange(dsBranches);
                    foreach (var dsBranch in dsBranches)
                    {
                        dsBranch.Add(this);
                    }
                }
            }
            return branches;
        }

        public virtual void ClearStatus()
        {
            DebugData.Reset();
        }

        public Task StartAsync(IReadOnlyList<ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<ITargetNode> targets)
        {
            // A run that ended on its own without StopAsync is cleaned up here, including the
            // PostStop call, so the node can start again.
            if (_runningTask?.IsCompleted ?? false)
            {
                ClearFinishedRun();
            }
            // Any leftover run state means a run is still active. A second start then only logs a
            // warning and returns a completed task, not the running one.
            if (IsRunning || _runningTask != null || _cancellationTokenSource != null)
            {
                _logger.LogWarning(AppLogEvents.Warning, "This DataFlowNode is already started!");
                return Task.CompletedTask;
            }

            // The boolean result is not checked here, and the start goes on either way.
            ValidateConfiguration(sources, dataProcessors, targets);

            // PreStart runs before the sink starts and before the work task exists, so derived
            // classes can wire their inputs before any data flows.
            PreStart();
            DebugData.Reset();
            DebugData.NodeId = Identifier;
            DebugData.NodeName = Name;
            MeasurementManager.StreamNode.SendStatus(DebugData);
            _dataSink.Start();
            IsRunning = true;
            _cancellationTokenSource = new CancellationTokenSource();
            // With an async lambda, Task.Run returns a task that completes only after DoWorkAsync
            // and the finally block have both finished.
            _runningTask = Task.Run(async () =>
            {
                try
                {
                    await DoWorkAsync(_cancellationTokenSource.Token);
                }
                catch (OperationCanceledException) { } // Ignore
                catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is OperationCanceledException))
                {
                    // Returning from this catch still runs the finally block below.
                    return;
                }
                catch (Exception ex)
                {
                    // Other exceptions are logged and swallowed, so awaiting the returned task
                    // does not fault because of them.
                    _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while processing data: {message}", ex.Message);
                }
                finally
                {
                    // However the work ends, the sink is stopped first and IsRunning is cleared
                    // after it.
                    await _dataSink.StopAsync().ConfigureAwait(false);
                    IsRunning = false;
                }
            });
            return _runningTask;
        }

        protected abstract Task DoWorkAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Cancels the work and waits for it. If the node never started, this only raises a change
        /// notice for IsRunning.
        /// </summary>
        public async Task StopAsync()
        {
            if (_runningTask != null)
            {
                try
                {
                    _cancellationTokenSource?.Cancel();
                    await _runningTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                { } // Ignore
                catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is OperationCanceledException))
                { } // Ignore
                catch (Exception ex)
                {
                    // Failures that surface while stopping are logged only at trace level.
                    _logger.LogTrace(AppLogEvents.Error, ex, "Exception thrown while stopping data processing: {message}", ex.Message);
                }
                // PostStop runs only after the work task has ended, so derived classes unsubscribe
                // their inputs when nothing is reading them any more.
                ClearFinishedRun();
            }
            // This is raised even when no run existed, so observers always refresh.
            OnPropertyChanged(nameof(IsRunning));
        }

        private void ClearFinishedRun()
        {
            // Task.Dispose needs a completed task. Both callers reach this point only after
            // IsCompleted is true or after the task has been awaited.
            _runningTask?.Dispose();
            _runningTask = null;
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            PostStop();
        }

        public virtual void Subscribe(IServerStreamWriter<Frames> streamWriter)
        {
            _dataSink.Subscribe(streamWriter);
        }

        public virtual void Unsubscribe(IServerStreamWriter<Frames> streamWriter)
        {
            _dataSink.Unsubscribe(streamWriter);
        }

        /// <summary>
        /// Downstream subscriber nodes attach their input channel writers here.
        /// </summary>
        public virtual void Subscribe(System.Threading.Channels.ChannelWriter<Frame[]> channelWriter)
        {
            _dataSink.Subscribe(channelWriter);
        }

        public virtual void Unsubscribe(System.Threading.Channels.ChannelWriter<Frame[]> channelWriter)
        {
            _dataSink.Unsubscribe(channelWriter);
        }

        public virtual void PreStart() { }
        public virtual void PostStop() { }
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            // A derived class raises this when it replaces its properties object, and every
            // property that reads from it is refreshed.
            if (propertyName == nameof(BaseNodeProperties))
            {
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(Description));
                OnPropertyChanged(nameof(Disabled));
            }
        }
        /// <summary>
        /// Each setup change validates against the new graph first and then rebuilds the
        /// description.
        /// </summary>
        protected virtual void MeasurementManager_SetupChanged(object? sender, MeasurementSetupChangedEventArgs e)
        {
            ValidateConfiguration(e.Sources, e.DataProcessors, e.Targets);
            UpdateDescription();
        }
        public abstract bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<ITargetNode> targets);

        public virtual void UpdateDescription() { }

        #region IDisposable implementation
        private bool _disposedValue;
        public async ValueTask DisposeAsync()
        {
            // Perform async cleanup.
            await DisposeAsyncCore().ConfigureAwait(false);

            // Dispose of unmanaged resources.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops any run before the synchronous Dispose detaches the setup handler.
        /// </summary>
        protected virtual async ValueTask DisposeAsyncCore()
        {
            await StopAsync().ConfigureAwait(false);

            Dispose();
        }

        /// <summary>
        /// The _disposedValue flag turns repeat calls into no-ops, and the event handler is
        /// detached only on the disposing path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _measurementManager.SetupChanged -= MeasurementManager_SetupChanged;
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
