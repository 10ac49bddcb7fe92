using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.Device;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.Tests.EndToEnd;

/// <summary>Editing the measurement setup over the socket.</summary>
[Collection(ServiceCollection.Name)]
public sealed class SetupTests(ServiceFixture service)
{
    /// <summary>
    /// Both clients use the fixture's socket channel, so no API key is sent.
    /// </summary>
    private readonly MeasurementService.MeasurementServiceClient _client = new(service.Channel);
    private readonly DeviceService.DeviceServiceClient _devices = new(service.Channel);

    /// <summary>
    /// Builds a CAN FD source with 500 kbit/s arbitration by default and a 2 Mbit/s data phase.
    /// Being internal and static, it can be called from other test classes.
    /// </summary>
    internal static SourceNodeProperties CanSource(string id, int channel, int bitRate = 500000) => new()
    {
        BaseNode = new BaseNodeProperties { Identifier = id, Name = id },
        ChannelSettings = new ChannelSettings
        {
            ChannelNumber = channel,
            CanConfiguration = new CanChannelConfiguration { CanMode = CanMode.CanFd, BusParamsBitRate = bitRate, BusParamsBitRateFd = 2000000 },
        },
    };

    /// <summary>
    /// Builds a LIN source at 19200 bit/s; master picks master or slave mode.
    /// </summary>
    private static SourceNodeProperties LinSource(string id, int channel, bool master) => new()
    {
        BaseNode = new BaseNodeProperties { Identifier = id, Name = id },
        ChannelSettings = new ChannelSettings
        {
            ChannelNumber = channel,
            LinConfiguration = new LinChannelConfiguration { BitRate = 19200, MasterMode = master },
        },
    };

    /// <summary>
    /// The lambda makes the call happen inside ThrowsAsync. The error must be an RpcException with
    /// exactly this status, and it is returned for further checks.
    /// </summary>
    private async Task<RpcException> Refused(StatusCode code, Func<Task> call)
    {
        var error = await Assert.ThrowsAsync<RpcException>(call);
        Assert.Equal(code, error.StatusCode);
        return error;
    }

    /// <summary>
    /// Reads the setup once, then deletes from that snapshot every source, every data processor and
    /// each target not marked ReadOnlyProperties. Read-only targets stay, which is why later checks
    /// still find a target after clearing.
    /// </summary>
    private async Task Clear()
    {
        var setup = await _client.GetSetupAsync(new Empty());
        foreach (var source in setup.Sources)
        {
            await _client.DeleteSourceAsync(new IdentifierRequest { Identifier = source.BaseNode.Identifier });
        }
        foreach (var processor in setup.DataProcessors)
        {
            await _client.DeleteDataProcessorAsync(new IdentifierRequest { Identifier = processor.BaseNode.Identifier });
        }
        foreach (var target in setup.Targets.Where(t => !t.BaseNode.ReadOnlyProperties))
        {
            await _client.DeleteTargetAsync(new IdentifierRequest { Identifier = target.BaseNode.Identifier });
        }
    }

