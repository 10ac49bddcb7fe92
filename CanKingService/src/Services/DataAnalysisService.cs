/*
 * Serves gRPC calls for data-analysis sessions by passing each request to the shared
 * DataAnalysisManager and returning its result. The unary calls run the manager synchronously and
 * wrap the result in a completed task. The frame queries also build their whole result first, then
 * give it to WriteFramesAsync. WriteFramesAsync sends the result as one stream message, or splits
 * it over several messages when it is larger than MaxMessageSizeBytes. The caller's cancellation
 * token is forwarded to the manager's frame and envelope queries.
 */
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.DataAnalysis;
using Kvaser.CanKing.Protos.Frame;
using Microsoft.Extensions.Logging;

namespace CanKingService.Services;

/// <summary>
/// gRPC service for working with logfiles that are open in data analysis mode: opening,
/// browsing, and closing analysis sessions, and streaming analysis data.
/// </summary>
public sealed class DataAnalysisService : Kvaser.CanKing.Protos.DataAnalysis.DataAnalysisService.DataAnalysisServiceBase
{
    // Streamed frames are split over several messages whenever they would not fit within
    // this budget, which stays below the default 4 MiB gRPC message limit.
    private const int MaxMessageSizeBytes = 4 * 1000 * 1000;

    /// <summary>
    /// Sessions live in the manager; this service holds only these two references.
    /// </summary>
    private readonly DataAnalysisManager _dataAnalysisManager;
    private readonly ILogger<DataAnalysisService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="DataAnalysisService"/> class.
    /// </summary>
    public DataAnalysisService(DataAnalysisManager dataAnalysisManager, ILogger<DataAnalysisService> logger)
    {
        _dataAnalysisManager = dataAnalysisManager;
        _logger = logger;
    }

    /// <inheritdoc/>
    public override Task<OpenAnalysisSessionResponse> OpenAnalysisSession(
        OpenAnalysisSessionRequest request,
        ServerCallContext context)
    {
        // The manager runs synchronously on the request thread, so the response is returned as an
        // already completed task.
        OpenAnalysisSessionResponse response = _dataAnalysisManager.OpenAnalysisSession(request.LogFile);
        return Task.FromResult(response);
    }

    /// <inheritdoc/>
    public override Task<ListAnalysisSessionsResponse> ListAnalysisSessions(
        Empty request,
        ServerCallContext context)
    {
        ListAnalysisSessionsResponse response = _dataAnalysisManager.ListAnalysisSessions();
        return Task.FromResult(response);
    }

    /// <inheritdoc/>
    public override Task<SetAnalysisProcessingResponse> SetAnalysisProcessing(
        SetAnalysisProcessingRequest request,
        ServerCallContext context)
    {
        SetAnalysisProcessingResponse response = _dataAnalysisManager.SetAnalysisProcessing(
            request.SessionId,
            request.Steps);

        return Task.FromResult(response);
    }

