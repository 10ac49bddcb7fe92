/*
 * Runs database, interpreter and message-filter jobs against the shared test service over its
 * socket. Most tests add a transmit and a receive CAN channel with fresh identifiers, attach a
 * processor after the receive channel, and start the measurement. They then send frames on the
 * transmit channel and read decoded frames for the receive channel through a live-data
 * subscription. Every test ends with Reset in a finally block, which stops any running measurement
 * and deletes the nodes it made. The next test therefore sees the service as it was. Some tests
 * need no channels; Reset skips identifiers the setup does not hold.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.Protos.Status;
using static CanKingService.Tests.Databases.DatabaseTests;

namespace CanKingService.Tests.EndToEnd;

/// <summary>Database, interpreter and filter jobs, called over the socket on the stand-in channels.</summary>
[Collection(ServiceCollection.Name)]
public sealed class DatabaseJobTests(ServiceFixture service)
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own channel identifiers.
    /// </summary>
    private readonly MeasurementService.MeasurementServiceClient _client = new(service.Channel);
    private readonly string _tx = Guid.NewGuid().ToString();
    private readonly string _rx = Guid.NewGuid().ToString();

    private static BaseNodeProperties Node(string id) => new() { Identifier = id, Name = id };

    /// <summary>
    /// The transmit channel takes channel number 0 and the receive channel number 1. Frames sent on
    /// the first are expected back on the second, where processors are attached.
    /// </summary>
    private async Task AddCanChannels()
    {
        foreach (var (id, number) in new[] { (_tx, 0), (_rx, 1) })
        {
            await _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = Service.ServiceHost.CanChannel(id, number) });
        }
    }

    /// <summary>
    /// With the default empty previous node, the processor is added without being placed after a
    /// channel. The signal-encoding test relies on this.
    /// </summary>
    private Task AddProcessor(DataProcessorNodeProperties processor, string previous = "") =>
        _client.AddDataProcessorAsync(new AddOrUpdateDataProcessorRequest { DataProcessor = processor, PreviousNode = previous }).ResponseAsync;

    /// <summary>Stops the measurement and deletes the test's nodes, so the next test finds the service as before.</summary>
    private async Task Reset(params string[] nodes)
    {
        // The setup is read once, before any deletion. Each identifier is deleted as a processor
        // if listed there, else as a source, else skipped. Test nodes come before the two
        // channels, so processors attached to a channel go first.
        if ((await _client.GetOnlineStatusAsync(new Empty())).IsOnline)
        {
            await _client.StopMeasurementAsync(new Empty());
        }
        var setup = await _client.GetSetupAsync(new Empty());
        foreach (var id in nodes.Append(_tx).Append(_rx))
        {
            if (setup.DataProcessors.Any(p => p.BaseNode.Identifier == id))
            {
                await _client.DeleteDataProcessorAsync(new IdentifierRequest { Identifier = id });
            }
            else if (setup.Sources.Any(s => s.BaseNode.Identifier == id))
            {
                await _client.DeleteSourceAsync(new IdentifierRequest { Identifier = id });
            }
        }
    }

    /// <summary>
    /// Subscribes for live data and collects frames until <paramref name="done"/> or a short timeout, running
    /// <paramref name="send"/> again while nothing has come, as the subscription takes hold.
    /// </summary>
    private async Task<List<Kvaser.CanKing.Protos.Frame.Frame>> Live(SubscribeForDataRequest subscription, Func<Task> send, Func<List<Kvaser.CanKing.Protos.Frame.Frame>, bool> done)
    {
        // A unique client name keeps this subscription apart from any other open in the service.
        var client = ServiceFixture.Client("databases-" + Guid.NewGuid().ToString("N"));
        using var call = _client.SubscribeForData(client);
        await call.RequestStream.WriteAsync(subscription);
        var frames = new List<Kvaser.CanKing.Protos.Frame.Frame>();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The send action is passed only while no frame has arrived, so frames are not sent
            // again once data flows. The five-second token bounds the whole collection, not each
            // read.
            while (!done(frames))
            {
                frames.AddRange((await Streams.Next(call.ResponseStream, frames.Count == 0 ? send : null, timeout.Token)).Items);
            }
        }
        catch (RpcException e) when (e.StatusCode == StatusCode.Cancelled)
        {
        }
        finally
        {
            // Unsubscribing and completing the request stream run even after a timeout, so no
            // subscription outlives the test.
            await _client.UnsubscribeFromDataAsync(new Empty(), client);
            await call.RequestStream.CompleteAsync();
        }
        return frames;
    }

    /// <summary>
    /// Each data byte travels as one uint element. The flag chooses a standard or extended
    /// identifier.
    /// </summary>
    private Task Send(string channel, int id, CanFrameFlag kind, params uint[] data) =>
        _client.SendMessageAsync(new SendMessageRequest
        {
            ChannelIdentifier = channel,
            Frame = new WriteFrame { Id = id, Data = { data }, CanFrameFlags = new CanFrameFlags { Flags = { kind } } },
        }).ResponseAsync;

    [Fact]
    public async Task A_databases_node_decodes_live_frames_and_gives_its_frame_definitions()
    {
        var db = Guid.NewGuid().ToString();
        await AddCanChannels();
        try
        {
            // The database node follows the receive channel, so its definitions name that channel
            // as their source.
            await AddProcessor(new DataProcessorNodeProperties
            {
                BaseNode = Node(db),
                DatabasesSettings = new DatabasesSettings { DatabaseFiles = { DataFile("vehicle.dbc") } },
            }, _rx);

            var own = await _client.GetFrameDefinitionsAsync(new IdentifierRequest { Identifier = db });
            var engine = own.Items.Single(d => d.MessageQualifiedName == "vehicle.EngineData");
            Assert.Equal([_rx], engine.SourceIdentifiers);
            Assert.Equal(["Speed", "Temp", "Gear"], engine.Signals.Select(s => s.Name));
            // An empty identifier asks for the definitions of every node. With this the only
            // database node, both lists hold the same messages.
            var all = await _client.GetFrameDefinitionsAsync(new IdentifierRequest());
            Assert.Equal(own.Items.Select(d => d.MessageQualifiedName).Order(), all.Items.Select(d => d.MessageQualifiedName).Order());

            await _client.StartMeasurementAsync(new Empty());
            // Only the Speed signal is subscribed, yet the decoded frame carries all three
            // signals, as the asserts below read Temp and Gear too. Collection stops at the first
            // frame from the receive channel.
            var frames = await Live(new SubscribeForDataRequest { SignalQualifiedNames = { "vehicle.EngineData.Speed" } },
                () => Send(_tx, 0x100, CanFrameFlag.Standard, 0x10, 0x27, 0xF9, 0xC2, 0, 0, 0, 0),
                f => f.Any(x => x.SourceId == _rx));

            var decoded = frames.First(f => f.SourceId == _rx);
            Assert.Equal("EngineData", decoded.MessageName);
            Assert.Equal(1000, decoded.SignalValues.Single(v => v.Name == "Speed").DoubleValue);
            Assert.Equal(-40, decoded.SignalValues.Single(v => v.Name == "Temp").DoubleValue);
            // Gear is read as its text label here, while the next test shows its number 2.
            Assert.Equal("Second", decoded.SignalValues.Single(v => v.Name == "Gear").StringValue);
        }
        finally
        {
            await Reset(db);
        }
    }

    [Fact]
    public async Task Signal_data_decodes_from_and_encodes_into_a_message_of_the_DBC()
    {
        var db = Guid.NewGuid().ToString();
        // No channel or previous node is needed, as decoding and encoding here work from the
        // database alone.
        await AddProcessor(new DataProcessorNodeProperties
        {
            BaseNode = Node(db),
            DatabasesSettings = new DatabasesSettings { DatabaseFiles = { DataFile("vehicle.dbc") } },
        });
        try
        {
            uint[] engineData = [0x10, 0x27, 0xF9, 0xC2, 0, 0, 0, 0];
            var decoded = await _client.GetSignalDataFromMessageDataAsync(new GetSignalDataFromMessageDataRequest { MessageQualifiedName = "vehicle.EngineData", Data = { engineData } });
            Assert.Equal([1000, -40, 2], decoded.SignalValues.Select(v => v.DoubleValue));
            Assert.Equal("vehicle.EngineData.Gear", decoded.SignalValues[2].QualifiedName);

            // Encoding into eight zero bytes must give back the same bytes that decoded to these
            // values. Gear, given by its label "Second", comes back as the number 2.
            var encoded = await _client.SetSignalDataToMessageDataAsync(new SetSignalDataToMessageDataRequest
            {
                MessageQualifiedName = "vehicle.EngineData",
                Data = { new uint[8] },
                SignalValues =
                {
                    new SignalValue { QualifiedName = "vehicle.EngineData.Speed", DoubleValue = 1000 },
                    new SignalValue { QualifiedName = "vehicle.EngineData.Temp", DoubleValue = -40 },
                    new SignalValue { QualifiedName = "vehicle.EngineData.Gear", StringValue = "Second" },
                },
            });
            Assert.Equal(engineData, encoded.Data);
            Assert.Equal(2, encoded.SignalValues[2].DoubleValue);

            // An unknown database prefix gives an empty result, not an error.
            var unknown = await _client.GetSignalDataFromMessageDataAsync(new GetSignalDataFromMessageDataRequest { MessageQualifiedName = "other.EngineData", Data = { engineData } });
            Assert.Empty(unknown.SignalValues);
        }
        finally
        {
            await Reset(db);
        }
    }

    [Fact]
    public async Task Database_files_give_their_protocols_and_an_LDF_its_schedule_tables()
    {
        var protocols = await _client.GetProtocolsInDatabaseFilesAsync(new GetProtocolsInDatabaseFilesRequest { Files = { DataFile("vehicle.dbc"), DataFile("seats.ldf") } });
        // Sorting makes the check independent of the order in which the files are read. Schedule
        // tables, in contrast, keep the order in which the LDF lists them.
        Assert.Equal(["CAN", "LIN"], protocols.Protocols.Order());

        var tables = await _client.GetScheduleTablesFromDatabaseFilesAsync(new GetScheduleTablesFromDatabaseFilesRequest { Files = { DataFile("seats.ldf") } });
        Assert.Equal(["Normal", "Fast"], tables.Tables.Select(t => t.Name));
        var normal = tables.Tables[0];
        Assert.Equal(["seats.SeatControl", "seats.SeatStatus"], normal.Entries.Select(e => e.MessageQualifiedName));
        Assert.Equal([10, 20.5], normal.Entries.Select(e => e.Delay));
    }

    [Fact]
    public async Task A_LIN_master_runs_a_schedule_table_of_the_LDF()
    {
        var (master, slave) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        // Both LIN channels use the same LDF. Only the master is given the Normal schedule table,
        // which it runs once the measurement starts.
        foreach (var (id, number, isMaster) in new[] { (master, 2, true), (slave, 3, false) })
        {
            var lin = new LinChannelConfiguration { BitRate = 19200, MasterMode = isMaster, ProtocolVersion = "2.1", DatabaseFile = DataFile("seats.ldf") };
            if (isMaster)
            {
                lin.ScheduleTable = "Normal";
            }
            await _client.AddSourceAsync(new AddOrUpdateSourceRequest
            {
                Source = new SourceNodeProperties { BaseNode = Node(id), ChannelSettings = new ChannelSettings { ChannelNumber = number, LinConfiguration = lin } },
            });
        }
        try
        {
            await _client.StartMeasurementAsync(new Empty());
            foreach (var (id, data) in new[] { (0x10, new uint[] { 0x15 }), (0x21, new uint[] { 100, 0x34, 0x12 }) })
            {
                // The slave's responses to identifiers 0x10 and 0x21 are set after the start.
                // Frames before the first SeatStatus may lack them, hence the Answered filter.
                await _client.UpdateLinMessageAsync(new UpdateLinMessageRequest
                {
                    ChannelIdentifier = slave,
                    Frame = new WriteFrame { Id = id, Data = { data }, LinFrameFlags = new LinFrameFlags() },
                });
            }
            // Frames from the first answered SeatStatus on, when both responses are set.
            static List<Kvaser.CanKing.Protos.Frame.Frame> Answered(List<Kvaser.CanKing.Protos.Frame.Frame> f, string master) =>
                [.. f.Where(x => x.SourceId == master).SkipWhile(x => x.MessageName != "SeatStatus")];
            // No send action is needed, since the master's schedule produces the traffic. Six
            // answered frames cover three rounds of the two-frame table.
            var frames = await Live(new SubscribeForDataRequest { SignalQualifiedNames = { "seats.SeatControl.Heater", "seats.SeatStatus.SeatPos" } },
                () => Task.CompletedTask,
                f => Answered(f, master).Count >= 6);

            var fromMaster = Answered(frames, master);
            Assert.True(fromMaster.Count >= 6);
            // The table alternates its two frames, each with the slave's response decoded by the LDF.
            Assert.All(fromMaster.Zip(fromMaster.Skip(1)), p => Assert.NotEqual(p.First.MessageName, p.Second.MessageName));
            Assert.Equal("Low", fromMaster.First(f => f.MessageName == "SeatControl").SignalValues.Single(v => v.Name == "Heater").StringValue);
            Assert.Equal(50, fromMaster.First(f => f.MessageName == "SeatStatus").SignalValues.Single(v => v.Name == "SeatPos").DoubleValue);
        }
        finally
        {
            await Reset(master, slave);
        }
    }

    /// <summary>
    /// Builds a live-data filter entry that selects one frame identifier from one source.
    /// </summary>
    private static FixedPosFrameIdentifier Id(int id, string source) => new() { Id = id, SourceId = source };

    [Fact]
    public async Task A_J1939_interpreter_marks_the_packets_of_a_multi_packet_transfer_in_live_data()
    {
        var j1939 = Guid.NewGuid().ToString();
        await AddCanChannels();
        try
        {
            await AddProcessor(new DataProcessorNodeProperties { BaseNode = Node(j1939), InterpreterSettings = new InterpreterSettings { J1939Settings = new() } }, _rx);
            await _client.StartMeasurementAsync(new Empty());
            // A broadcast announce (TP.CM BAM) of 20 bytes of PGN 0xFEEC from address 0, then its three data packets.
            var frames = await Live(new SubscribeForDataRequest { FrameIds = { Id(0x1CECFF00, _rx), Id(0x1CEBFF00, _rx) } },
                async () =>
                {
                    // Under J1939 the identifier 0x1CECFF00 carries PGN 0xEC00 (60416),
                    // destination 0xFF and source 0x00. The data packets on 0x1CEBFF00 carry PGN
                    // 0xEB00 (60160) and begin with sequence numbers 1 to 3.
                    await Send(_tx, 0x1CECFF00, CanFrameFlag.Extended, 0x20, 20, 0, 3, 0xFF, 0xEC, 0xFE, 0);
                    for (uint n = 1; n <= 3; n++)
                    {
                        await Send(_tx, 0x1CEBFF00, CanFrameFlag.Extended, n, 1, 2, 3, 4, 5, 6, 7);
                    }
                },
                f => f.Any(x => x.Id == 0x1CEBFF00));

            var transfer = frames.Where(f => f.SourceId == _rx).ToList();
            // Both the announce and the data packets must come through the interpreter on the
            // receive channel. Each must carry the PGN, destination 255 and source 0 taken from
            // its identifier.
            Assert.Equal([0x1CEBFF00, 0x1CECFF00], transfer.Select(f => f.Id).Distinct().Order());
            Assert.All(transfer, f =>
            {
                Assert.Equal(f.Id == 0x1CECFF00 ? 60416 : 60160, f.Properties["J1939.PGN"].DoubleValue);
                Assert.Equal((255, 0), (f.Properties["J1939.Destination"].DoubleValue, f.Properties["J1939.Source"].DoubleValue));
            });
        }
        finally
        {
            await Reset(j1939);
        }
    }

    [Fact]
    public async Task A_CAN_message_filter_passes_or_blocks_frames_by_its_settings()
    {
        var filter = Guid.NewGuid().ToString();
        await AddCanChannels();
        try
        {
            // The filter sits after the receive channel. The loop's first pass uses NotMatch with
            // the range 0x100 to 0x1FF. There the in-range 0x1FF passes and 0x300 is blocked. The
            // second pass uses Match, where the in-range 0x100 is blocked and 0x300 passes.
            await AddProcessor(new DataProcessorNodeProperties { BaseNode = Node(filter), CanMessageFilterSettings = new() { FilterType = CanMessageFilterType.NotMatch, StdCanIds = "0x100-0x1FF" } }, _rx);
            foreach (var (blocked, passed) in new[] { (0x300, 0x1FF), (0x100, 0x300) })
            {
                // Each pass starts the measurement here. The previous pass stopped it before
                // updating the filter.
                await _client.StartMeasurementAsync(new Empty());
                var frames = await Live(new SubscribeForDataRequest { FrameIds = { Id(blocked, _rx), Id(passed, _rx) } },
                    async () =>
                    {
                        await Send(_tx, blocked, CanFrameFlag.Standard, 1);
                        await Send(_tx, passed, CanFrameFlag.Standard, 2);
                    },
                    f => f.Any(x => x.SourceId == _rx));
                // Only frames from the receive channel count; frames seen on the transmit channel
                // are ignored.
                Assert.Equal([passed], frames.Where(f => f.SourceId == _rx).Select(f => f.Id));

                // Then the same ids are blocked instead.
                await _client.StopMeasurementAsync(new Empty());
                // The node's current properties are read back and changed in place, so the update
                // keeps its other settings.
                var properties = (await _client.GetDataProcessorAsync(new IdentifierRequest { Identifier = filter })).DataProcessor;
                properties.CanMessageFilterSettings.FilterType = CanMessageFilterType.Match;
                await _client.UpdateDataProcessorAsync(new AddOrUpdateDataProcessorRequest { DataProcessor = properties });
            }
        }
        finally
        {
            await Reset(filter);
        }
    }

    [Fact]
    public async Task A_missing_or_broken_database_file_gives_the_errors_of_the_code()
    {
        var db = Guid.NewGuid().ToString();
        var client = ServiceFixture.Client("databases-" + db);
        using var status = _client.SubscribeForStatus(new Empty(), client);
        try
        {
            // Adding the node with a missing file is not refused. Only the later updates are
            // expected to fail with InvalidArgument.
            await AddProcessor(new DataProcessorNodeProperties { BaseNode = Node(db), DatabasesSettings = new DatabasesSettings { DatabaseFiles = { DataFile("missing.dbc") } } });
            // Each refused update sets the node's error, which the status stream reports when it changes.
            // A privileged caller's files under the temp folder are read in place, so the missing file
            // lies outside it, wherever the tests run.
            string[] files = [DataFile("broken.dbc"), Path.Combine("/", "ck-" + db, "missing2.dbc")];
            // Each error matches the file at the same index. Updates alternate between the two
            // files, so the node's error changes each time and the status stream, which reports
            // changes, sends a new report.
            string[] errors = ["Could not open the file " + files[0] + ".", "The file was not found."];
            var updates = 0;
            async Task Update()
            {
                var update = new DataProcessorNodeProperties { BaseNode = Node(db), DatabasesSettings = new DatabasesSettings { DatabaseFiles = { files[updates++ % 2] } } };
                var refused = await Assert.ThrowsAsync<RpcException>(() => _client.UpdateDataProcessorAsync(new AddOrUpdateDataProcessorRequest { DataProcessor = update }).ResponseAsync);
                Assert.Equal(StatusCode.InvalidArgument, refused.StatusCode);
            }
            // A null error accepts any status of the node, which is enough to show the stream has
            // taken hold.
            bool Reports(NodeStatuses s, string? error) => s.Items.Any(i => i.NodeId == db && (error is null || i.ErrorStatus?.Errors == error));

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Updates go on until the stream has taken hold; then each one is awaited.
            while (!Reports(await Streams.Next(status.ResponseStream, Update, timeout.Token), null))
            {
            }
            for (var i = 0; i < 2; i++)
            {
                // The error is chosen before Update increments the counter, so it matches the file
                // that update sends. If updates is 3, error[1] pairs with files[1]. Two rounds
                // cover both errors whatever the counter was after the warm-up loop.
                var error = errors[updates % 2];
                await Update();
                while (!Reports(await Streams.Next(status.ResponseStream, null, timeout.Token), error))
                {
                }
            }

            // A missing file among others is passed over, so only the DBC's protocol comes back.
            var protocols = await _client.GetProtocolsInDatabaseFilesAsync(new GetProtocolsInDatabaseFilesRequest { Files = { files[1], DataFile("vehicle.dbc") } });
            Assert.Equal(["CAN"], protocols.Protocols);
            // Asking for schedule tables from the missing file alone fails with Internal, and the
            // detail names the file.
            var tables = await Assert.ThrowsAsync<RpcException>(() => _client.GetScheduleTablesFromDatabaseFilesAsync(new GetScheduleTablesFromDatabaseFilesRequest { Files = { files[1] } }).ResponseAsync);
            Assert.Equal(StatusCode.Internal, tables.StatusCode);
            Assert.Contains("missing2.dbc", tables.Status.Detail);
        }
        finally
        {
            // The status subscription is closed before Reset deletes the node.
            await _client.UnsubscribeFromStatusAsync(new Empty(), client);
            await Reset(db);
        }
    }
}
