/*
 * Defines a subscriber fed items of T through Start, WriteAsync and Stop, with a default StopAsync
 * that just calls Stop and completes at once. ChannelWriterSubscriber forwards each item into a
 * System.Threading.Channels writer; after Stop, and for null items, writes are dropped, and
 * exceptions from the channel write never reach the caller.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Channels;

namespace CanKingService.Service;

public interface ISubscriber<T>
{
    void Start();
    void Stop();
    ValueTask WriteAsync(T item, CancellationToken cancellationToken = default);

    Task StopAsync()
    {
        Stop();
        return Task.CompletedTask;
    }
}

public sealed class ChannelWriterSubscriber<T> : ISubscriber<T>
{
    public required ChannelWriter<T> ChannelWriter { get; init; }
    /// <summary>
    /// volatile so a Stop on another thread is seen by later writes without a lock.
    /// </summary>
    private volatile bool _isCompleted = false;

    public void Start()
    {
    }

    public void Stop()
    {
        _isCompleted = true;
    }

    public async ValueTask WriteAsync(T item, CancellationToken cancellationToken = default)
    {
        try
        {
            if (_isCompleted || item == null)
                return;

            await ChannelWriter.WriteAsync(item, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected during shutdown
        }
        catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is OperationCanceledException))
        {
            // Expected during shutdown
        }
        catch (Exception)
        {
        }
    }
}
