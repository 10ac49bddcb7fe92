/*
 * End-to-end tests that drive a running measurement service over gRPC, using two CAN channels
 * where "c0" sends and "c1" receives. Most tests run inside WithPair, which adds both channels and
 * afterwards stops the service and deletes every processor and source. Frames sent on c0 are
 * checked in the frame history, through live data, status and event subscriptions, and through the
 * stream buffer's time-range, envelope and property-name queries. Poll and the Streams helpers
 * retry reads, because frames and status updates arrive some time after the call that caused them.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.Protos.Status;

namespace CanKingService.Tests.EndToEnd;

/// <summary>Running a measurement on the CAN FD pair (channel 0 sends, channel 1 receives) and its live streams.</summary>
[Collection(ServiceCollection.Name)]
public sealed class RunTests(ServiceFixture service)
{
    private readonly MeasurementService.MeasurementServiceClient _client = new(service.Channel);

    /// <summary>
    /// Builds a standard-id frame with one uint per data byte; with no data arguments, as in
    /// CanFrame(0x201), the frame has no data bytes.
    /// </summary>
    internal static WriteFrame CanFrame(int id, params uint[] data) => new()
    {
        Id = id,
        Data = { data },
        CanFrameFlags = new CanFrameFlags { Flags = { CanFrameFlag.Standard } },
    };

    /// <summary>
    /// Single throws unless exactly one target is both read-only and named "Stream", so a second
    /// such target also fails the lookup.
    /// </summary>
    private async Task<string> StreamId() =>
        (await _client.GetSetupAsync(new Empty())).Targets.Single(t => t.BaseNode.ReadOnlyProperties && t.BaseNode.Name == "Stream").BaseNode.Identifier;

    /// <summary>Adds the pair as "c0" and "c1", runs <paramref name="body"/> and leaves the service stopped and empty.</summary>
    private async Task WithPair(Func<Task> body)
    {
        // If either add fails, the exception is thrown before the try block, so the cleanup below
        // does not run.
        await _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = SetupTests.CanSource("c0", 0) });
        await _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = SetupTests.CanSource("c1", 1) });
        try
        {
            await body();
        }
        finally
        {
            // Stop is only called while online, because stopping a stopped measurement fails with
            // FailedPrecondition, as the first test shows.
            if ((await _client.GetOnlineStatusAsync(new Empty())).IsOnline)
            {
                await _client.StopMeasurementAsync(new Empty());
            }
            // The setup is read once after stopping, so every processor and source it lists is
            // deleted, including nodes a test body added such as "db" or "j1939"; processors go
            // before sources.
            var setup = await _client.GetSetupAsync(new Empty());
            foreach (var processor in setup.DataProcessors)
            {
                await _client.DeleteDataProcessorAsync(new IdentifierRequest { Identifier = processor.BaseNode.Identifier });
            }
            foreach (var source in setup.Sources)
            {
                await _client.DeleteSourceAsync(new IdentifierRequest { Identifier = source.BaseNode.Identifier });
            }
        }
    }

    /// <summary>Adds a databases node "db" with vehicle.dbc after "c1".</summary>
    private Task AddVehicleDatabaseAsync() => _client.AddDataProcessorAsync(new AddOrUpdateDataProcessorRequest
    {
        DataProcessor = new DataProcessorNodeProperties
        {
            BaseNode = new BaseNodeProperties { Identifier = "db", Name = "db" },
            DatabasesSettings = new DatabasesSettings { DatabaseFiles = { Databases.DatabaseTests.DataFile("vehicle.dbc") } },
        },
        PreviousNode = "c1",
    }).ResponseAsync;

    /// <summary>
    /// Reads until done returns true or five seconds have passed, waiting 20 ms between reads. It
    /// returns the last value either way, so a timeout shows up as a failed assertion in the caller
    /// rather than as an exception.
    /// </summary>
    private static async Task<T> Poll<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            var value = await read();
            if (done(value) || DateTime.UtcNow > deadline)
            {
                return value;
            }
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Asks for up to 1000 frames before the largest possible timestamp, which is the whole
    /// history, and flattens the streamed batches into one array.
    /// </summary>
    private async Task<Frame[]> History() =>
        (await _client.GetDataFramesBeforeTimestamp(new GetDataFramesBeforeTimestampRequest { TimestampUs = ulong.MaxValue, MaxCount = 1000 })
            .ResponseStream.ReadAllAsync().ToListAsync()).SelectMany(f => f.Items).ToArray();

    [Fact]
    public Task A_measurement_starts_with_the_channels_on_bus_and_stops() => WithPair(async () =>
    {
        var before = await _client.GetOnlineStatusAsync(new Empty());
        Assert.False(before.IsOnline);

        await _client.StartMeasurementAsync(new Empty());
        var online = await _client.GetOnlineStatusAsync(new Empty());
        // Each start raises OnlineCounter by one; stopping leaves it unchanged, as checked below.
        Assert.Equal((true, before.OnlineCounter + 1), (online.IsOnline, online.OnlineCounter));
        var twice = await Assert.ThrowsAsync<RpcException>(() => _client.StartMeasurementAsync(new Empty()).ResponseAsync);
        Assert.Equal(StatusCode.FailedPrecondition, twice.StatusCode);

        await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = "c0", Frame = CanFrame(0x123, 1, 2, 3) });
        // Waits for the frame on c1 and for any transmit frame, so both assertions below see their
        // frames or fail after the poll's deadline.
        var frames = await Poll(History, f => f.Any(x => x.SourceId == "c1") && f.Any(x => x.Tx));
        // The receiver sees the frame with Tx false and the same three data bytes, while the
        // sender's own copy is recorded with Tx true.
        Assert.Contains(frames, f => (f.SourceId, f.Id, f.Tx) == ("c1", 0x123, false) && f.Data.SequenceEqual<uint>([1, 2, 3]));
        Assert.Contains(frames, f => (f.SourceId, f.Id, f.Tx) == ("c0", 0x123, true));

        await _client.StopMeasurementAsync(new Empty());
        var stopped = await _client.GetOnlineStatusAsync(new Empty());
        Assert.Equal((false, online.OnlineCounter), (stopped.IsOnline, stopped.OnlineCounter));
        var stopTwice = await Assert.ThrowsAsync<RpcException>(() => _client.StopMeasurementAsync(new Empty()).ResponseAsync);
        Assert.Equal(StatusCode.FailedPrecondition, stopTwice.StatusCode);
    });
    [Fact]
    public Task One_channel_is_stopped_and_started_while_running() => WithPair(async () =>
    {
        await _client.StartMeasurementAsync(new Empty());
        // Only c1 goes off bus; the measurement and c0 keep running, so c0 can still send while c1
        // is stopped.
        await _client.StopChannelAsync(new IdentifierRequest { Identifier = "c1" });
        await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = "c0", Frame = CanFrame(0x201) });
        await _client.StartChannelAsync(new IdentifierRequest { Identifier = "c1" });
        await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = "c0", Frame = CanFrame(0x202) });
        // Polls until any c1 frame appears, then keeps only c1's ids. Had 0x201 arrived, it would
        // come first and the equality would fail.
        var received = (await Poll(History, f => f.Any(x => x.SourceId == "c1"))).Where(f => f.SourceId == "c1").Select(f => f.Id);
        // Off bus, channel 1 missed the first frame.
        Assert.Equal([0x202], received);
        // An unknown channel id gives InvalidArgument, not NotFound.
        var unknown = await Assert.ThrowsAsync<RpcException>(() => _client.StopChannelAsync(new IdentifierRequest { Identifier = "nope" }).ResponseAsync);
        Assert.Equal(StatusCode.InvalidArgument, unknown.StatusCode);
    });

    [Fact]
    public async Task Events_reach_each_subscribed_client_until_it_unsubscribes()
    {
        // The client name sent in the call headers identifies each subscriber; the service keys
        // subscriptions by that name.
        using var a = _client.SubscribeForEvents(new Empty(), ServiceFixture.Client("events-a"));
        using var b = _client.SubscribeForEvents(new Empty(), ServiceFixture.Client("events-b"));
        // An empty setup set again changes nothing but is announced; it shows both subscriptions are in place.
        Func<Task> poke = () => _client.SetSetupAsync(new SetMeasurementSetupRequest { Setup = new MeasurementSetup() }).ResponseAsync;
        await Streams.Receive(a.ResponseStream, e => e.EventType == MeasurementEvent.SetupChanged, poke);
        await Streams.Receive(b.ResponseStream, e => e.EventType == MeasurementEvent.SetupChanged, poke);
        // A second subscription under "events-a" fails on its first read; the token cancels the
        // wait after five seconds in case no error comes.
        using var again = _client.SubscribeForEvents(new Empty(), ServiceFixture.Client("events-a"));
        var duplicate = await Assert.ThrowsAsync<RpcException>(() => again.ResponseStream.MoveNext(new CancellationTokenSource(5000).Token));
        Assert.Equal(StatusCode.FailedPrecondition, duplicate.StatusCode);

        await WithPair(async () =>
        {
            // The pair's second AddSource gives the first setup with two sources, so this skips
            // the event from adding c0 alone.
            Func<MeasurementEventArgs, bool> pairAdded = e => e.EventType == MeasurementEvent.SetupChanged && e.MeasurementSetup.Sources.Count == 2;
            await Streams.Receive(a.ResponseStream, pairAdded);
            await Streams.Receive(b.ResponseStream, pairAdded);
            // After unsubscribing, b's stream must end; from here on, events reach a only.
            await _client.UnsubscribeFromEventsAsync(new Empty(), ServiceFixture.Client("events-b"));
            await Streams.Ends(b.ResponseStream);

            await _client.StartMeasurementAsync(new Empty());
            var started = await Streams.Receive(a.ResponseStream, e => e.EventType == MeasurementEvent.OnlineStatus);
            Assert.True(started.OnlineStatus.IsOnline);
            await _client.StopMeasurementAsync(new Empty());
            var stopped = await Streams.Receive(a.ResponseStream, e => e.EventType == MeasurementEvent.OnlineStatus);
            // Stopping reports offline with the same counter that the start reported.
            Assert.Equal((false, started.OnlineStatus.OnlineCounter), (stopped.OnlineStatus.IsOnline, stopped.OnlineStatus.OnlineCounter));
        });
        // WithPair's cleanup has also sent setup events to a; they are not read before a's stream
        // is expected to end.
        await _client.UnsubscribeFromEventsAsync(new Empty(), ServiceFixture.Client("events-a"));
        await Streams.Ends(a.ResponseStream);
    }

    [Fact]
    public Task Live_data_follows_the_frames_and_signals_the_client_asks_for() => WithPair(async () =>
    {
        // The databases node decodes "vehicle.EngineData" so that a signal subscription can be
        // served later in this test.
        await AddVehicleDatabaseAsync();
        await _client.StartMeasurementAsync(new Empty());
        var headers = ServiceFixture.Client("data");
        using var call = _client.SubscribeForData(headers);
        // The first request filters by frame: id 0x123 as received on c1, which excludes c0's
        // transmit copy and id 0x124.
        await call.RequestStream.WriteAsync(new SubscribeForDataRequest { FrameIds = { new FixedPosFrameIdentifier { Id = 0x123, SourceId = "c1" } } });

        // Frames flow until the subscription is in place; only the subscribed one comes back.
        var frames = await Streams.Receive(call.ResponseStream, _ => true, () => _client.SendMessagesAsync(new SendMessagesRequest { ChannelIdentifier = "c0", Frames = { CanFrame(0x124), CanFrame(0x123, 9) } }).ResponseAsync);
        // Every item in the batch must be the received 0x123; a batch that also held 0x124 or a Tx
        // copy would fail.
        Assert.All(frames.Items, f => Assert.Equal((0x123, "c1", false), (f.Id, f.SourceId, f.Tx)));

        // A new request replaces the subscription: now a signal, decoded by the databases node.
        await call.RequestStream.WriteAsync(new SubscribeForDataRequest { SignalQualifiedNames = { "vehicle.EngineData.Speed" } });
        // Both frames are sent again until a batch carrying 0x100 arrives; 0x123 is sent alongside
        // to show the old frame filter no longer applies.
        frames = await Streams.Receive(call.ResponseStream, f => f.Items.Any(x => x.Id == 0x100), () => _client.SendMessagesAsync(new SendMessagesRequest { ChannelIdentifier = "c0", Frames = { CanFrame(0x123, 1), CanFrame(0x100, 0xE8, 0x03, 0, 0, 0, 0, 0, 0) } }).ResponseAsync);
        // The value is rounded to three decimals before it is compared with 100.0. Every item must
        // be 0x100, so any 0x123 left in the batch fails the test.
        Assert.All(frames.Items, frame => Assert.Equal((0x100, 100.0), (frame.Id, Math.Round(frame.SignalValues.Single(v => v.QualifiedName == "vehicle.EngineData.Speed").DoubleValue, 3))));

        await _client.UnsubscribeFromDataAsync(new Empty(), headers);
        await Streams.Ends(call.ResponseStream);
    });

    [Fact]
    public Task Node_status_gives_bus_statistics_and_states_and_ClearStatus_resets_the_counters() => WithPair(async () =>
    {
        var headers = ServiceFixture.Client("status");
        // Subscribing before the start lets the stream report the channels as they go on bus.
        using var call = _client.SubscribeForStatus(new Empty(), headers);
        await _client.StartMeasurementAsync(new Empty());
        Func<Task> send = () => _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = "c0", Frame = CanFrame(0x300) }).ResponseAsync;
        // A null BusStatus makes the comparison false, so items without bus statistics never
        // match.
        Func<NodeStatuses, bool> c1Counted = s => s.Items.Any(i => i.NodeId == "c1" && i.BusStatus?.RxMessageCounter > 0);

        // The last c1 item in the batch is used, since one batch may hold several entries for the
        // same node.
        var status = (await Streams.Receive(call.ResponseStream, c1Counted, send)).Items.Last(i => i.NodeId == "c1");
        // The channel's transmitter shares its id, so the merged status may carry either name.
        Assert.Equal((StatusLevel.Ok, "c1"), (status.BusStatus.BusOnStatus, status.NodeName[..2]));
        // The sender's statistics may arrive in a later batch than the receiver's, so a separate
        // wait with resends is needed.
        var sender = await Streams.Receive(call.ResponseStream, s => s.Items.Any(i => i.NodeId == "c0" && i.BusStatus?.TxMessageCounter > 0), send);
        Assert.NotNull(sender);

        await _client.ClearStatusAsync(new IdentifierRequest { Identifier = "c1" });
        // No frames are sent here, so the counter stays at zero once it is cleared.
        var cleared = await Streams.Receive(call.ResponseStream, s => s.Items.Any(i => i.NodeId == "c1" && i.BusStatus?.RxMessageCounter == 0));
        Assert.NotNull(cleared);
        var unknown = await Assert.ThrowsAsync<RpcException>(() => _client.ClearStatusAsync(new IdentifierRequest { Identifier = "nope" }).ResponseAsync);
        Assert.Equal(StatusCode.InvalidArgument, unknown.StatusCode);

        await _client.UnsubscribeFromStatusAsync(new Empty(), headers);
        await Streams.Ends(call.ResponseStream);
    });

    [Fact]
    public Task The_stream_buffer_gives_past_frames_envelopes_and_property_names() => WithPair(async () =>
    {
        await AddVehicleDatabaseAsync();
        // The interpreter is added without a PreviousNode. This test only needs its node type to
        // appear in the property names.
        await _client.AddDataProcessorAsync(new AddOrUpdateDataProcessorRequest
        {
            DataProcessor = new DataProcessorNodeProperties
            {
                BaseNode = new BaseNodeProperties { Identifier = "j1939", Name = "j1939" },
                InterpreterSettings = new InterpreterSettings { J1939Settings = new J1939InterpreterSettings() },
            },
        });
        // Names are keyed by node type; the indexer throws if "J1939 Interpreter" has no entry.
        var names = (await _client.GetAvailableFramePropertyNamesAsync(new Empty())).FramePropertyNamesByNodeType;
        Assert.NotEmpty(names["J1939 Interpreter"].Names);

        await _client.StartMeasurementAsync(new Empty());
        // Envelopes are kept for what a client watches.
        var headers = ServiceFixture.Client("envelopes");
        using var call = _client.SubscribeForData(headers);
        await call.RequestStream.WriteAsync(new SubscribeForDataRequest { SignalQualifiedNames = { "vehicle.EngineData.Speed" } });
        // Speed 0 until the subscription shows, then 1 to 5 km/h.
        await Streams.Receive(call.ResponseStream, f => f.Items.Any(x => x.Id == 0x100), () =>
            _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = "c0", Frame = CanFrame(0x100, 0, 0, 0, 0, 0, 0, 0, 0) }).ResponseAsync);
        // Raw first bytes 10 to 50 in steps of ten give five frames, on top of the zero frames
        // sent while waiting for the subscription.
        for (var speed = 10u; speed <= 50; speed += 10)
        {
            await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = "c0", Frame = CanFrame(0x100, speed, 0, 0, 0, 0, 0, 0, 0) });
        }
        // Frame 0x101 is sent last as a marker: once c1 has received it, the earlier frames are
        // also in history.
        await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = "c0", Frame = CanFrame(0x101) });
        var all = await Poll(History, f => f.Any(x => x.Id == 0x101 && !x.Tx));

        // Takes the last item of the history as the latest frame and asks for the two frames
        // strictly before its timestamp.
        var last = all[^1];
        var before = (await _client.GetDataFramesBeforeTimestamp(new GetDataFramesBeforeTimestampRequest { TimestampUs = last.TimeUs, MaxCount = 2 })
            .ResponseStream.ReadAllAsync().ToListAsync()).SelectMany(f => f.Items).ToArray();
        Assert.Equal(2, before.Length);
        Assert.All(before, f => Assert.True(f.TimeUs < last.TimeUs));

        // Selects frames by message name rather than id, so matching depends on the databases
        // node.
        var engine = new FixedPosFrameIdentifier { SourceId = "c1", MessageQualifiedName = "vehicle.EngineData" };
        var between = (await _client.GetDataFramesBetweenTimestamps(new GetDataFramesBetweenTimestampsRequest { StartTimestampUs = 0, EndTimestampUs = ulong.MaxValue, FrameIds = { engine } })
            .ResponseStream.ReadAllAsync().ToListAsync()).SelectMany(f => f.Items).ToArray();
        // The count must equal every 0x100 frame received on c1, including zero frames sent before
        // the subscription took hold.
        Assert.Equal(all.Count(f => f.SourceId == "c1" && f.Id == 0x100), between.Length);
        Assert.All(between, f => Assert.Equal("vehicle.EngineData", f.MatchedMessageQualifiedName));

        var request = new GetFrameEnvelopesRequest { StartTimestampUs = 0, EndTimestampUs = ulong.MaxValue, ViewWidthPx = 100, FrameIds = { engine } };
        // Without signal names, one envelope per matched frame comes back, holding an envelope for
        // each of its signals.
        var perFrame = (await _client.GetFrameEnvelopes(request).ResponseStream.ReadAllAsync().ToListAsync()).SelectMany(r => r.Envelopes).Single();
        var speedEnvelope = perFrame.SignalEnvelopes.Single(e => e.SignalQualifiedName == "vehicle.EngineData.Speed");
        // The minimum 0 comes from the zero frames and the maximum 5 from the raw value 50.
        Assert.Equal((0.0, 5.0), (speedEnvelope.MinValues.Min(), speedEnvelope.MaxValues.Max()));
        // The same request, now naming the signal, returns the envelope under SignalEnvelopes
        // instead of per frame.
        request.SignalQualifiedNames.Add("vehicle.EngineData.Speed");
        var perSignal = (await _client.GetFrameEnvelopes(request).ResponseStream.ReadAllAsync().ToListAsync()).SelectMany(r => r.SignalEnvelopes).Single();
        Assert.Equal((0.0, 5.0), (perSignal.MinValues.Min(), perSignal.MaxValues.Max()));

        // Unsubscribing ends the data stream before WithPair stops the measurement and removes the
        // nodes.
        await _client.UnsubscribeFromDataAsync(new Empty(), headers);
        await Streams.Ends(call.ResponseStream);
    });
}
