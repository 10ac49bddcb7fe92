/*
 * Turns a node into a frame processor that reads batches from its upstream nodes through a private
 * channel, drops frames it has seen recently, sorts the rest by TimeUs, runs them through OnFrames
 * and writes the result to its own subscribers. PreStart creates a fresh channel and subscribes
 * its writer to every data source, and PostStop unsubscribes that same writer, so the two calls
 * pair around one run. OnFrames sends each frame to an error, Tx or Rx hook that derived classes
 * override. Exceptions raise DebugData.ErrorCounter, and on reaching 10 Errors is set, after which
 * batches pass through unprocessed.
 */
using CanKingService.Data;
using CanKingService.DataFlows.Sources;
using CanKingService.Misc;
using CanKingService.Services;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Channels;

namespace CanKingService.DataFlows
{
    public abstract class DataFlowSubscriberNode : DataFlowNode, IDataFlowSubscriberNode
    {
        private readonly ILogger<DataFlowSubscriberNode> _logger;
        /// <summary>
        /// Replaced in PreStart on every start, so each run reads from a new channel, and PostStop
        /// still unsubscribes the writer of the run that just ended.
        /// </summary>
        private Channel<Frame[]> _inputChannel;

        // Processed frame cache
        private const int MAX_PROCESSED_FRAMES_CACHE_COUNT = 50;

        public DataFlowSubscriberNode(string identifier, ILoggerFactory loggerFactory, MeasurementManager measurementManager)
            : base(identifier, loggerFactory, measurementManager)
        {
            _logger = loggerFactory.CreateLogger<DataFlowSubscriberNode>();
            // The single-reader and single-writer flags let the channel take faster paths.
            // PreStart relaxes the single-writer flag when several sources feed this node.
            _inputChannel = Channel.CreateUnbounded<Frame[]>(new UnboundedChannelOptions
            {
                SingleWriter = true,
                SingleReader = true
            });
            // Edits to this collection take effect at the next start, since sources are subscribed
            // only in PreStart.
            DataSources = new ObservableCollection<IDataFlowNode>();
        }

        public ObservableCollection<IDataFlowNode> DataSources { get; init; }

        /// <summary>
        /// When false, frames still queued at stop are left unread, and writes to subscribers can
        /// be cancelled.
        /// </summary>
        protected virtual bool DrainInputOnStop => false;

        /// <summary>
        /// Walks upstream through nested subscriber nodes. A source reached by two paths is added
        /// twice, and nodes that are neither kind are skipped.
        /// </summary>
        public IList<ISourceNode> FindSources()
        {
            List<ISourceNode> sources = new();
            foreach (IDataFlowNode ds in DataSources)
            {
                if (ds is ISourceNode sn)
                {
                    sources.Add(sn);
                }
                else if (ds is IDataFlowSubscriberNode ss)
                {
                    sources.AddRange(ss.FindSources());
                }
            }
            return sources;
        }

        public override void PreStart()
        {
            base.PreStart();

            // SingleWriter holds only with zero or one data source, because each source writes
            // into this channel on its own.
            _inputChannel = Channel.CreateUnbounded<Frame[]>(new UnboundedChannelOptions
            {
                SingleWriter = DataSources.Count <= 1,
                SingleReader = true,
            });
            var channelWriter = _inputChannel.Writer;
            foreach (var ds in DataSources)
            {
                ds.Subscribe(channelWriter);
            }
        }

        public override void PostStop()
        {
            base.PostStop();
            var channelWriter = _inputChannel.Writer;
            foreach (var ds in DataSources)
            {
                ds.Unsubscribe(channelWriter);
            }
        }

