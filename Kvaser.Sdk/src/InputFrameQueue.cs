using System.Collections.Concurrent;

namespace Kvaser.Sdk;

/// <summary>
/// Batches of received frames, handed from a reader thread to asynchronous readers.
/// </summary>
internal sealed class InputFrameQueue<T>
{
    /// <summary>
    /// How often a waiting read checks that its queue is still the channel's.
    /// </summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromMilliseconds(50);

    private readonly ConcurrentQueue<T[]> _batches = new();
    private readonly SemaphoreSlim _signal = new(0);

    public void Enqueue(T[] batch)
    {
        _batches.Enqueue(batch);
        _signal.Release();
    }

    /// <summary>
    /// Drops the queued batches and wakes waiting reads, so they see a stop at once.
    /// </summary>
    public void Clear()
    {
        _batches.Clear();
        _signal.Release();
    }

    /// <summary>
    /// Waits for the next batch; null once stillValid() is false.
    /// </summary>
    public async ValueTask<T[]?> ReadWaitAsync(Func<bool> stillValid, CancellationToken cancellationToken)
    {
        while (stillValid())
        {
            if (_batches.TryDequeue(out var batch))
            {
                return batch;
            }

            await _signal.WaitAsync(RecheckInterval, cancellationToken).ConfigureAwait(false);
        }

        return null;
    }
}