    [Fact]
    public async Task All_connected_channels_are_added_with_the_given_configuration()
    {
        // The finally block restores the channels file and clears the setup even if an assertion
        // fails, because other tests expect the initial channel set.
        try
        {
            // Adds one source per connected channel, each with this configuration.
            await _client.AddAllConnectedCanChannelsAsync(new AddAllConnectedCanChannelsRequest
            {
                Configuration = new CanChannelConfiguration { CanMode = CanMode.CanFd, BusParamsBitRate = 250000, BusParamsBitRateFd = 1000000 },
            });
            var setup = await _client.GetSetupAsync(new Empty());
            // With the initial channels file, all four channels 0–3 take CAN and come back in
            // channel order.
            Assert.Equal([0, 1, 2, 3], setup.Sources.Select(s => s.ChannelSettings.ChannelNumber));
            Assert.All(setup.Sources, s => Assert.Equal((CanMode.CanFd, 250000, 1000000),
                (s.ChannelSettings.CanConfiguration.CanMode, s.ChannelSettings.CanConfiguration.BusParamsBitRate, s.ChannelSettings.CanConfiguration.BusParamsBitRateFd)));
            // Each CAN channel gets its transmitter as a target.
            Assert.Equal(4, setup.Targets.Count(t => setup.Sources.Any(s => s.BaseNode.Identifier == t.BaseNode.Identifier)));
            await Clear();

            // Only channels 2 and 3, on the device whose protocols include LIN, become LIN
            // sources.
            await _client.AddAllConnectedLinChannelsAsync(new AddAllConnectedLinChannelsRequest
            {
                Configuration = new LinChannelConfiguration { BitRate = 19200, MasterMode = true },
            });
            setup = await _client.GetSetupAsync(new Empty());
            Assert.Equal([2, 3], setup.Sources.Select(s => s.ChannelSettings.ChannelNumber));
            Assert.All(setup.Sources, s => Assert.Equal((19200, true), (s.ChannelSettings.LinConfiguration.BitRate, s.ChannelSettings.LinConfiguration.MasterMode)));
            // Channels already in use are not added again.
            await _client.AddAllConnectedCanChannelsAsync(new AddAllConnectedCanChannelsRequest { Configuration = new CanChannelConfiguration { CanMode = CanMode.Can, BusParamsBitRate = 500000 } });
            // LIN already holds 2 and 3, so the CAN call adds only 0 and 1. The tuple's flag marks
            // LIN sources: (0,false), (1,false), (2,true), (3,true).
            setup = await _client.GetSetupAsync(new Empty());
            Assert.Equal([(0, false), (1, false), (2, true), (3, true)], setup.Sources.Select(s => (s.ChannelSettings.ChannelNumber, s.ChannelSettings.LinConfiguration != null)));
            await Clear();

            // Channels of different clocks (16 and 80 MHz) each get timings of their own clock.
            File.WriteAllText(service.ChannelsFile, "cx@0");
            await _devices.GetDevicesAsync(new GetDevicesRequest());
            // The sample point of 75 is given along with the bit rate, so each channel must find
            // timings for both on its own clock.
            await _client.AddAllConnectedCanChannelsAsync(new AddAllConnectedCanChannelsRequest { Configuration = new CanChannelConfiguration { CanMode = CanMode.Can, BusParamsBitRate = 500000, BusParamsSamplePoint = 75 } });
            setup = await _client.GetSetupAsync(new Empty());
            Assert.Equal([(0, 500000), (1, 500000)], setup.Sources.Select(s => (s.ChannelSettings.ChannelNumber, s.ChannelSettings.CanConfiguration.BusParamsBitRate)));
            var busParams = setup.Sources.Select(s => s.ChannelSettings.CanConfiguration.BusParams).ToArray();
            // Bit rate is clock / (prescaler × tq), taken for channels 0 and 1 on 16 and 80 MHz.
            // For instance, a prescaler of 2 with 16 tq on 16 MHz gives 16 000 000 / 32 = 500 000.
            Assert.Equal([500000, 500000], busParams.Zip([16_000_000, 80_000_000], (p, clock) => clock / (p.Prescaler * p.Tq)));
        }
        finally
        {
            // Restores the initial channel list and enumerates again so later tests see channels
            // 0–3.
            File.WriteAllText(service.ChannelsFile, "xx@0,hh@1");
            await _devices.GetDevicesAsync(new GetDevicesRequest());
            await Clear();
        }
    }