        protected sealed override async Task DoWorkAsync(CancellationToken cancellationToken = default)
        {
            var channelReader = _inputChannel.Reader;
            // This is a ring buffer of hash codes. A frame that reaches this node along two paths
            // is forwarded once, as long as its repeat arrives within 50 new frames.
            int[] processedFrames = new int[MAX_PROCESSED_FRAMES_CACHE_COUNT];
            var nextFrameIndex = 0;
            var statusTimer = Stopwatch.StartNew();
            // When draining is enabled, writes ignore cancellation, so frames processed after a
            // stop are still delivered.
            var writeCancellationToken = DrainInputOnStop ? CancellationToken.None : cancellationToken;

            async Task ProcessFramesAsync(Frame[] frames)
            {
                if (frames.Length == 0)
                    return;

                // Filter away already processed frames
                List<Frame> framesList = new List<Frame>(frames.Length);
                for (int i = 0; i < frames.Length; i++)
                {
                    var frame = frames[i];
                    if (!processedFrames.Contains(frame.GetHashCode()))
                    {
                        processedFrames[nextFrameIndex++] = frame.GetHashCode();
                        // Example: after the 50th new frame the index wraps to 0, and the oldest
                        // hash is overwritten. A repeat of that frame is then processed again.
                        if (nextFrameIndex == MAX_PROCESSED_FRAMES_CACHE_COUNT)
                        {
                            nextFrameIndex = 0;
                        }
                        framesList.Add(frame);
                    }
                }
                if (framesList.Count == 0)
                    return;

                // Ascending sort of frames
                framesList.Sort((f1, f2) => f1.TimeUs.CompareTo(f2.TimeUs));

                IList<Frame>? processedList = null;
                try
                {
                    // A node with errors, or a disabled node, forwards the filtered frames
                    // unchanged.
                    if (!HasErrors && !Disabled)
                    {
                        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                        var errorsBefore = DebugData.ErrorCounter;
                        processedList = OnFrames(framesList);
                        // The result is whole milliseconds per frame. Example: 45 ms for 10 frames
                        // gives 4.
                        DebugData.LastExecutionTime = stopwatch.ElapsedMilliseconds / framesList.Count;
                        if (DebugData.ErrorCounter == errorsBefore)
                        {
                            // A batch with no new failures lowers the counter by the batch size,
                            // down to a floor of 0. Example: a counter at 7 and a clean batch of 3
                            // gives 4.
                            DebugData.ErrorCounter = Math.Max(0, DebugData.ErrorCounter - framesList.Count);
                        }
                        if (DebugData.LastExecutionTime > 20)
                        {
                            _logger.LogDebug("Data processing took too long ({name}): {time} ms (mean: {mean} ms)", Name, DebugData.LastExecutionTime, DebugData.MeanExecutionTime);
                        }
                    }
                    else
                    {
                        processedList = framesList;
                    }

                    // On success, a status is sent at most about once every 2 s. A failure sends
                    // one at once and restarts the timer.
                    if (statusTimer.ElapsedMilliseconds > 2000)
                    {
                        MeasurementManager.StreamNode.SendStatus(DebugData);
                        statusTimer.Restart();
                    }
                }
                catch (OperationCanceledException) { }
                catch (AggregateException aggex) when (aggex.InnerExceptions.Any(e => e is OperationCanceledException))
                { } // Ignore
                catch (Exception ex)
                {
                    // An exception that escapes OnFrames leaves processedList null, so this whole
                    // batch is dropped.
                    DebugData.ErrorCounter++;
                    // The check is for exactly 10, so Errors is set once, on the tenth counted
                    // failure.
                    if (DebugData.ErrorCounter == 10)
                    {
                        Errors = MeasurementManager.StringsService["DataProcessingFailedTooManyTimes"];
                        _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while processing data: {message}", ex.Message);
                    }
                    MeasurementManager.StreamNode.SendStatus(DebugData);
                    statusTimer.Restart();
                }

                if (processedList is { Count: > 0 })
                {
                    try
                    {
                        // The list is copied into an array for the sink.
                        await _dataSink.WriteToSubscribersAsync(processedList.ToArray(), writeCancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { }
                    catch (AggregateException aggex) when (aggex.InnerExceptions.Any(e => e is OperationCanceledException))
                    { } // Ignore
                    catch (Exception ex)
                    {
                        _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while writing data to subscribers: {message}", ex.Message);
                    }
                }
            }

            try
            {
                // The loop ends when WaitToReadAsync returns false or throws because the token was
                // cancelled.
                while (await channelReader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The token is checked before each batch, so a stop takes effect between
                    // batches rather than only when the channel is empty.
                    while (!cancellationToken.IsCancellationRequested &&
                           channelReader.TryRead(out var frames))
                    {
                        await ProcessFramesAsync(frames).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { } // Ignore
            catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is OperationCanceledException))
            { } // Ignore
            catch (Exception ex)
            {
                _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while processing data: {message}", ex.Message);
            }

            // Remaining frames are processed only when draining is enabled and the loop ended
            // because of a stop.
            if (!DrainInputOnStop || !cancellationToken.IsCancellationRequested)
                return;

            try
            {
                // This reads until the channel is empty, and it takes no cancellation token.
                while (channelReader.TryRead(out var frames))
                {
                    await ProcessFramesAsync(frames).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while processing remaining data: {message}", ex.Message);
            }
        }

        /// <summary>
        /// Handles each frame in turn, and a hook that returns null or throws drops only that
        /// frame. Error frames are checked first, so an error frame that is also Tx goes to
        /// OnErrorFrame. Failures here raise the same counter that ProcessFramesAsync compares
        /// against.
        /// </summary>
        public virtual IList<Frame> OnFrames(IList<Frame> frames)
        {
            List<Frame> framesOut = new List<Frame>(frames.Count);
            for (int iFrame = 0; iFrame < frames.Count; iFrame++)
            {
                var frame = frames[iFrame];
                try
                {
                    if (!HasErrors && !Disabled)
                    {
                        if (frame.ErrorFrame)
                        {
                            frame = OnErrorFrame(frame);
                        }
                        else if (frame.Tx)
                        {
                            frame = OnTxFrame(frame);
                        }
                        else
                        {
                            frame = OnRxFrame(frame);
                        }
                    }
                    if (frame != null)
                    {
                        framesOut.Add(frame);
                    }
                }
                catch (OperationCanceledException) { }
                catch (AggregateException aggex) when (aggex.InnerExceptions.Any(e => e is OperationCanceledException))
                { } // Ignore
                catch (Exception ex)
                {
                    DebugData.ErrorCounter++;
                    if (DebugData.ErrorCounter == 10)
                    {
                        Errors = MeasurementManager.StringsService["DataProcessingFailedTooManyTimes"];
                        _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while processing data: {message}", ex.Message);
                    }
                    MeasurementManager.StreamNode.SendStatus(DebugData);
                }
            }
            return framesOut;
        }

        /// <summary>
        /// By default each hook returns the frame unchanged. An override can return a changed
        /// frame, or null to drop it.
        /// </summary>
        public virtual Frame? OnRxFrame(Frame frame)
        {
            return frame;
        }

        public virtual Frame? OnTxFrame(Frame frame)
        {
            return frame;
        }

        public virtual Frame? OnErrorFrame(Frame frame)
        {
            return frame;
        }
    }
}
