/*
 * Exposes the measurement gRPC service by overriding the generated handlers and passing each
 * request's fields to one shared MeasurementManager, which holds all the state. The handlers
 * themselves keep none. Streaming subscriptions identify a caller by a base64 x-client-id header,
 * or by the connection's peer string when that yields null, so an unsubscribe call must present
 * the same identity to reach the same subscription. Most unary calls return an Empty or the
 * manager's result inside an already completed task. Bulk frame and envelope queries are split
 * into stream messages of at most 4,000,000 serialized bytes, and a failed queueing result becomes
 * an RpcException.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.Protos.Status;
using CanKingService.Misc;
using Empty = Google.Protobuf.WellKnownTypes.Empty;

namespace CanKingService.Services;

/// <summary>
/// Has no locking and no fields besides the manager, so concurrent calls are handled only as well
/// as MeasurementManager handles them.
/// </summary>
public sealed class MeasurementService : Kvaser.CanKing.Protos.Measurement.MeasurementService.MeasurementServiceBase
{
    /// <summary>
    /// The single collaborator that every handler here delegates to; it is set once in the
    /// constructor and never reassigned.
    /// </summary>
    private readonly MeasurementManager _measurementManager;

    /// <summary>
    /// The manager is stored without any check; a null here would only appear as a
    /// NullReferenceException on the first call handled.
    /// </summary>
    public MeasurementService(MeasurementManager measurementManager)
    {
        _measurementManager = measurementManager;
    }

    #region Event Subscription

    /// <summary>
    /// The call stays open for as long as the manager's task runs, while the manager writes events
    /// to responseStream. The call's cancellation token fires when the client disconnects or the
    /// deadline passes, and it is handed over so the manager can end the stream.
    /// </summary>
    public override async Task SubscribeForEvents(Empty request, IServerStreamWriter<MeasurementEventArgs> responseStream, ServerCallContext context)
    {
        // The first x-client-id header entry, if any, is decoded from base64. A missing header
        // passes null to the helper, and a null result falls back to context.Peer. The same
        // expression appears in each subscribe and unsubscribe handler, so each pair resolves to
        // the same key.
        var clientId = MetadataHelper.DecodeBase64Value(context.RequestHeaders.FirstOrDefault(e => e.Key == "x-client-id")?.Value) ?? context.Peer;
        await _measurementManager.SubscribeForEventsAsync(clientId, responseStream, context.CancellationToken);
    }

    /// <summary>
    /// Resolves the identity by the same rule as SubscribeForEvents. A client that subscribed with
    /// the header and unsubscribes without it resolves to its peer string instead, and so addresses
    /// a different key.
    /// </summary>
    public override Task<Empty> UnsubscribeFromEvents(Empty request, ServerCallContext context)
    {
        var clientId = MetadataHelper.DecodeBase64Value(context.RequestHeaders.FirstOrDefault(e => e.Key == "x-client-id")?.Value) ?? context.Peer;
        _measurementManager.UnsubscribeFromEvents(clientId);
        return Task.FromResult(new Empty());
    }

    #endregion

    #region Data Subscription

    /// <summary>
    /// Bidirectional call: the manager reads SubscribeForDataRequest messages from requestStream
    /// while writing Frames batches to responseStream. Both streams are handed over together with
    /// the call's cancellation token.
    /// </summary>
    public override async Task SubscribeForData(IAsyncStreamReader<SubscribeForDataRequest> requestStream, IServerStreamWriter<Frames> responseStream, ServerCallContext context)
    {
        var clientId = MetadataHelper.DecodeBase64Value(context.RequestHeaders.FirstOrDefault(e => e.Key == "x-client-id")?.Value) ?? context.Peer;
        await _measurementManager.SubscribeForDataAsync(clientId, requestStream, responseStream, context.CancellationToken);
    }

    /// <summary>
    /// Awaited, unlike the synchronous event unsubscribe, so the Empty reply is sent only after the
    /// manager's asynchronous teardown for this client has completed.
    /// </summary>
    public override async Task<Empty> UnsubscribeFromData(Empty request, ServerCallContext context)
    {
        var clientId = MetadataHelper.DecodeBase64Value(context.RequestHeaders.FirstOrDefault(e => e.Key == "x-client-id")?.Value) ?? context.Peer;
        await _measurementManager.UnsubscribeFromDataAsync(clientId);
        return new Empty();
    }

    #endregion

    #region Status Subscription

    /// <summary>
    /// Same pattern as the event stream, but the manager writes NodeStatuses messages.
    /// </summary>
    public override async Task SubscribeForStatus(Empty request, IServerStreamWriter<NodeStatuses> responseStream, ServerCallContext context)
    {
        var clientId = MetadataHelper.DecodeBase64Value(context.RequestHeaders.FirstOrDefault(e => e.Key == "x-client-id")?.Value) ?? context.Peer;
        await _measurementManager.SubscribeForStatusAsync(clientId, responseStream, context.CancellationToken);
    }

    public override async Task<Empty> UnsubscribeFromStatus(Empty request, ServerCallContext context)
    {
        var clientId = MetadataHelper.DecodeBase64Value(context.RequestHeaders.FirstOrDefault(e => e.Key == "x-client-id")?.Value) ?? context.Peer;
        await _measurementManager.UnsubscribeFromStatusAsync(clientId);
        return new Empty();
    }

    /// <summary>
    /// Uses the identifier from the request rather than the caller's client identity.
    /// </summary>
    public override Task<Empty> ClearStatus(IdentifierRequest request, ServerCallContext context)
    {
        _measurementManager.ClearStatus(request.Identifier);
        return Task.FromResult(new Empty());
    }

    #endregion

    #region Setup Nodes

    /// <summary>
    /// The request's configuration is passed on unchanged. The trailing true goes to the manager on
    /// the add, update, delete, connect, disconnect, enable and disable calls in this region, but
    /// not on StartChannel or StopChannel. Its meaning lies in MeasurementManager.
    /// </summary>
    public override Task<Empty> AddAllConnectedCanChannels(AddAllConnectedCanChannelsRequest request, ServerCallContext context)
    {
        _measurementManager.AddAllConnectedCanChannels(request.Configuration, true);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> AddAllConnectedLinChannels(AddAllConnectedLinChannelsRequest request, ServerCallContext context)
    {
        _measurementManager.AddAllConnectedLinChannels(request.Configuration, true);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> AddSource(AddOrUpdateSourceRequest request, ServerCallContext context)
    {
        _measurementManager.AddSource(request.Source, true);
        return Task.FromResult(new Empty());
    }

    /// <summary>
    /// The manager builds the whole GetSourceResponse, and it is returned as is. The lookup runs
    /// synchronously on the calling thread before the completed task is created.
    /// </summary>
    public override Task<GetSourceResponse> GetSource(IdentifierRequest request, ServerCallContext context)
    {
        var response = _measurementManager.GetSource(request.Identifier);
        return Task.FromResult(response);
    }

    public override Task<Empty> UpdateSource(AddOrUpdateSourceRequest request, ServerCallContext context)
    {
        _measurementManager.UpdateSource(request.Source, true);
        return Task.FromResult(new Empty());
    }

    /// <summary>
    /// Deletion is asynchronous in the manager and is awaited before the reply, whereas AddSource
    /// and UpdateSource complete synchronously.
    /// </summary>
    public override async Task<Empty> DeleteSource(IdentifierRequest request, ServerCallContext context)
    {
        await _measurementManager.DeleteSourceAsync(request.Identifier, true);
        return new Empty();
    }

    /// <summary>
    /// Only the add call passes PreviousNode and NextNode along with the processor;
    /// UpdateDataProcessor passes the processor alone.
    /// </summary>
    public override Task<Empty> AddDataProcessor(AddOrUpdateDataProcessorRequest request, ServerCallContext context)
    {
        _measurementManager.AddDataProcessor(request.DataProcessor, request.PreviousNode, request.NextNode, true);
        return Task.FromResult(new Empty());
    }

    public override Task<GetDataProcessorResponse> GetDataProcessor(IdentifierRequest request, ServerCallContext context)
    {
        var response = _measurementManager.GetDataProcessor(request.Identifier);
        return Task.FromResult(response);
    }

    public override Task<Empty> UpdateDataProcessor(AddOrUpdateDataProcessorRequest request, ServerCallContext context)
    {
        _measurementManager.UpdateDataProcessor(request.DataProcessor, true);
        return Task.FromResult(new Empty());
    }

    public override async Task<Empty> DeleteDataProcessor(IdentifierRequest request, ServerCallContext context)
    {
        await _measurementManager.DeleteDataProcessorAsync(request.Identifier, true);
        return new Empty();
    }

    public override Task<Empty> AddTarget(AddOrUpdateTargetRequest request, ServerCallContext context)
    {
        _measurementManager.AddTarget(request.Target, true);
        return Task.FromResult(new Empty());
    }

    public override Task<GetTargetResponse> GetTarget(IdentifierRequest request, ServerCallContext context)
    {
        var response = _measurementManager.GetTarget(request.Identifier);
        return Task.FromResult(response);
    }

    public override Task<Empty> UpdateTarget(AddOrUpdateTargetRequest request, ServerCallContext context)
    {
        _measurementManager.UpdateTarget(request.Target, true);
        return Task.FromResult(new Empty());
    }

    public override async Task<Empty> DeleteTarget(IdentifierRequest request, ServerCallContext context)
    {
        await _measurementManager.DeleteTargetAsync(request.Identifier, true);
        return new Empty();
    }

    /// <summary>
    /// StartNode and EndNode are forwarded in that order, as DisconnectNodes also does.
    /// </summary>
    public override Task<Empty> ConnectNodes(ConnectNodesRequest request, ServerCallContext context)
    {
        _measurementManager.ConnectNodes(request.StartNode, request.EndNode, true);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> DisconnectNodes(DisconnectNodesRequest request, ServerCallContext context)
    {
        _measurementManager.DisconnectNodes(request.StartNode, request.EndNode, true);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> EnableNode(IdentifierRequest request, ServerCallContext context)
    {
        _measurementManager.EnableNode(request.Identifier, true);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> DisableNode(IdentifierRequest request, ServerCallContext context)
    {
        _measurementManager.DisableNode(request.Identifier, true);
        return Task.FromResult(new Empty());
    }

    /// <summary>
    /// Takes no trailing flag, unlike the node setup calls above it.
    /// </summary>
    public override Task<Empty> StartChannel(IdentifierRequest request, ServerCallContext context)
    {
        _measurementManager.StartChannel(request.Identifier);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> StopChannel(IdentifierRequest request, ServerCallContext context)
    {
        _measurementManager.StopChannel(request.Identifier);
        return Task.FromResult(new Empty());
    }

    #endregion

    #region Start / Stop Measurement

    /// <summary>
    /// Starting is synchronous while StopMeasurementAsync is awaited, so a reply to StopMeasurement
    /// means the manager's stop task has finished.
    /// </summary>
    public override Task<Empty> StartMeasurement(Empty request, ServerCallContext context)
    {
        _measurementManager.StartMeasurement();
        return Task.FromResult(new Empty());
    }

    public override async Task<Empty> StopMeasurement(Empty request, ServerCallContext context)
    {
        await _measurementManager.StopMeasurementAsync();
        return new Empty();
    }

    #endregion

    #region Get / Set Setup

    public override Task<MeasurementSetup> GetSetup(Empty request, ServerCallContext context)
    {
        var response = _measurementManager.GetSetup();
        return Task.FromResult(response);
    }

    /// <summary>
    /// The whole setup message from the request is forwarded, and the call is awaited before Empty
    /// is returned.
    /// </summary>
    public override async Task<Empty> SetSetup(SetMeasurementSetupRequest request, ServerCallContext context)
    {
        await _measurementManager.SetSetupAsync(request.Setup, true);
        return new Empty();
    }

    /// <summary>
    /// The manager builds the OnlineStatus message, and it is returned unchanged.
    /// </summary>
    public override Task<OnlineStatus> GetOnlineStatus(Empty request, ServerCallContext context)
    {
        var response = _measurementManager.GetOnlineStatus();
        return Task.FromResult(response);
    }

    #endregion

    #region Transmit Messages

    /// <summary>
    /// Neither send reports success. The caller gets Empty unless the manager throws, and gRPC
    /// reports an unhandled exception as an error status.
    /// </summary>
    public override Task<Empty> SendMessage(SendMessageRequest request, ServerCallContext context)
    {
        _measurementManager.SendMessage(request.ChannelIdentifier, request.Frame);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> SendMessages(SendMessagesRequest request, ServerCallContext context)
    {
        _measurementManager.SendMessages(request.ChannelIdentifier, request.Frames);
        return Task.FromResult(new Empty());
    }

    /// <summary>
    /// Count and Interval are forwarded as received; this handler checks no range.
    /// </summary>
    public override Task<Empty> SendLinWakeupFrame(SendLinWakeupFrameRequest request, ServerCallContext context)
    {
        _measurementManager.SendLinWakeupFrame(request.ChannelIdentifier, request.Count, request.Interval);
        return Task.FromResult(new Empty());
    }

    #endregion

    #region LIN Response Control

    public override Task<Empty> RequestLinMessage(RequestLinMessageRequest request, ServerCallContext context)
    {
        // Only a channel and a frame id are passed; no frame data goes with this request.
        _measurementManager.RequestLinMessage(request.ChannelIdentifier, request.FrameId);
        return Task.FromResult(new Empty());
    }
        
    public override Task<Empty> UpdateLinMessage(UpdateLinMessageRequest request, ServerCallContext context)
    {
        _measurementManager.UpdateLinMessage(request.ChannelIdentifier, request.Frame);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> ClearLinMessage(ClearLinMessageRequest request, ServerCallContext context)
    {
        _measurementManager.ClearLinMessage(request.ChannelIdentifier, request.FrameId);
        return Task.FromResult(new Empty());
    }

    #endregion

    #region Log and Traffic Generator

    public override Task<Empty> StartLogReplay(IdentifierRequest request, ServerCallContext context)
    {
        // Log replay and traffic generators are addressed only by identifier; the start and stop
        // handlers for each pass that identifier straight through.
        _measurementManager.StartLogReplay(request.Identifier);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> StopLogReplay(IdentifierRequest request, ServerCallContext context)
    {
        _measurementManager.StopLogReplay(request.Identifier);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> StartTrafficGenerator(IdentifierRequest request, ServerCallContext context)
    {
        _measurementManager.StartTrafficGenerator(request.Identifier);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> StopTrafficGenerator(IdentifierRequest request, ServerCallContext context)
    {
        _measurementManager.StopTrafficGenerator(request.Identifier);
        return Task.FromResult(new Empty());
    }

    #endregion

    #region Periodic Transmission

    public override Task<StartPeriodicTransmissionResponse> StartPeriodicTransmission(StartPeriodicTransmissionRequest request, ServerCallContext context)
    {
        // The manager creates the transmission and returns its identifier. The client must keep
        // that value to pass later to UpdatePeriodicTransmission or StopPeriodicTransmission.
        var identifier = _measurementManager.StartPeriodicTransmission(request.Settings);
        var response = new StartPeriodicTransmissionResponse
        {
            // Return the created identifier
            PeriodicTransmissionIdentifier = identifier
        };

        return Task.FromResult(response);
    }

    public override Task<Empty> UpdatePeriodicTransmission(UpdatePeriodicTransmissionRequest request, ServerCallContext context)
    {
        _measurementManager.UpdatePeriodicTransmission(request.Settings, request.Identifier);
        return Task.FromResult(new Empty());
    }

    public override Task<Empty> StopPeriodicTransmission(IdentifierRequest request, ServerCallContext context)
    {
        _measurementManager.StopPeriodicTransmission(request.Identifier);
        return Task.FromResult(new Empty());
    }

    #endregion

    #region Queued Transmission

    public override async Task<QueueMessagesResponse> QueueMessages(QueueMessagesRequest request, ServerCallContext context)
    {
        // Unlike the other handlers, this one checks a result. The frames, the first-frame time,
        // the separation time, the NoWait flag and the call's cancellation token all go to the
        // manager, which returns the new queued-transmission id together with a result.
        var (id, result) = await _measurementManager.QueueMessagesAsync(request.ChannelIdentifier, request.Frames, request.FirstFrameTimeMs, request.SeparationTimeMs, request.NoWait, context.CancellationToken).ConfigureAwait(false);
        // A failed result becomes a FailedPrecondition RpcException carrying the manager's error
        // text, so the client receives a status instead of an id, and the id is dropped.
        if (result.IsFailure)
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, result.Error));
        }

        return new QueueMessagesResponse
        {
            QueuedTransmissionIdentifier = id,
        };
    }

    public override Task<Empty> StopQueuedTransmission(IdentifierRequest request, ServerCallContext context)
    {
        _measurementManager.StopQueuedTransmission(request.Identifier);
        return Task.FromResult(new Empty());
    }

    public override Task<GetQueuedTransmissionsResponse> GetQueuedTransmissions(Empty request, ServerCallContext context)
    {
        var response = new GetQueuedTransmissionsResponse();
        // Generated protobuf repeated fields have no setter, so the manager's items are copied
        // into the response's list with AddRange.
        response.Transmissions.AddRange(_measurementManager.GetQueuedTransmissions());
        return Task.FromResult(response);
    }

    #endregion

    #region Misc

    public override Task<GetLogFileFormatsResponse> GetLogFileFormats(GetLogFileFormatsRequest request, ServerCallContext context)
    {
        var response = _measurementManager.GetLogFileFormats(request.MessageLog, request.SignalLog, request.ReadSupport);
        return Task.FromResult(response);
    }

    public override Task<FrameDefinitions> GetFrameDefinitions(IdentifierRequest request, ServerCallContext context)
    {
        var response = _measurementManager.GetFrameDefinitions(request.Identifier);
        return Task.FromResult(response);
    }

    public override Task<GetScheduleTablesFromDatabaseFilesResponse> GetScheduleTablesFromDatabaseFiles(GetScheduleTablesFromDatabaseFilesRequest request, ServerCallContext context)
    {
        var tables = _measurementManager.GetScheduleTablesFromDatabaseFiles(request.Files);
        var response = new GetScheduleTablesFromDatabaseFilesResponse();
        response.Tables.AddRange(tables);
        return Task.FromResult(response);
    }

    public override Task<GetChannelsFromLogFileResponse> GetChannelsFromLogFile(GetChannelsFromLogFileRequest request, ServerCallContext context)
    {
        var response = _measurementManager.GetChannelsFromLogFile(request.LogFile);
        return Task.FromResult(response);
    }

    public override Task<GetSignalDataFromMessageDataResponse> GetSignalDataFromMessageData(GetSignalDataFromMessageDataRequest request, ServerCallContext context)
    {
        // Each value is narrowed to a byte by an explicit cast. Under C#'s default unchecked
        // arithmetic only the low 8 bits are kept: 0x1FF becomes 0xFF, and 256 becomes 0.
        var data = request.Data.Select(d => (byte)d).ToArray();
        var signalValues = _measurementManager.GetSignalDataFromMessageData(request.MessageQualifiedName, data);
        var response = new GetSignalDataFromMessageDataResponse();
        response.SignalValues.AddRange(signalValues);
        return Task.FromResult(response);
    }

    public override Task<SetSignalDataToMessageDataResponse> SetSignalDataToMessageData(SetSignalDataToMessageDataRequest request, ServerCallContext context)
    {
        var data = request.Data.Select(d => (byte)d).ToArray();
        // The same array is handed to the manager and then read back into the response, so the
        // message data is returned as the manager left it.
        var signalValues = _measurementManager.SetSignalDataToMessageData(request.MessageQualifiedName, request.SignalValues, data);
        var response = new SetSignalDataToMessageDataResponse();
        response.SignalValues.AddRange(signalValues);
        // Each byte widens back to uint to fill the response's repeated data field.
        response.Data.Add(data.Select(d => (uint)d));
        return Task.FromResult(response);
    }

    /// <summary>
    /// 4,000,000 stays below 4 MiB (4,194,304 bytes), the usual default limit on the size of a gRPC
    /// message a receiver accepts, which leaves some room for overhead.
    /// </summary>
    private const int FrameResponseBatchMaxSize = 4_000_000; // bytes, max size of a batch that is written to the client

    /// <summary>
    /// Returns the frames the manager finds before TimestampUs, with MaxCount cast to int. If the
    /// whole list serializes within the limit, it goes out as one message. An empty result has size
    /// 0 and still produces one empty Frames message, so the client receives at least one.
    /// </summary>
    public override async Task GetDataFramesBeforeTimestamp(GetDataFramesBeforeTimestampRequest request, IServerStreamWriter<Frames> responseStream, ServerCallContext context)
    {
        // Data is returned through streaming because the total size might exceed the gRPC maximum message size
        var frameItems = _measurementManager.GetDataFramesBeforeTimestamp(request.TimestampUs, (int)request.MaxCount);

        var responseBatch = new Frames();
        responseBatch.Items.AddRange(frameItems);
        if (responseBatch.CalculateSize() <= FrameResponseBatchMaxSize)
        {
            await responseStream.WriteAsync(responseBatch);
        }
        else
        {
            // Greedy packing: each frame is tried in the current batch and kept only if the batch
            // stays within the limit. With ten frames of about 900,000 bytes each, the fifth
            // pushes the batch past 4,000,000, so it is removed and frames 0–3 are sent. The next
            // batch holds frames 4–7 and the last holds 8–9, giving three writes in the original
            // order.
            int framesWritten = 0;
            while (framesWritten < frameItems.Length)
            {
                // Construct and send a batch that does not exceed the maximum batch size
                responseBatch = new Frames();
                while (framesWritten < frameItems.Length)
                {
                    responseBatch.Items.Add(frameItems[framesWritten]);
                    // CalculateSize measures the whole batch, including each item's field tag and
                    // length prefix, so the limit is checked against the real message size after
                    // every addition.
                    if (responseBatch.CalculateSize() > FrameResponseBatchMaxSize)
                    {
                        responseBatch.Items.RemoveAt(responseBatch.Items.Count - 1); // Remove the last frame, we don't want to send too much data in one batch
                        break; // Max batch size reached, send it
                    }
                    // framesWritten doubles as the index of the next frame to try, so a frame
                    // removed above is the first one placed in the next batch.
                    framesWritten += 1; // One more frame written in this batch
                }

                await responseStream.WriteAsync(responseBatch);
            }
        }
    }

    /// <summary>
    /// Uses the same batching as GetDataFramesBeforeTimestamp, for frames between the two
    /// timestamps and limited to the requested frame ids. The repeated FrameIds field is copied
    /// into an array for the manager.
    /// </summary>
    public override async Task GetDataFramesBetweenTimestamps(GetDataFramesBetweenTimestampsRequest request, IServerStreamWriter<Frames> responseStream, ServerCallContext context)
    {
        var frameItems = _measurementManager.GetDataFramesBetweenTimestamps(request.StartTimestampUs, request.EndTimestampUs, request.FrameIds.ToArray());

        var responseBatch = new Frames();
        responseBatch.Items.AddRange(frameItems);
        if (responseBatch.CalculateSize() <= FrameResponseBatchMaxSize)
        {
            await responseStream.WriteAsync(responseBatch);
        }
        else
        {
            int framesWritten = 0;
            while (framesWritten < frameItems.Length)
            {
                // Construct and send a batch that does not exceed the maximum batch size
                responseBatch = new Frames();
                while (framesWritten < frameItems.Length)
                {
                    responseBatch.Items.Add(frameItems[framesWritten]);
                    if (responseBatch.CalculateSize() > FrameResponseBatchMaxSize)
                    {
                        responseBatch.Items.RemoveAt(responseBatch.Items.Count - 1); // Remove the last frame, we don't want to send too much data in one batch
                        break; // Max batch size reached, send it
                    }
                    framesWritten += 1; // One more frame written in this batch
                }

                await responseStream.WriteAsync(responseBatch);
            }
        }
    }

    /// <summary>
    /// Chooses between two kinds of envelope sent in the same response type. A non-empty
    /// SignalQualifiedNames routes the call to signal envelopes, and FrameIds is then ignored.
    /// Otherwise frame envelopes are computed for the given ids, the time range and ViewWidthPx.
    /// </summary>
    public override async Task GetFrameEnvelopes(GetFrameEnvelopesRequest request, IServerStreamWriter<GetFrameEnvelopesResponse> responseStream, ServerCallContext context)
    {
        if (request.SignalQualifiedNames.Count > 0)
        {
            await GetSignalEnvelopes(request, responseStream).ConfigureAwait(false);
            return;
        }

        var envelopes = _measurementManager.GetFrameEnvelopes(request.StartTimestampUs, request.EndTimestampUs, request.ViewWidthPx, request.FrameIds.ToArray());

        // Frame envelopes fill the Envelopes field, while the signal path fills SignalEnvelopes,
        // so each message written here carries only one of the two.
        var responseBatch = new GetFrameEnvelopesResponse();
        responseBatch.Envelopes.AddRange(envelopes);
        if (responseBatch.CalculateSize() <= FrameResponseBatchMaxSize)
        {
            await responseStream.WriteAsync(responseBatch);
        }
        else
        {
            // It advances only when an envelope stays in the current batch.
            int envelopesWritten = 0;
            while (envelopesWritten < envelopes.Length)
            {
                // Construct and send a batch that does not exceed the maximum batch size
                responseBatch = new GetFrameEnvelopesResponse();
                while (envelopesWritten < envelopes.Length)
                {
                    responseBatch.Envelopes.Add(envelopes[envelopesWritten]);
                    if (responseBatch.CalculateSize() > FrameResponseBatchMaxSize)
                    {
                        responseBatch.Envelopes.RemoveAt(responseBatch.Envelopes.Count - 1); // Remove the last envelope, we don't want to send too much data in one batch
                        break; // Max batch size reached, send it
                    }
                    envelopesWritten += 1; // One more envelope written in this batch
                }

                await responseStream.WriteAsync(responseBatch);
            }
        }
    }

    /// <summary>
    /// Follows the same size-limited batching as the frame-envelope path. It passes the signal
    /// names and source identifiers as repeated fields without copying them, and it fills
    /// SignalEnvelopes.
    /// </summary>
    private async Task GetSignalEnvelopes(GetFrameEnvelopesRequest request, IServerStreamWriter<GetFrameEnvelopesResponse> responseStream)
    {
        var envelopes = _measurementManager.GetSignalEnvelopes(request.StartTimestampUs, request.EndTimestampUs, request.ViewWidthPx, request.SignalQualifiedNames, request.SourceIdentifiers);

        var responseBatch = new GetFrameEnvelopesResponse();
        responseBatch.SignalEnvelopes.AddRange(envelopes);
        if (responseBatch.CalculateSize() <= FrameResponseBatchMaxSize)
        {
            await responseStream.WriteAsync(responseBatch);
        }
        else
        {
            int envelopesWritten = 0;
            while (envelopesWritten < envelopes.Length)
            {
                // Construct and send a batch that does not exceed the maximum batch size
                responseBatch = new GetFrameEnvelopesResponse();
                while (envelopesWritten < envelopes.Length)
                {
                    responseBatch.SignalEnvelopes.Add(envelopes[envelopesWritten]);
                    if (responseBatch.CalculateSize() > FrameResponseBatchMaxSize)
                    {
                        responseBatch.SignalEnvelopes.RemoveAt(responseBatch.SignalEnvelopes.Count - 1); // Remove the last envelope, we don't want to send too much data in one batch
                        break; // Max batch size reached, send it
                    }

                    envelopesWritten += 1; // One more envelope written in this batch
                }

                await responseStream.WriteAsync(responseBatch);
            }
        }
    }

    public override Task<GetAvailableFramePropertyNamesResponse> GetAvailableFramePropertyNames(Empty request, ServerCallContext context)
    {
        // The manager returns names grouped by node type. Each list is wrapped in a
        // FramePropertyNames message because a protobuf map value cannot itself be a repeated
        // field.
        var framePropertyNames = _measurementManager.GetAvailableFramePropertyNames();
        var response = new GetAvailableFramePropertyNamesResponse();
        foreach (var kvp in framePropertyNames)
        {
            var names = new FramePropertyNames();
            names.Names.AddRange(kvp.Value);
            response.FramePropertyNamesByNodeType.Add(kvp.Key, names);
        }
        return Task.FromResult(response);
    }

    public override Task<GetProtocolsInDatabaseFilesResponse> GetProtocolsInDatabaseFiles(GetProtocolsInDatabaseFilesRequest request, ServerCallContext context)
    {
        // The protocols found in the given database files are copied into the repeated response
        // field.
        var protocols = _measurementManager.GetProtocolsInDatabaseFiles(request.Files);
        var response = new GetProtocolsInDatabaseFilesResponse();
        response.Protocols.AddRange(protocols);
        return Task.FromResult(response);
    }
    #endregion

    /// <summary>
    /// The manager returns a success flag and a value as a tuple, and both are copied into the
    /// response whatever the flag says, so a client should read Success before relying on Value.
    /// The null-forgiving operator only silences the compiler's nullable warning and does not
    /// change the value at run time.
    /// </summary>
    public override Task<RunExtensionCommandResponse> RunExtensionCommand(RunExtensionCommandRequest request, ServerCallContext context)
    {
        var (success, value) = _measurementManager.RunExtensionCommand(request.ExtensionNodeId, request.CommandId, request.CommandArgs);
        RunExtensionCommandResponse response = new()
        {
            Success = success,
            Value = value!,
        };
        return Task.FromResult(response);
    }
}