    [Fact]
    public async Task Sources_are_added_read_updated_and_deleted()
    {
        // A unique, empty log file that exists at the given path for the replay source; the
        // finally block deletes it.
        var logFile = Path.Combine(Path.GetTempPath(), "ck-replay-" + Guid.NewGuid().ToString("N") + ".kme50");
        File.WriteAllBytes(logFile, []);
        // One source of each kind. Replay maps log channel "0" to "can" and the generator sends on
        // "can", so "can" comes first in the array and is added first.
        var sources = new[]
        {
            CanSource("can", 0),
            LinSource("lin", 2, master: true),
            new SourceNodeProperties
            {
                BaseNode = new BaseNodeProperties { Identifier = "replay", Name = "replay" },
                LogReplaySettings = new LogReplaySettings { LogFile = logFile, Iterations = 1, ChannelIdentifiers = { ["0"] = "can" } },
            },
            new SourceNodeProperties
            {
                BaseNode = new BaseNodeProperties { Identifier = "gen", Name = "gen" },
                TrafficGeneratorSettings = new PeriodicTransmissionSettings
                {
                    ChannelIdentifier = "can",
                    Frame = new WriteFrame { Id = 0x10, Data = { 1, 2 } },
                    ConstantIntervalMs = 10,
                    ConstantBurstSize = 1,
                },
            },
        };
        try
        {
            // Each source goes through add, read, rename through update, and read again.
            foreach (var source in sources)
            {
                await _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = source });
                var read = (await _client.GetSourceAsync(new IdentifierRequest { Identifier = source.BaseNode.Identifier })).Source;
                // The settings oneof case must survive the round trip.
                Assert.Equal(source.SettingsCase, read.SettingsCase);
                // The service fills in a description although none was sent.
                Assert.NotEmpty(read.BaseNode.Description);

                // The whole node as read goes back in the update, with only the name changed.
                read.BaseNode.Name = source.BaseNode.Identifier + " renamed";
                await _client.UpdateSourceAsync(new AddOrUpdateSourceRequest { Source = read });
                Assert.Equal(read.BaseNode.Name, (await _client.GetSourceAsync(new IdentifierRequest { Identifier = source.BaseNode.Identifier })).Source.BaseNode.Name);
            }
            var can = (await _client.GetSourceAsync(new IdentifierRequest { Identifier = "can" })).Source;
            // Changing the bit rate of "can" must leave the generator still pointing at "can".
            can.ChannelSettings.CanConfiguration.BusParamsBitRate = 250000;
            await _client.UpdateSourceAsync(new AddOrUpdateSourceRequest { Source = can });
            Assert.Equal(250000, (await _client.GetSourceAsync(new IdentifierRequest { Identifier = "can" })).Source.ChannelSettings.CanConfiguration.BusParamsBitRate);
            Assert.Equal("can", (await _client.GetSourceAsync(new IdentifierRequest { Identifier = "gen" })).Source.TrafficGeneratorSettings.ChannelIdentifier);

