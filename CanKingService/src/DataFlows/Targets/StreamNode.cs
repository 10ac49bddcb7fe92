/*
 * Acts as a data-flow target that records every frame it receives and serves that history to gRPC
 * clients, both as raw frames and as min/max signal envelopes. Received and sent frames go into a
 * ring buffer, and their double-valued signals go into per-signal envelope caches, but only for
 * frames or signals some client subscribed to. Error frames go only into the buffer. Each client
 * may hold one data stream and one status stream, and each stream runs on its own task. A stream
 * ends through its cancellation token, through the end of its read loop, or through an outside
 * stop call. SendStatus queues node statuses per client, and each status loop merges its queue per
 * node and sends it roughly every 500 ms. PreStart and ClearDataBuffer empty both the buffer and
 * the caches.
 */
using CanKingService.Data;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.Exceptions;
using CanKingService.Misc;
using CanKingService.Services;
using Grpc.Core;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.Protos.Status;
using Kvaser.Sdk;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using Frame = CanKingService.Data.Frame;
using ProtoFrame = Kvaser.CanKing.Protos.Frame.Frame;

namespace CanKingService.DataFlows.Targets
{
    /// <summary>
    /// Takes no settings of its own; its inputs are the end points of the measurement's sources and
    /// data processors, and it rebuilds them whenever the setup changes.
    /// </summary>
    public sealed class StreamNode : TargetNode
    {
        // Cache capacity: how much history the envelope cache retains (in microseconds of signal time)
        private const ulong _signalEnvelopeCacheCapacity = 1_800_000_000UL; // 30 min = 1_800_000_000 µs
        // Base resolution: the smallest bin the finest level uses (in microseconds)
        private const ulong _signalEnvelopeCacheBaseBinSize = 1_000UL; // 1 ms = 1_000 µs
        // Each coarser level multiplies bin size by this factor
        private const float _signalEnvelopeCacheLevelFactor = 6f;

        private readonly ILogger<StreamNode> _logger;
        /// <summary>
        /// Doubles as its own lock object. StartStreamingDataAsync rejects a second entry for the
        /// same client ID, so each client appears at most once.
        /// </summary>
        private readonly List<StreamSubscriber<Frames>> _dataSubscribers = [];
        /// <summary>
        /// Locked the same way as the data list; holds one entry per client ID, and SendStatus fans
        /// out to every entry.
        /// </summary>
        private readonly List<StatusStreamSubscriber> _statusSubscribers = [];
        /// <summary>
        /// Built with a capacity of 10_000 frames. The query methods work on a ToArray snapshot, so
        /// frames arriving during a query do not affect its result.
        /// </summary>
        private readonly RingBuffer<Frame> _dataBuffer = new(10_000);

        // Per-client subscription: client ID -> set of subscribed frame identifiers and signal names
        private readonly ConcurrentDictionary<string, Dictionary<string, FixedPosFrameIdentifier>> _subscribedFrameIds = [];
        /// <summary>
        /// The inner HashSet is locked on its own in IsSignalSubscribed. Replacing a client's entry
        /// swaps in a new set rather than editing the old one.
        /// </summary>
        private readonly ConcurrentDictionary<string, HashSet<string>> _subscribedSignalNames = [];

        // Envelope caches: frame cache key -> signal name -> per-signal envelope cache.
        // The frame cache key includes the mux values for multiplexed signals.
        private readonly Dictionary<string, Dictionary<string, SignalDataEnvelopeCache>> _dataEnvelopeCaches = [];

        // Index: signal qualified name -> source ID -> envelope caches (for signals present in several sources)
        private readonly Dictionary<string, Dictionary<string, List<SignalDataEnvelopeCache>>> _signalEnvelopeIndex = [];

