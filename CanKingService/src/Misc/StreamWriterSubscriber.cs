using System.Threading.Channels;
using CanKingService.Service;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace CanKingService.Misc;

/// <summary>
/// Queues items and writes them to a gRPC stream in batches, from one writer task per start.
/// Items written while stopped are dropped. A failed stream write stops the subscriber.
/// </summary>
public class StreamWriterSubscriber<TItem, TBatch> : ISubscriber<TItem>
{
    private readonly ILogger _logger;
    private readonly Func<IList<TItem>, TBatch[]> _toBatches;
    private readonly Channel<TItem> _queue = Channel.CreateUnbounded<TItem>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Lock _lock = new();
    private CancellationTokenSource? _cts;
    private Task? _writerTask;

    public StreamWriterSubscriber(ILoggerFactory loggerFactory, IServerStreamWriter<TBatch> streamWriter, Func<IList<TItem>, TBatch[]> toBatches)
    {
        _logger = loggerFactory.CreateLogger(GetType());
        StreamWriter = streamWriter;
        _toBatches = toBatches;
    }

    public IServerStreamWriter<TBatch> StreamWriter { get; }

    public void Start()
    {
        using var _ = _lock.EnterScope();
        if (_cts is not null)
        {
            return;
        }
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _writerTask = Task.Run(() => WriteLoopAsync(token));
    }

    /// <summary>
    /// Stops at once; queued items are dropped.
    /// </summary>
    public void Stop()
    {
        TakeWriter();
        while (_queue.Reader.TryRead(out _))
        {
        }
    }

    /// <summary>
    /// Stops after the queued items are written.
    /// </summary>
    public async Task StopAsync()
    {
        var writerTask = TakeWriter();
        if (writerTask is not null)
        {
            await writerTask.ConfigureAwait(false);
            await FlushAsync(new List<TItem>()).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Queues one item without waiting.
    /// </summary>
    public void Write(TItem item)
    {
        if (_cts is not null)
        {
            _queue.Writer.TryWrite(item);
        }
    }

    public virtual ValueTask WriteAsync(TItem item, CancellationToken cancellationToken = default)
    {
        Write(item);
        return ValueTask.CompletedTask;
    }

    private Task? TakeWriter()
    {
        using var _ = _lock.EnterScope();
        _cts?.Cancel();
        _cts = null;
        var writerTask = _writerTask;
        _writerTask = null;
        return writerTask;
    }

    private async Task WriteLoopAsync(CancellationToken cancellationToken)
    {
        var items = new List<TItem>();
        try
        {
            while (await _queue.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                await FlushAsync(items).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task FlushAsync(List<TItem> items)
    {
        items.Clear();
        while (_queue.Reader.TryRead(out var item))
        {
            items.Add(item);
        }
        if (items.Count == 0)
        {
            return;
        }
        try
        {
            foreach (var batch in _toBatches(items))
            {
                await StreamWriter.WriteAsync(batch).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            // Stopped first, so that this log entry is not queued to the failed stream again.
            Stop();
            _logger.LogDebug(e, "Stream write failed; the subscriber stopped");
        }
    }
}