            // A duplicate identifier gives AlreadyExists even on another channel. Unknown
            // identifiers give InvalidArgument below.
            await Refused(StatusCode.AlreadyExists, () => _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = CanSource("can", 1) }).ResponseAsync);
            await Refused(StatusCode.InvalidArgument, () => _client.GetSourceAsync(new IdentifierRequest { Identifier = "nope" }).ResponseAsync);
            await Refused(StatusCode.InvalidArgument, () => _client.UpdateSourceAsync(new AddOrUpdateSourceRequest { Source = CanSource("nope", 1) }).ResponseAsync);
            await Refused(StatusCode.InvalidArgument, () => _client.DeleteSourceAsync(new IdentifierRequest { Identifier = "nope" }).ResponseAsync);

            // Reverse order deletes gen and replay, which name "can", before "can" itself.
            foreach (var source in sources.Reverse())
            {
                await _client.DeleteSourceAsync(new IdentifierRequest { Identifier = source.BaseNode.Identifier });
            }
            Assert.Empty((await _client.GetSetupAsync(new Empty())).Sources);
        }
        finally
        {
            await Clear();
            File.Delete(logFile);
        }
    }
    [Fact]
    public async Task Data_processors_and_targets_are_added_read_updated_and_deleted()
    {
        // A unique folder for the loggers' output files; the finally block removes it.
        var folder = Path.Combine(Path.GetTempPath(), "ck-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var dbc = Databases.DatabaseTests.DataFile("vehicle.dbc");
        // Three data processors of different kinds, each added after "can" through PreviousNode.
        var processors = new[]
        {
            new DataProcessorNodeProperties
            {
                BaseNode = new BaseNodeProperties { Identifier = "filter", Name = "filter" },
                CanMessageFilterSettings = new CanMessageFilterSettings { StdCanIds = "1-5" },
            },
            new DataProcessorNodeProperties
            {
                BaseNode = new BaseNodeProperties { Identifier = "db", Name = "db" },
                DatabasesSettings = new DatabasesSettings { DatabaseFiles = { dbc } },
            },
            new DataProcessorNodeProperties
            {
                BaseNode = new BaseNodeProperties { Identifier = "j1939", Name = "j1939" },
                InterpreterSettings = new InterpreterSettings { J1939Settings = new J1939InterpreterSettings() },
            },
        };
        // A KME 5.0 message logger and a CSV signal logger limited to one signal from the
        // database.
        var targets = new[]
        {
            new TargetNodeProperties
            {
                BaseNode = new BaseNodeProperties { Identifier = "msglog", Name = "msglog" },
                MessageLoggerSettings = new MessageLoggerSettings { FileName = Path.Combine(folder, "log.kme50"), FileFormat = LogFileFormat.Kme50 },
            },
            new TargetNodeProperties
            {
                BaseNode = new BaseNodeProperties { Identifier = "siglog", Name = "siglog" },
                SignalLoggerSettings = new SignalLoggerSettings { FileName = Path.Combine(folder, "signals.csv"), FileFormat = LogFileFormat.CsvSignal,
                    SignalFilter = new SignalFilterSettings { SelectedSignals = { "vehicle.EngineData.Speed" } } },
            },
        };
        try
        {
            // The processors' PreviousNode refers to this source, so it must exist first.
            await _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = CanSource("can", 0) });
            foreach (var processor in processors)
            {
                await _client.AddDataProcessorAsync(new AddOrUpdateDataProcessorRequest { DataProcessor = processor, PreviousNode = "can" });
                var read = (await _client.GetDataProcessorAsync(new IdentifierRequest { Identifier = processor.BaseNode.Identifier })).DataProcessor;
                Assert.Equal(processor.SettingsCase, read.SettingsCase);
                // A processor added with PreviousNode lists that node as its only input.
                Assert.Equal(["can"], read.ConnectedNodes);
                read.BaseNode.Name += " renamed";
                await _client.UpdateDataProcessorAsync(new AddOrUpdateDataProcessorRequest { DataProcessor = read });
                // The whole message is compared, so the update must change nothing but the name.
                Assert.Equal(read, (await _client.GetDataProcessorAsync(new IdentifierRequest { Identifier = processor.BaseNode.Identifier })).DataProcessor);
            }
            var filter = (await _client.GetDataProcessorAsync(new IdentifierRequest { Identifier = "filter" })).DataProcessor;
            // A settings change, not only a rename, must also be stored.
            filter.CanMessageFilterSettings.StdCanIds = "7";
            await _client.UpdateDataProcessorAsync(new AddOrUpdateDataProcessorRequest { DataProcessor = filter });
            Assert.Equal("7", (await _client.GetDataProcessorAsync(new IdentifierRequest { Identifier = "filter" })).DataProcessor.CanMessageFilterSettings.StdCanIds);

            foreach (var target in targets)
            {
                await _client.AddTargetAsync(new AddOrUpdateTargetRequest { Target = target });
                var read = (await _client.GetTargetAsync(new IdentifierRequest { Identifier = target.BaseNode.Identifier })).Target;
                Assert.Equal(target.SettingsCase, read.SettingsCase);
                // A new target takes the end of the chain as its input.
                Assert.Equal(["filter"], read.ConnectedNodes);
                read.BaseNode.Name += " renamed";
                // Moves the target's input from "filter" to "db" through an update. The read-back
                // must show the new name and exactly one input.
                read.ConnectedNodes[0] = "db";
                await _client.UpdateTargetAsync(new AddOrUpdateTargetRequest { Target = read });
                read = (await _client.GetTargetAsync(new IdentifierRequest { Identifier = target.BaseNode.Identifier })).Target;
                Assert.Equal((target.BaseNode.Name + " renamed", "db"), (read.BaseNode.Name, read.ConnectedNodes.Single()));
            }

            // processors[0] and targets[0] reuse identifiers "filter" and "msglog", which already
            // exist.
            await Refused(StatusCode.AlreadyExists, () => _client.AddDataProcessorAsync(new AddOrUpdateDataProcessorRequest { DataProcessor = processors[0] }).ResponseAsync);
            await Refused(StatusCode.AlreadyExists, () => _client.AddTargetAsync(new AddOrUpdateTargetRequest { Target = targets[0] }).ResponseAsync);
            // A signal logger needs the signals it logs.
            targets[1].BaseNode.Identifier = "siglog2";
            // The copy gets a new identifier, so the missing signal filter, not a duplicate,
            // causes the refusal. This changes targets[1] for the rest of the test.
            targets[1].SignalLoggerSettings.SignalFilter = null;
            await Refused(StatusCode.InvalidArgument, () => _client.AddTargetAsync(new AddOrUpdateTargetRequest { Target = targets[1] }).ResponseAsync);
            await Refused(StatusCode.InvalidArgument, () => _client.GetDataProcessorAsync(new IdentifierRequest { Identifier = "nope" }).ResponseAsync);
            await Refused(StatusCode.InvalidArgument, () => _client.GetTargetAsync(new IdentifierRequest { Identifier = "nope" }).ResponseAsync);
            await Refused(StatusCode.InvalidArgument, () => _client.DeleteDataProcessorAsync(new IdentifierRequest { Identifier = "nope" }).ResponseAsync);
            await Refused(StatusCode.InvalidArgument, () => _client.DeleteTargetAsync(new IdentifierRequest { Identifier = "nope" }).ResponseAsync);

            // Targets are removed before the processors that feed them.
            await _client.DeleteTargetAsync(new IdentifierRequest { Identifier = "msglog" });
            await _client.DeleteTargetAsync(new IdentifierRequest { Identifier = "siglog" });
            foreach (var processor in processors)
            {
                await _client.DeleteDataProcessorAsync(new IdentifierRequest { Identifier = processor.BaseNode.Identifier });
            }
            var setup = await _client.GetSetupAsync(new Empty());
            Assert.Empty(setup.DataProcessors);
            // After the deletions, exactly one read-only target other than "can" remains, and its
            // input is "can".
            Assert.Equal(["can"], setup.Targets.Single(t => t.BaseNode.ReadOnlyProperties && t.BaseNode.Identifier != "can").ConnectedNodes);
        }
        finally
        {
            await Clear();
            Directory.Delete(folder, recursive: true);
        }
    }
    [Fact]
    public async Task Nodes_are_connected_and_toggled_and_the_setup_is_not_edited_while_running()
    {
        // Made with no PreviousNode, so it starts without inputs until ConnectNodes links it.
        var filter = new DataProcessorNodeProperties
        {
            BaseNode = new BaseNodeProperties { Identifier = "filter", Name = "filter" },
            CanMessageFilterSettings = new CanMessageFilterSettings { StdCanIds = "1" },
        };
        try
        {
            await _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = CanSource("can", 0) });
            await _client.AddDataProcessorAsync(new AddOrUpdateDataProcessorRequest { DataProcessor = filter });
            await _client.ConnectNodesAsync(new ConnectNodesRequest { StartNode = "can", EndNode = "filter" });
            Assert.Equal(["can"], (await _client.GetDataProcessorAsync(new IdentifierRequest { Identifier = "filter" })).DataProcessor.ConnectedNodes);
            await _client.DisconnectNodesAsync(new DisconnectNodesRequest { StartNode = "can", EndNode = "filter" });
            Assert.Empty((await _client.GetDataProcessorAsync(new IdentifierRequest { Identifier = "filter" })).DataProcessor.ConnectedNodes);

            // Disabling the source also disables the target with the same identifier, as the
            // assertion below checks.
            await _client.DisableNodeAsync(new IdentifierRequest { Identifier = "can" });
            // This snapshot is also the setup that SetSetup sends while the measurement runs.
            var setup = await _client.GetSetupAsync(new Empty());
            // The channel's transmitter follows the channel.
            Assert.All(setup.Sources.Select(s => s.BaseNode).Concat(setup.Targets.Select(t => t.BaseNode)).Where(n => n.Identifier == "can"), n => Assert.True(n.Disabled));
            await _client.EnableNodeAsync(new IdentifierRequest { Identifier = "can" });
            Assert.False((await _client.GetSourceAsync(new IdentifierRequest { Identifier = "can" })).Source.BaseNode.Disabled);

            await Refused(StatusCode.InvalidArgument, () => _client.ConnectNodesAsync(new ConnectNodesRequest { StartNode = "nope", EndNode = "filter" }).ResponseAsync);
            await Refused(StatusCode.InvalidArgument, () => _client.DisconnectNodesAsync(new DisconnectNodesRequest { StartNode = "can", EndNode = "nope" }).ResponseAsync);
            await Refused(StatusCode.InvalidArgument, () => _client.EnableNodeAsync(new IdentifierRequest { Identifier = "nope" }).ResponseAsync);
            await Refused(StatusCode.InvalidArgument, () => _client.DisableNodeAsync(new IdentifierRequest { Identifier = "nope" }).ResponseAsync);

            // The inner finally stops the measurement even if an assertion fails. Edits are
            // refused while running, so Clear in the outer finally would fail otherwise.
            await _client.StartMeasurementAsync(new Empty());
            try
            {
                // Adding, updating, connecting, deleting and setting a whole setup each give
                // FailedPrecondition while the measurement runs.
                await Refused(StatusCode.FailedPrecondition, () => _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = CanSource("can1", 1) }).ResponseAsync);
                await Refused(StatusCode.FailedPrecondition, () => _client.UpdateDataProcessorAsync(new AddOrUpdateDataProcessorRequest { DataProcessor = filter }).ResponseAsync);
                await Refused(StatusCode.FailedPrecondition, () => _client.ConnectNodesAsync(new ConnectNodesRequest { StartNode = "can", EndNode = "filter" }).ResponseAsync);
                await Refused(StatusCode.FailedPrecondition, () => _client.DeleteSourceAsync(new IdentifierRequest { Identifier = "can" }).ResponseAsync);
                await Refused(StatusCode.FailedPrecondition, () => _client.SetSetupAsync(new SetMeasurementSetupRequest { Setup = setup }).ResponseAsync);
            }
            finally
            {
                await _client.StopMeasurementAsync(new Empty());
            }
        }
        finally
        {
            await Clear();
        }
    }

    [Fact]
    public async Task A_setup_read_back_and_set_again_gives_the_same_graph()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ck-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // An empty replay file inside the test folder, deleted with it in the finally block.
        var replayFile = Path.Combine(folder, "replay.kme50");
        File.WriteAllBytes(replayFile, []);
        try
        {
            // "can" gets a non-default 250 kbit/s rate, and "lin" is a slave on channel 3, so the
            // round trip must keep non-default settings.
            await _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = CanSource("can", 0, 250000) });
            await _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = LinSource("lin", 3, master: false) });
            await _client.AddSourceAsync(new AddOrUpdateSourceRequest
            {
                Source = new SourceNodeProperties
                {
                    BaseNode = new BaseNodeProperties { Identifier = "replay", Name = "replay" },
                    LogReplaySettings = new LogReplaySettings { LogFile = replayFile, ChannelIdentifiers = { ["0"] = "can" } },
                },
            });
            await _client.AddSourceAsync(new AddOrUpdateSourceRequest
            {
                Source = new SourceNodeProperties
                {
                    BaseNode = new BaseNodeProperties { Identifier = "gen", Name = "gen" },
                    TrafficGeneratorSettings = new PeriodicTransmissionSettings { ChannelIdentifier = "can", Frame = new WriteFrame { Id = 5 }, ConstantIntervalMs = 100 },
                },
            });
            await _client.AddDataProcessorAsync(new AddOrUpdateDataProcessorRequest
            {
                DataProcessor = new DataProcessorNodeProperties
                {
                    BaseNode = new BaseNodeProperties { Identifier = "db", Name = "db" },
                    DatabasesSettings = new DatabasesSettings { DatabaseFiles = { Databases.DatabaseTests.DataFile("vehicle.dbc") } },
                },
                PreviousNode = "can",
            });
            // "j1939" follows "db", which follows "can", making a chain of two processors.
            await _client.AddDataProcessorAsync(new AddOrUpdateDataProcessorRequest
            {
                DataProcessor = new DataProcessorNodeProperties
                {
                    BaseNode = new BaseNodeProperties { Identifier = "j1939", Name = "j1939" },
                    InterpreterSettings = new InterpreterSettings { J1939Settings = new J1939InterpreterSettings() },
                },
                PreviousNode = "db",
            });
            await _client.AddTargetAsync(new AddOrUpdateTargetRequest
            {
                Target = new TargetNodeProperties
                {
                    BaseNode = new BaseNodeProperties { Identifier = "msglog", Name = "msglog" },
                    MessageLoggerSettings = new MessageLoggerSettings { FileName = Path.Combine(folder, "log.kme50"), FileFormat = LogFileFormat.Kme50 },
                },
            });
            // An extra link from "lin" to the logger, beyond the input it took when added.
            await _client.ConnectNodesAsync(new ConnectNodesRequest { StartNode = "lin", EndNode = "msglog" });
            // Disabled state is part of what the round trip must keep.
            await _client.DisableNodeAsync(new IdentifierRequest { Identifier = "j1939" });
            var setup = await _client.GetSetupAsync(new Empty());

            // An empty setup removes all sources. Exactly one target remains, matching the
            // read-only target Clear also leaves.
            await _client.SetSetupAsync(new SetMeasurementSetupRequest { Setup = new MeasurementSetup() });
            var cleared = await _client.GetSetupAsync(new Empty());
            Assert.Empty(cleared.Sources);
            Assert.Single(cleared.Targets);

            await _client.SetSetupAsync(new SetMeasurementSetupRequest { Setup = setup });
            // The setup read back must equal the snapshot, including identifiers, links and the
            // disabled flag.
            Assert.Equal(setup, await _client.GetSetupAsync(new Empty()));
            // Three targets: "msglog", the target that comes with "can", and the one left after
            // clearing.
            Assert.Equal((4, 2, 3), (setup.Sources.Count, setup.DataProcessors.Count, setup.Targets.Count));
        }
        finally
        {
            await Clear();
            Directory.Delete(folder, recursive: true);
        }
    }
}