        /// <summary>
        /// Builds the node from the measurement's current sources and processors. If any step
        /// throws, the half-built instance is disposed and the exception is rethrown.
        /// </summary>
        public StreamNode(
            ILoggerFactory loggerFactory,
            MeasurementManager measurementManager,
            IReadOnlyList<ISourceNode> sources,
            IReadOnlyList<IDataProcessorNode> dataProcessors,
            TargetNodeProperties nodeProperties)
            : base(loggerFactory, measurementManager, nodeProperties)
        {
            try
            {
                // This node has no settings, so any settings case other than None is rejected as
                // invalid.
                if (nodeProperties.SettingsCase != TargetNodeProperties.SettingsOneofCase.None)
                {
                    throw measurementManager.CommandExceptionsService.InvalidSettings();
                }

                _logger = loggerFactory.CreateLogger<StreamNode>();

                // Every end point of the given sources and data processors becomes an input of
                // this node.
                foreach (var endPoint in GetEndPoints(sources, dataProcessors))
                {
                    DataSources.Add(endPoint);
                }

                UpdateDescription();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public override TargetNodeProperties TargetNodeProperties
        {
            get => base.TargetNodeProperties;
            // Accepts a new value only if it has no settings and keeps this node's identifier, and
            // throws otherwise. An equal value is ignored, so the description is refreshed only on
            // a real change.
            set
            {
                if (value.SettingsCase == TargetNodeProperties.SettingsOneofCase.None && value.BaseNode.Identifier == Identifier)
                {
                    if (!Equals(TargetNodeProperties, value))
                    {
                        base.TargetNodeProperties = value;
                        // These flags are forced back on after each assignment, so a client update
                        // cannot make the node's properties or connections editable.
                        base.TargetNodeProperties.BaseNode.ReadOnlyProperties = true;
                        base.TargetNodeProperties.BaseNode.ReadOnlyConnections = true;

                        UpdateDescription();
                    }
                }
                else
                {
                    throw MeasurementManager.CommandExceptionsService.InvalidSettings();
                }
            }
        }

        protected override bool DrainInputOnStop => true;

        /// <summary>
        /// Each per-signal cache is disposed before the maps are cleared. The index holds the same
        /// cache objects as the main map, so both are cleared under the same lock; the index is
        /// never left pointing at disposed caches.
        /// </summary>
        private void ClearEnvelopeCaches()
        {
            lock (_dataEnvelopeCaches)
            {
                // Dispose each per-signal cache
                foreach (var signalCaches in _dataEnvelopeCaches.Values)
                {
                    foreach (var envelopeCache in signalCaches.Values)
                    {
                        envelopeCache.Dispose();
                    }
                }
                _dataEnvelopeCaches.Clear();
                _signalEnvelopeIndex.Clear();
            }
        }

        /// <summary>
        /// Public entry for dropping all history: both the raw frame buffer and every envelope
        /// cache.
        /// </summary>
        public void ClearDataBuffer()
        {
            _dataBuffer.Clear();
            ClearEnvelopeCaches();
        }

        /// <summary>
        /// This node has nothing to validate, so it clears any earlier error text and reports
        /// success.
        /// </summary>
        public override bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<ITargetNode> targets)
        {
            Errors = String.Empty;

            return true;
        }

        /// <summary>
        /// Drops frames and envelopes from the previous run before the base start logic runs, so a
        /// new measurement starts empty.
        /// </summary>
        public override void PreStart()
        {
            // Clear any historic data
            _dataBuffer.Clear();
            ClearEnvelopeCaches();

            base.PreStart();
        }

        /// <summary>
        /// Feeds the double-valued signals of one frame into envelope caches. It returns early when
        /// the frame has no such signals or no client cares about it.
        /// </summary>
        private void AddMessageToEnvelopeCache(Frame message)
        {
            if (message.DoubleSignalValues.IsEmpty)
            {
                return;
            }

            // True when any client's frame subscriptions match this frame. It is worked out once
            // per frame, not once per signal.
            bool hasFrameSubs = _subscribedFrameIds.Values.Any(ids => ids.Values.Any(fpk => fpk.MatchesFrame(message)));
            // This counts clients, not names, so one client holding an empty signal set makes this
            // true. The per-signal check below then filters the signals.
            bool hasSignalSubs = !_subscribedSignalNames.IsEmpty;

            // Only process frames that at least one client cares about
            if (!hasFrameSubs && !hasSignalSubs)
            {
                return;
            }

            // Two cache keys per frame to avoid redundant dictionary lookups per signal type:
            //   cacheKey          — includes mux values, used for multiplexed signals
            //   nonMuxCacheKey    — without mux values, used for non-multiplexed signals
            string cacheKey = message.CalculateEnvelopeCacheKey(message.MuxValue);
            // For a frame without a mux value, the first key is reused, which avoids working out a
            // second key.
            string nonMuxCacheKey = message.MuxValue == null
                ? cacheKey
                : message.CalculateEnvelopeCacheKey();

            // One lock covers the whole loop, so the main map and the index are updated together
            // for each signal.
            lock (_dataEnvelopeCaches)
            foreach (var kvp in message.DoubleSignalValues)
            {
                // If a frame subscription matched, every signal of the frame is cached. Otherwise
                // only signals named by some client are cached. Example: a client subscribed only
                // to signal S gets S cached, but not the frame's other signals.
                if (!hasFrameSubs && !IsSignalSubscribed(kvp.Key))
                {
                    continue;
                }

                // Pick the right cache key based on whether this signal is multiplexed or not
                string resolvedCacheKey = kvp.Value.IsMultiplexed ? cacheKey : nonMuxCacheKey;

                // The frame-level map is created lazily, the first time a signal lands under this
                // key.
                if (!_dataEnvelopeCaches.TryGetValue(resolvedCacheKey, out var signalCaches))
                {
                    signalCaches = [];
                    _dataEnvelopeCaches[resolvedCacheKey] = signalCaches;
                }

                // Get or create a per-signal envelope cache for this frame cache key
                if (!signalCaches.TryGetValue(kvp.Key, out var signalCache))
                {
                    // The constants give bins starting at 1 ms, multiplied by 6 at each coarser
                    // level, with 30 minutes of history.
                    signalCache = new SignalDataEnvelopeCache(kvp.Key, _signalEnvelopeCacheBaseBinSize, _signalEnvelopeCacheCapacity, _signalEnvelopeCacheLevelFactor);
                    signalCaches[kvp.Key] = signalCache;
                    // A cache enters the index only when it is created, so it is listed once. The
                    // same signal under several mux keys or sources adds several caches to its
                    // list.
                    AddToSignalEnvelopeIndex(kvp.Key, message.SourceId, signalCache);
                }

                // Each call appends one sample: the frame timestamp and this signal's value.
                signalCache.Append([message.TimeUs], [kvp.Value.Value]);
            }
        }

        /// <summary>
        /// Replaces a client's frame and signal subscriptions wholesale, with no merging. It is
        /// called for each subscription request read from the data stream.
        /// </summary>
        public void SetClientSubscriptions(string clientId, Dictionary<string, FixedPosFrameIdentifier> frameKeys, HashSet<string> signalQualifiedNames)
        {
            _subscribedFrameIds[clientId] = frameKeys;
            _subscribedSignalNames[clientId] = signalQualifiedNames;
        }

        /// <summary>
        /// Scans every client's signal set and locks each set while checking it. It returns true on
        /// the first client that names this signal.
        /// </summary>
        private bool IsSignalSubscribed(string signalQualifiedName)
        {
            foreach (var clientSignalNames in _subscribedSignalNames.Values)
            {
                lock (clientSignalNames)
                {
                    if (clientSignalNames.Contains(signalQualifiedName))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Lists every indexed signal name with an empty source, which GetSignalEnvelopes treats as
        /// "merge all sources". The caller must not already rely on holding the lock, since this
        /// takes it itself.
        /// </summary>
        private (string name, string source)[] GetIndexedSignalNames()
        {
            lock (_dataEnvelopeCaches)
            {
                return _signalEnvelopeIndex.Keys.Select(name => (name, string.Empty)).ToArray();
            }
        }

        /// <summary>
        /// Adds a cache under signal name, then under source ID, creating each level when missing.
        /// Its only caller holds the _dataEnvelopeCaches lock.
        /// </summary>
        private void AddToSignalEnvelopeIndex(string signalQualifiedName, string sourceId, SignalDataEnvelopeCache signalCache)
        {
            if (!_signalEnvelopeIndex.TryGetValue(signalQualifiedName, out var bySource))
            {
                bySource = [];
                _signalEnvelopeIndex[signalQualifiedName] = bySource;
            }
            if (!bySource.TryGetValue(sourceId, out var caches))
            {
                caches = [];
                bySource[sourceId] = caches;
            }
            caches.Add(signalCache);
        }

        /// <summary>
        /// Buffers the frame first, then caches its envelopes, then hands it on to the base class.
        /// </summary>
        public override Frame OnRxFrame(Frame frame)
        {
            // Process log queue
            _dataBuffer.Enqueue(frame);
            AddMessageToEnvelopeCache(frame);

            return base.OnRxFrame(frame);
        }

        public override Frame OnTxFrame(Frame frame)
        {
            // Process log queue
            _dataBuffer.Enqueue(frame);
            AddMessageToEnvelopeCache(frame);

            return base.OnTxFrame(frame);
        }

        /// <summary>
        /// Error frames are buffered for raw queries but never added to the envelope caches.
        /// </summary>
        public override Frame OnErrorFrame(Frame frame)
        {
            // Process log queue
            _dataBuffer.Enqueue(frame);
            return base.OnErrorFrame(frame);
        }

        #region Stream data handling
        /// <summary>
        /// Registers one data stream per client. The returned task reads subscription updates until
        /// the client ends the stream, the call is cancelled, or a stop is requested.
        /// </summary>
        public Task StartStreamingDataAsync(string clientId, IAsyncStreamReader<SubscribeForDataRequest> streamReader, IServerStreamWriter<Frames> streamWriter, CancellationToken cancellationToken)
        {
            StreamSubscriber<Frames> dataSubscriber = new(clientId, streamWriter);

            lock (_dataSubscribers)
            {
                // A second data stream for a client that still has one fails here, before anything
                // is subscribed.
                if (_dataSubscribers.FirstOrDefault(ss => ss.ClientId == clientId) is not null)
                {
                    throw new FailedPreconditionException(MeasurementManager.StringsService["OnlyOneDataStreamIsAllowed"]);
                }
                _dataSubscribers.Add(dataSubscriber);
            }

            // Register the stream writer with the data sink
            FrameStreamWriterSubscriber? frameSubscriber = _dataSink.Subscribe(dataSubscriber.StreamWriter);

            // This task is the only reader of the request stream. Each request replaces the
            // client's subscriptions with the sets the sink subscriber returns.
            dataSubscriber.StreamingTask = Task.Run(async () =>
            {
                // Linking the tokens lets either the client's cancellation or an internal stop end
                // the read.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, dataSubscriber.StopCts.Token);
                try
                {
                    // Read subscription updates from the client until the stream ends
                    await foreach (var request in streamReader.ReadAllAsync(linkedCts.Token))
                    {
                        // If the sink returned no subscriber, requests are still read but have no
                        // effect.
                        if (request is not null && frameSubscriber is not null)
                        {
                            var frameIds = frameSubscriber.SetSubscribedFrames(request.FrameIds);
                            var signalNames = frameSubscriber.SetSubscribedSignals(request.SignalQualifiedNames);
                            SetClientSubscriptions(clientId, frameIds, signalNames);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is OperationCanceledException))
                {
                }
                catch (Exception)
                {
                }

                // Cleanup runs from inside the task with fromStreamingTask set, so the stop method
                // does not wait on the very task that is running it.
                try
                {
                    await StopStreamingDataAsync(clientId, dataSubscriber, true);
                }
                catch (Exception)
                {
                }
            });

            // On cancellation the stop path waits for the streaming task. Any exception from this
            // callback is swallowed.
            cancellationToken.Register(async () =>
            {
                try
                {
                    await StopStreamingDataAsync(clientId, dataSubscriber, false);
                }
                catch (Exception)
                {
                }
            });

            return dataSubscriber.StreamingTask;
        }

        /// <summary>
        /// Stop streaming data for a specific client ID (called externally, e.g., on disconnect detection).
        /// </summary>
        public Task StopStreamingDataAsync(string clientId)
        {
            // With no subscriber filter, this stops whichever data stream currently belongs to the
            // client ID.
            return StopStreamingDataAsync(clientId, null, false);
        }

        /// <summary>
        /// Removes the subscriber under the list lock, then unsubscribes it and signals it outside
        /// the lock. A non-null onlySubscriber ties the call to one stream instance.
        /// </summary>
        private async Task StopStreamingDataAsync(string clientId, StreamSubscriber<Frames>? onlySubscriber, bool fromStreamingTask)
        {
            StreamSubscriber<Frames>? dataSubscriber;
            lock (_dataSubscribers)
            {
                dataSubscriber = _dataSubscribers.FirstOrDefault(ss => ss.ClientId == clientId);

                // If the onlySubscriber filter is set and doesn't match, skip - a new subscription took this slot
                if (onlySubscriber is not null && dataSubscriber != onlySubscriber)
                {
                    return;
                }

                // Always clean up per-client subscriptions, even if the streaming task
                // was already cleared.
                _subscribedFrameIds.TryRemove(clientId, out _);
                _subscribedSignalNames.TryRemove(clientId, out _);

                // With no subscriber, nothing is left to stop. An outside caller also leaves a
                // subscriber alone if its StreamingTask has not been assigned yet.
                if (dataSubscriber is null || (!fromStreamingTask && dataSubscriber.StreamingTask is null))
                {
                    return;
                }

                // Removal happens under the lock, so a second concurrent stop for the same client
                // finds nothing and returns early.
                _dataSubscribers.Remove(dataSubscriber);
            }

            _dataSink.Unsubscribe(dataSubscriber.StreamWriter);

            // Cancelling StopCts ends the read loop through the linked token. StreamingEvent is
            // set for anything waiting on it.
            dataSubscriber.StopCts.Cancel();
            dataSubscriber.StreamingEvent.Set();

            // If we are not stopping from the streaming task, wait for it to complete to ensure we exit cleanly
            if (!fromStreamingTask && dataSubscriber.StreamingTask is not null)
            {
                // Waiting here does not deadlock: the task's own cleanup call finds the subscriber
                // already removed and returns at once.
                await dataSubscriber.StreamingTask.ConfigureAwait(false);
                // The task and its token source are disposed only after the task has finished.
                dataSubscriber.StreamingTask?.Dispose();
                dataSubscriber.StopCts.Dispose();
            }
        }

        /// <summary>
        /// Registers one status stream per client and starts a loop that sends the queued statuses
        /// in batches.
        /// </summary>
        public Task StartStreamingStatusAsync(string clientId, IServerStreamWriter<NodeStatuses> streamWriter, CancellationToken cancellationToken)
        {
            StatusStreamSubscriber statusSubscriber = new(clientId, streamWriter);

            lock (_statusSubscribers)
            {
                if (_statusSubscribers.FirstOrDefault(ss => ss.ClientId == clientId) is not null)
                {
                    throw new FailedPreconditionException(MeasurementManager.StringsService["OnlyOneStatusStreamIsAllowed"]);
                }
                _statusSubscribers.Add(statusSubscriber);
            }

            // We start the task to process the queue of status messages to send
            statusSubscriber.StreamingTask = Task.Run(async () =>
            {
                try
                {
                    // A do-while runs the first pass at once, then waits between passes.
                    do
                    {
                        // Process the queue in a thread-safe way
                        NodeStatus[] queueCopy = [.. statusSubscriber.Queue];
                        statusSubscriber.Queue.Clear();

                        // An empty queue writes nothing, so idle clients get no messages.
                        if (queueCopy.Length > 0)
                        {
                            // Merge statuses per node identifier (latest status takes precedence)
                            NodeStatuses allStatus = new();

                            // Group statuses by NodeId
                            var statusGroups = queueCopy.GroupBy(n => n.NodeId);

                            // For each node, merge its statuses taking latest/any status type
                            foreach (var group in statusGroups)
                            {
                                var statuses = group.ToList();
                                if (statuses.Count > 0)
                                {
                                    // Start with a copy of the first status as base, merging in subsequent status types
                                    var firstStatus = statuses[0];
                                    // The first status of a node is the base, and it also supplies
                                    // NodeName and StreamId. Each later status replaces only the
                                    // status kinds it carries. Example: statuses with BusStatus
                                    // b1, then LoggerStatus l1, then BusStatus b2 merge into Bus
                                    // b2 and Logger l1.
                                    var mergedStatus = new NodeStatus
                                    {
                                        NodeId = firstStatus.NodeId,
                                        NodeName = firstStatus.NodeName,
                                        StreamId = firstStatus.StreamId,
                                        BusStatus = firstStatus.BusStatus,
                                        DataProcessingStatus = firstStatus.DataProcessingStatus,
                                        LogReplayStatus = firstStatus.LogReplayStatus,
                                        LoggerStatus = firstStatus.LoggerStatus,
                                        ErrorStatus = firstStatus.ErrorStatus,
                                    };
                                    for (int i = 1; i < statuses.Count; i++)
                                    {
                                        var status = statuses[i];
                                        // Last-in-wins for each status type present in this update
                                        if (status.BusStatus is not null)
                                        {
                                            mergedStatus.BusStatus = status.BusStatus;
                                        }

                                        if (status.DataProcessingStatus is not null)
                                        {
                                            mergedStatus.DataProcessingStatus = status.DataProcessingStatus;
                                        }

                                        if (status.LogReplayStatus is not null)
                                        {
                                            mergedStatus.LogReplayStatus = status.LogReplayStatus;
                                        }

                                        if (status.LoggerStatus is not null)
                                        {
                                            mergedStatus.LoggerStatus = status.LoggerStatus;
                                        }

                                        if (status.ErrorStatus is not null)
                                        {
                                            mergedStatus.ErrorStatus = status.ErrorStatus;
                                        }
                                    }
                                    allStatus.Items.Add(mergedStatus);
                                }
                            }

                            // Send a single message with all latest statuses
                            if (allStatus.Items.Count > 0)
                            {
                                // One write per cycle carries the merged status of every node that
                                // had updates.
                                await statusSubscriber.StreamWriter.WriteAsync(allStatus).ConfigureAwait(false);
                            }
                        }
                    }
                    // The loop stops on client cancellation or on StopCts. The 500 ms wait also
                    // limits the rate to at most about two messages a second.
                    while (!cancellationToken.IsCancellationRequested &&
                           !await IsStopRequestedAsync(statusSubscriber, TimeSpan.FromMilliseconds(500)).ConfigureAwait(false));
                }
                catch (OperationCanceledException)
                {
                }
                catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is OperationCanceledException))
                {
                }
                catch (Exception)
                {
                }

                try
                {
                    // Cleanup from inside the task, flagged so the stop method does not wait on
                    // this task.
                    await StopStreamingStatusAsync(clientId, statusSubscriber, true);
                }
                catch (Exception)
                {
                };
            });

            // Client cancellation runs the stop path, which waits for the loop to finish.
            cancellationToken.Register(async () =>
            {
                try
                {
                    await StopStreamingStatusAsync(clientId, statusSubscriber, false);
                }
                catch (Exception)
                {
                }
            });

            return statusSubscriber.StreamingTask;
        }

        /// <summary>
        /// Stop streaming status for a specific client ID (called externally, e.g., on disconnect detection).
        /// </summary>
        public Task StopStreamingStatusAsync(string clientId)
        {
            return StopStreamingStatusAsync(clientId, null, false);
        }

        /// <summary>
        /// Same removal-then-signal order as the data stop, but there are no frame subscriptions or
        /// sink registration to undo.
        /// </summary>
        private async Task StopStreamingStatusAsync(string clientId, StatusStreamSubscriber? onlySubscriber, bool fromStreamingTask)
        {
            StatusStreamSubscriber? statusSubscriber;
            lock (_statusSubscribers)
            {
                statusSubscriber = _statusSubscribers.FirstOrDefault(ss => ss.ClientId == clientId);

                // If the onlySubscriber filter is set and doesn't match, skip - a new subscription took this slot
                if (onlySubscriber is not null && statusSubscriber != onlySubscriber)
                {
                    return;
                }

                // Returns early when nothing is registered, or when an outside caller finds the
                // StreamingTask not yet assigned.
                if (statusSubscriber is null || (!fromStreamingTask && statusSubscriber.StreamingTask is null))
                {
                    return;
                }

                _statusSubscribers.Remove(statusSubscriber);
            }

            statusSubscriber.StopCts.Cancel();
            statusSubscriber.StreamingEvent.Set();

            // If we are not stopping from the streaming task, wait for it to complete to ensure we exit cleanly
            if (!fromStreamingTask && statusSubscriber.StreamingTask is not null)
            {
                await statusSubscriber.StreamingTask.ConfigureAwait(false);
                statusSubscriber.StreamingTask?.Dispose();
                statusSubscriber.StopCts.Dispose();
            }
        }

        /// <summary>
        /// Waits for the interval and returns true if StopCts is cancelled before or during the
        /// wait. It serves both as the loop's pause and as its stop check.
        /// </summary>
        private static async Task<bool> IsStopRequestedAsync<T>(StreamSubscriber<T> subscriber, TimeSpan interval)
        {
            try
            {
                await Task.Delay(interval, subscriber.StopCts.Token).ConfigureAwait(false);
                return false;
            }
            catch (OperationCanceledException)
            {
                return true;
            }
        }

        /// <summary>
        /// The bus status overload passes Identifier before the node ID and name, while the log
        /// replay and logger overloads pass it last.
        /// </summary>
        public void SendStatus(BusStatusData status, string nodeId, string nodeName)
        {
            SendStatus(NodeStatusExtensions.ToNodeStatus(status, Identifier, nodeId, nodeName));
        }

        /// <summary>
        /// Debug data is converted with this node's identifier and queued like any other status.
        /// </summary>
        public void SendStatus(DataFlowNodeDebugData debugData)
        {
            SendStatus(debugData.ToNodeStatus(Identifier));
        }

        public void SendStatus(string nodeId, string nodeName, LogReplayStatus logReplayStatus)
        {
            SendStatus(NodeStatusExtensions.ToNodeStatus(logReplayStatus, nodeId, nodeName, Identifier));
        }

        public void SendStatus(string nodeId, string nodeName, LoggerStatus loggerStatus)
        {
            SendStatus(NodeStatusExtensions.ToNodeStatus(loggerStatus, nodeId, nodeName, Identifier));
        }

        /// <summary>
        /// Queues the status for every current status subscriber under the list lock. With no
        /// subscribers the status is dropped.
        /// </summary>
        public void SendStatus(NodeStatus status)
        {
            lock (_statusSubscribers)
            {
                foreach (var subscriber in _statusSubscribers)
                {
                    subscriber.Queue.Enqueue(status);
                }
            }
        }
        #endregion Stream data handling

        #region Query data handling

        /// <summary>
        /// Keeps frames strictly earlier than the timestamp and takes the last maxCount in buffer
        /// order. It then sorts them by time, with Tx frames ahead of Rx frames at equal time,
        /// because false sorts first. Example: frames at 5, 7 and 9 with timestamp 9 and maxCount 1
        /// return only the frame at 7.
        /// </summary>
        public ProtoFrame[] GetDataFramesBeforeTimestamp(UInt64 timestampUs, int maxCount)
        {
            var framesSnapshot = _dataBuffer.ToArray();
            return framesSnapshot
                .Where(f => f.TimeUs < timestampUs)
                .TakeLast(maxCount)
                .OrderBy(item => item.TimeUs)
                .ThenBy(item => !item.Tx)
                .Select(item => item.ToProtobufFrame(Identifier, false))
                .ToArray();
        }

        /// <summary>
        /// Uses a half-open range, start inclusive and end exclusive. A frame must match at least
        /// one identifier, so an empty identifier array returns nothing.
        /// </summary>
        public ProtoFrame[] GetDataFramesBetweenTimestamps(UInt64 startTimestampUs, UInt64 endTimestampUs, FixedPosFrameIdentifier[] frameIdentifiers)
        {
            var framesSnapshot = _dataBuffer.ToArray();
            return framesSnapshot.Where(f => f.TimeUs >= startTimestampUs && f.TimeUs < endTimestampUs && frameIdentifiers.Any(fi => fi.MatchesFrame(f)))
                .OrderBy(item => item.TimeUs)
                .ThenBy(item => !item.Tx)
                .Select(item => item.ToProtobufFrame(Identifier, false))
                .ToArray();
        }

        /// <summary>
        /// Each identifier can match several cache keys, one per mux value combination, and each
        /// match gives its own FrameDataEnvelope. Identifiers that overlap produce repeated
        /// entries.
        /// </summary>
        public FrameDataEnvelope[] GetFrameEnvelopes(
            UInt64 startTimestampUs,
            UInt64 endTimestampUs,
            UInt32 viewWidthPx,
            FixedPosFrameIdentifier[] frameIdentifiers)
        {
            var result = new List<FrameDataEnvelope>();

            // The lock is held for the whole query, so no cache is added or cleared while
            // envelopes are read.
            lock (_dataEnvelopeCaches)
            foreach (var frameId in frameIdentifiers)
            {
                // Find all cached frame keys matching this frame ID
                var matchingFrameKeys = _dataEnvelopeCaches
                    .Where(kvp => frameId.MatchesFixedModeSortableKey(kvp.Key))
                    .ToArray();

                foreach (var frameKeyKvp in matchingFrameKeys)
                {
                    var envelopeFrame = new FrameDataEnvelope
                    {
                        FrameId = FixedPosFrameIdExtensions.ToFixedPosFrameIdentifier(frameKeyKvp.Key),
                    };

                    // For each signal in this frame's cache, get envelope for display window
                    foreach (var signalKvp in frameKeyKvp.Value)
                    {
                        // Returns parallel arrays of timestamps, minimums and maximums for the
                        // window, sized by the view width.
                        var (timestampsUs, minValues, maxValues) = signalKvp.Value.GetEnvelopeForView(startTimestampUs, endTimestampUs, viewWidthPx);

                        var signalEnvelope = new SignalDataEnvelope
                        {
                            SignalQualifiedName = signalKvp.Key,
                        };
                        signalEnvelope.TimestampsUs.AddRange(timestampsUs);
                        signalEnvelope.MinValues.AddRange(minValues);
                        signalEnvelope.MaxValues.AddRange(maxValues);

                        envelopeFrame.SignalEnvelopes.Add(signalEnvelope);
                    }

                    result.Add(envelopeFrame);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Names are paired with source IDs by position. A missing or empty source means every
        /// source of that name, and an empty name list means every indexed signal.
        /// </summary>
        public MeasurementSignalEnvelope[] GetSignalEnvelopes(
            UInt64 startTimestampUs,
            UInt64 endTimestampUs,
            UInt32 viewWidthPx,
            IList<string> signalQualifiedNames,
            IList<string> sourceIdentifiers)
        {
            // Example: names [A, B] with sources [s1] become (A, s1) and (B, empty), so B is
            // merged across all its sources.
            var signalIdentifiers = signalQualifiedNames.Count > 0
                ? signalQualifiedNames.Select((name, index) => (name, source: index < sourceIdentifiers.Count ? sourceIdentifiers[index] : string.Empty)).ToArray()
                : GetIndexedSignalNames();

            var result = new List<MeasurementSignalEnvelope>();

            lock (_dataEnvelopeCaches)
            foreach (var (name, source) in signalIdentifiers)
            {
                if (_signalEnvelopeIndex.TryGetValue(name, out var bySource))
                {
                    // An empty source gathers every cache for the name. A source with no caches
                    // gives an empty array, and the signal is left out of the result.
                    SignalDataEnvelopeCache[] caches = string.IsNullOrEmpty(source)
                        ? [.. bySource.Values.SelectMany(c => c)]
                        : bySource.TryGetValue(source, out var specificCaches)
                            ? [.. specificCaches]
                            : [];

                    if (caches.Length > 0)
                    {
                        var measurementSignalEnvelope = new MeasurementSignalEnvelope
                        {
                            SignalQualifiedName = name,
                            SourceIdentifier = source,
                        };
                        // With only one cache, its arrays are copied directly and no merging is
                        // needed.
                        if (caches.Length == 1)
                        {
                            var (timestampsUs, minValues, maxValues) = caches[0].GetEnvelopeForView(startTimestampUs, endTimestampUs, viewWidthPx);
                            measurementSignalEnvelope.TimestampsUs.AddRange(timestampsUs);
                            measurementSignalEnvelope.MinValues.AddRange(minValues);
                            measurementSignalEnvelope.MaxValues.AddRange(maxValues);
                        }
                        else
                        {
                            // Merge all targeted caches by union-merging timestamps
                            var merged = new SortedDictionary<UInt64, (double Min, double Max)>();
                            // Points that share a timestamp are combined by widening min and max.
                            // The SortedDictionary keeps timestamps ascending. Example: A has
                            // 100:(1,2) and 200:(3,4), B has 200:(0,5) and 300:(6,7); the result
                            // is 100:(1,2), 200:(0,5), 300:(6,7).
                            foreach (var envelopeCache in caches)
                            {
                                var (timestampsUs, minValues, maxValues) = envelopeCache.GetEnvelopeForView(startTimestampUs, endTimestampUs, viewWidthPx);
                                for (int i = 0; i < timestampsUs.Length; i++)
                                {
                                    if (merged.TryGetValue(timestampsUs[i], out var existing))
                                    {
                                        merged[timestampsUs[i]] = (Math.Min(existing.Min, minValues[i]), Math.Max(existing.Max, maxValues[i]));
                                    }
                                    else
                                    {
                                        merged[timestampsUs[i]] = (minValues[i], maxValues[i]);
                                    }
                                }
                            }
                            foreach (var (timestamp, (min, max)) in merged)
                            {
                                measurementSignalEnvelope.TimestampsUs.Add(timestamp);
                                measurementSignalEnvelope.MinValues.Add(min);
                                measurementSignalEnvelope.MaxValues.Add(max);
                            }
                        }
                        result.Add(measurementSignalEnvelope);
                    }
                }
            }

            return result.ToArray();
        }

        #endregion

        #region Property update handling
        /// <summary>
        /// The name and description come from the localized strings service, not from the node
        /// properties.
        /// </summary>
        public override void UpdateDescription()
        {
            Name = MeasurementManager.StringsService["StreamNodeName"];
            Description = [MeasurementManager.StringsService["StreamNodeDescription"]];
        }

        /// <summary>
        /// Inputs are rebuilt from the new setup's end points before the base handler runs, so the
        /// base handler sees the new inputs.
        /// </summary>
        protected override void MeasurementManager_SetupChanged(object? sender, MeasurementSetupChangedEventArgs e)
        {
            DataSources.Clear();
            foreach (var endPoint in GetEndPoints(e.Sources, e.DataProcessors))
            {
                DataSources.Add(endPoint);
            }

            base.MeasurementManager_SetupChanged(sender, e);
        }
        #endregion
    }
}
