/*
 * Fans out batches of frames to subscribers that wrap either channel writers or gRPC server stream
 * writers. Subscribe adds each writer only once, and a subscriber added while the sink is started
 * is started at once. Start, Stop and StopAsync set IsStarted and pass the call on to every
 * current subscriber. WriteToSubscribersAsync gives the same batch to each subscriber in turn and
 * logs any failure. For stream writers, a converter flattens collected batches, sorts the frames
 * by time and splits them into protobuf messages kept under a size cap.
 */
using System.Threading.Channels;
using CanKingService.Data;
using CanKingService.Misc;
using CanKingService.Service;
using Grpc.Core;
using Protos = Kvaser.CanKing.Protos;

namespace CanKingService.DataFlows;

public sealed class SubscribableDataSink
{
    /// <summary>
    /// Longest time StopAsync waits for subscribers to finish before it logs a warning and returns.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(2);

    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<SubscribableDataSink> _logger;
    private readonly string _parentId;
    /// <summary>
    /// Holds both kinds of subscriber; Subscribe and Unsubscribe find an entry by comparing its
    /// wrapped writer with ==.
    /// </summary>
    private readonly List<ISubscriber<Frame[]>> _subscribers = [];

    public SubscribableDataSink(string parentId, ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = loggerFactory.CreateLogger<SubscribableDataSink>();
        _parentId = parentId;
    }

    public bool IsStarted { get; private set; }

    public void Subscribe(ChannelWriter<Frame[]> channelWriter)
    {
        // A writer that is already subscribed is ignored, so it never receives each batch twice.
        if (_subscribers.Any(s => s is ChannelWriterSubscriber<Frame[]> c && c.ChannelWriter == channelWriter))
        {
            return;
        }

        var subscriber = new ChannelWriterSubscriber<Frame[]> { ChannelWriter = channelWriter };
        _subscribers.Add(subscriber);
        // Start only reaches subscribers present when it runs, so late subscribers are started
        // here.
        if (IsStarted)
        {
            subscriber.Start();
        }
    }

    public void Unsubscribe(ChannelWriter<Frame[]> channelWriter)
    {
        var subscriberToRemove =
            _subscribers.FirstOrDefault(s => s is ChannelWriterSubscriber<Frame[]> c &&
                                             c.ChannelWriter == channelWriter);
        if (subscriberToRemove != null)
        {
            subscriberToRemove.Stop();
            _subscribers.Remove(subscriberToRemove);
        }
    }

    /// <summary>
    /// Returns null if this stream writer is already subscribed, otherwise the new subscriber.
    /// </summary>
    public FrameStreamWriterSubscriber? Subscribe(IServerStreamWriter<Protos.Frame.Frames> streamWriter)
    {
        if (_subscribers.Any(s => s is FrameStreamWriterSubscriber f && f.StreamWriter == streamWriter))
        {
            return null;
        }
        // The converter turns a collection of frame batches into one or more gRPC Frames messages.
        var subscriber = new FrameStreamWriterSubscriber(_loggerFactory, streamWriter, items =>
        {
            if (items == null || items.Count == 0)
            {
                return [];
            }

            // Null batches are skipped. Frames are ordered by TimeUs, and at equal times Tx frames
            // come first because false sorts before true.
            var frames = items
                .Aggregate(new List<Data.Frame>(), (list, item) =>
                {
                    if (item == null)
                    {
                        return list;
                    }

                    list.AddRange(item);

                    return list;
                })
                .OrderBy(item => item.TimeUs)
                .ThenBy(item => !item.Tx)
                .Select(item => item.ToProtobufFrame(_parentId, false))
                .ToArray();

            var grpcResponses = new List<Protos.Frame.Frames>();
            // Cap, in bytes, on the serialized size of one Frames message, compared against
            // CalculateSize.
            var limit = 4000000;

            var frameGroup = new Protos.Frame.Frames();
            frameGroup.Items.AddRange(frames);

            // In the usual case all frames fit in a single message.
            if (frameGroup.CalculateSize() <= limit)
            {
                grpcResponses.Add(frameGroup);
                return grpcResponses.ToArray();
            }

            grpcResponses.Clear();
            var i = 0;
            while (i < frames.Length)
            {
                frameGroup = new Protos.Frame.Frames();
                // Frames are added one at a time. The frame that pushes the size past the cap is
                // removed, and since break leaves i unchanged, it starts the next message.
                // Example: if frames 0 to 2 fit and frame 3 overflows, this message holds frames 0
                // to 2 and the next one begins with frame 3.
                for (; i < frames.Length; i++)
                {
                    frameGroup.Items.Add(frames[i]);
                    if (frameGroup.CalculateSize() > limit)
                    {
                        frameGroup.Items.RemoveAt(frameGroup.Items.Count - 1);
                        break;
                    }
                }

                grpcResponses.Add(frameGroup);
            }

            return grpcResponses.ToArray();
        });
        _subscribers.Add(subscriber);
        if (IsStarted)
        {
            subscriber.Start();
        }

        return subscriber;
    }

    public void Unsubscribe(IServerStreamWriter<Protos.Frame.Frames> streamWriter)
    {
        var subscriberToRemove = _subscribers.FirstOrDefault(s =>
            s is FrameStreamWriterSubscriber f && f.StreamWriter == streamWriter);
        if (subscriberToRemove != null)
        {
            subscriberToRemove.Stop();
            _subscribers.Remove(subscriberToRemove);
        }
    }

    //Take one batch at a time and distribute it to all subscribers
    public async Task WriteToSubscribersAsync(Data.Frame[] data,
        CancellationToken cancellationToken = default)
    {
        // Cancellation stops the loop, so later subscribers miss this batch. An exception from one
        // subscriber is logged and the remaining subscribers still receive the batch.
        for (var i = 0; i < _subscribers.Count && !cancellationToken.IsCancellationRequested; i++)
        {
            try
            {
                var subscriber = _subscribers[i];
                // Subscribers are awaited one after another, so a slow subscriber delays those
                // after it.
                await subscriber.WriteAsync(data, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogError(AppLogEvents.Error, e, "Exception thrown while processing data: {message}",
                    e.Message);
            }
        }
    }

    public void Start()
    {
        IsStarted = true;
        foreach (var subscriber in _subscribers)
        {
            subscriber.Start();
        }
    }

    /// <summary>
    /// Stops all subscribers at once so they can write data they still hold, and waits up to
    /// StopTimeout. A timeout or other exception is logged rather than thrown. Subscribers stay in
    /// the list.
    /// </summary>
    public async Task StopAsync()
    {
        IsStarted = false;
        //Wait for unwritten data in subscribers
        var subscriberTasks = _subscribers
            .ToArray()
            .Select(subscriber => subscriber.StopAsync())
            .ToArray();

        try
        {
            await Task.WhenAll(subscriberTasks).WaitAsync(StopTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning(AppLogEvents.Warning,
                "Timed out writing the remaining data to subscribers of {parentId}", _parentId);
        }
        catch (Exception exception)
        {
            _logger.LogError(AppLogEvents.Error, exception, "Exception thrown while stopping subscribers: {message}",
                exception.Message);
        }
    }

    /// <summary>
    /// Synchronous counterpart of StopAsync: it applies no timeout, logs nothing and leaves
    /// subscribers in the list.
    /// </summary>
    public void Stop()
    {
        IsStarted = false;
        foreach (var subscriber in _subscribers)
        {
            subscriber.Stop();
        }
    }
}
