using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

using Grpc.Core;

using Kvaser.CanKing.Protos.Status;

namespace CanKingService.DataFlows.Targets;

/// <summary>
/// Represents a subscriber for streaming data using gRPC.
/// </summary>
/// <typeparam name="T">The type of the stream writer.</typeparam>
/// <param name="clientId">The unique identifier of the client.</param>
/// <param name="streamWriter">The Grpc.Core.IServerStreamWriter instance for writing to the stream.</param>
internal class StreamSubscriber<T>(string clientId, IServerStreamWriter<T> streamWriter)
{
    /// <summary>
    /// Gets the unique identifier of the client associated with the stream writer.
    /// </summary>
    public string ClientId { get; } = clientId;

    /// <summary>
    /// gRPC server streaming implementation of <see cref="IAsyncStreamWriter{T}"/>.
    /// </summary>
    public IServerStreamWriter<T> StreamWriter { get; } = streamWriter;

    /// <summary>
    /// The task for streaming status messages.
    /// </summary>
    public Task? StreamingTask { get; set; }

    /// <summary>
    /// The event for signaling new status messages to be streamed.
    /// </summary>
    public AutoResetEvent StreamingEvent { get; } = new(false);

    /// <summary>
    /// The CancellationTokenSource for stopping the streaming task.
    /// </summary>
    public CancellationTokenSource StopCts { get; } = new();
}

/// <summary>
/// Represents a subscriber for streaming data using gRPC.
/// </summary>
internal class StatusStreamSubscriber(string clientId, IServerStreamWriter<NodeStatuses> streamWriter) : StreamSubscriber<NodeStatuses>(clientId, streamWriter)
{
    /// <summary>
    /// The queue of status messages to be streamed.
    /// </summary>
    public ConcurrentQueue<NodeStatus> Queue { get; } = new();
}