    /// <inheritdoc/>
    public override async Task GetAnalysisFramesBeforeTimestamp(
        GetAnalysisFramesBeforeTimestampRequest request,
        IServerStreamWriter<AnalysisFrames> responseStream,
        ServerCallContext context)
    {
        // Cancellation from the client reaches only the manager's query. The full result is built
        // before anything is written to the stream.
        AnalysisFrames frames = _dataAnalysisManager.GetAnalysisFramesBeforeTimestamp(
            request.SessionId,
            request.TimestampUs,
            request.MaxCount,
            context.CancellationToken);

        await WriteFramesAsync(frames, responseStream).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public override async Task GetAnalysisFramesAfterTimestamp(
        GetAnalysisFramesAfterTimestampRequest request,
        IServerStreamWriter<AnalysisFrames> responseStream,
        ServerCallContext context)
    {
        AnalysisFrames frames = _dataAnalysisManager.GetAnalysisFramesAfterTimestamp(
            request.SessionId,
            request.TimestampUs,
            request.MaxCount,
            context.CancellationToken);

        await WriteFramesAsync(frames, responseStream).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public override async Task GetAnalysisFramesBetweenTimestamps(
        GetAnalysisFramesBetweenTimestampsRequest request,
        IServerStreamWriter<AnalysisFrames> responseStream,
        ServerCallContext context)
    {
        // Same flow as the before and after queries, bounded by a start and an end timestamp.
        AnalysisFrames frames = _dataAnalysisManager.GetAnalysisFramesBetweenTimestamps(
            request.SessionId,
            request.StartTimestampUs,
            request.EndTimestampUs,
            request.MaxCount,
            context.CancellationToken);

        await WriteFramesAsync(frames, responseStream).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public override Task<GetAnalysisSignalEnvelopesResponse> GetAnalysisSignalEnvelopes(
        GetAnalysisSignalEnvelopesRequest request,
        ServerCallContext context)
    {
        // Built in full before returning. Only this call and the frame queries forward the
        // cancellation token.
        GetAnalysisSignalEnvelopesResponse response = _dataAnalysisManager.GetAnalysisSignalEnvelopes(
            request.SessionId,
            request.SignalQualifiedNames,
            request.SourceIdentifiers,
            request.StartTimestampUs,
            request.EndTimestampUs,
            request.ViewWidthPx,
            context.CancellationToken);

        return Task.FromResult(response);
    }

    /// <inheritdoc/>
    public override async Task<Empty> CloseAnalysisSession(
        CloseAnalysisSessionRequest request,
        ServerCallContext context)
    {
        // The Empty reply is sent only after the manager's asynchronous close finishes, so a
        // failure there surfaces to the caller.
        await _dataAnalysisManager.CloseAnalysisSessionAsync(request.SessionId).ConfigureAwait(false);
        return new Empty();
    }

    /// <summary>
    /// Writes frames to the stream as one message when possible, otherwise as a series of
    /// size-bounded messages.
    /// </summary>
    private async Task WriteFramesAsync(
        AnalysisFrames frames,
        IServerStreamWriter<AnalysisFrames> responseStream)
    {
        // The size check covers the whole message, frame definitions included. When it passes, the
        // receiver gets frames and definitions together in one message.
        if (frames.CalculateSize() <= MaxMessageSizeBytes)
        {
            await responseStream.WriteAsync(frames).ConfigureAwait(false);
            return;
        }

        // The frames do not fit within a single message, so split them over several. Each
        // message carries as many frames as fit within the message size limit, and the frame
        // definitions follow afterwards in a message of their own.
        RepeatedField<Frame> allItems = frames.Items;
        // Each repeated element costs its field tag plus ComputeMessageSize, which already counts
        // the length prefix. The sum therefore matches the encoded size of a part that holds only
        // frames.
        int frameTagSize = CodedOutputStream.ComputeTagSize(AnalysisFrames.ItemsFieldNumber);
        int index = 0;
        while (index < allItems.Count)
        {
            var part = new AnalysisFrames();
            int partSize = 0;
            while (index < allItems.Count)
            {
                Frame frame = allItems[index];
                int frameSize = frameTagSize + CodedOutputStream.ComputeMessageSize(frame);
                // The Count check puts at least one frame in every part, so the outer loop always
                // advances. For example, with partSize 3,999,000 and frameSize 2,000, the sum is
                // 4,001,000, which is over budget, so this frame starts the next part.
                if (part.Items.Count > 0 && partSize + frameSize > MaxMessageSizeBytes)
                {
                    break;
                }

                part.Items.Add(frame);
                partSize += frameSize;
                index++;

                // This can only be true when the frame was the first in its part, because the
                // check above stops any later frame that would overflow. Breaking here keeps an
                // oversized frame alone in its message.
                if (partSize > MaxMessageSizeBytes)
                {
                    _logger.LogWarning(
                        "An analysis frame of {FrameSizeBytes} bytes exceeds the {MaxMessageSizeBytes} byte message size on its own and is being sent in a message of its own.",
                        frameSize,
                        MaxMessageSizeBytes);

                    break;
                }
            }

            // Parts are written in order, so the frame order of Items is kept across messages.
            await responseStream.WriteAsync(part).ConfigureAwait(false);
        }

        // In the split path, definitions appear only in this final message, so a receiver must
        // read to the end of the stream to get them.
        if (frames.FrameDefinitions.Count > 0)
        {
            var definitionsMessage = new AnalysisFrames();
            definitionsMessage.FrameDefinitions.AddRange(frames.FrameDefinitions);
            await responseStream.WriteAsync(definitionsMessage).ConfigureAwait(false);
        }
    }
}
