using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.Tests.EndToEnd;

/// <summary>Editing the measurement setup over the socket.</summary>
[Collection(ServiceCollection.Name)]
public sealed class SetupTests(ServiceFixture service)
{
    private readonly MeasurementService.MeasurementServiceClient _client = new(service.Channel);

    internal static SourceNodeProperties CanSource(string id, int channel, int bitRate = 500000) => new()
    {
        BaseNode = new BaseNodeProperties { Identifier = id, Name = id },
        ChannelSettings = new ChannelSettings
        {
            ChannelNumber = channel,
            CanConfiguration = new CanChannelConfiguration { CanMode = CanMode.CanFd, BusParamsBitRate = bitRate, BusParamsBitRateFd = 2000000 },
        },
    };

    private static SourceNodeProperties LinSource(string id, int channel, bool master) => new()
    {
        BaseNode = new BaseNodeProperties { Identifier = id, Name = id },
        ChannelSettings = new ChannelSettings
        {
            ChannelNumber = channel,
            LinConfiguration = new LinChannelConfiguration { BitRate = 19200, MasterMode = master },
        },
    };

    private async Task<RpcException> Refused(StatusCode code, Func<Task> call)
    {
        var error = await Assert.ThrowsAsync<RpcException>(call);
        Assert.Equal(code, error.StatusCode);
        return error;
    }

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
        try
        {
            await _client.AddAllConnectedCanChannelsAsync(new AddAllConnectedCanChannelsRequest
            {
                Configuration = new CanChannelConfiguration { CanMode = CanMode.CanFd, BusParamsBitRate = 250000, BusParamsBitRateFd = 1000000 },
            });
            var setup = await _client.GetSetupAsync(new Empty());
            Assert.Equal([0, 1, 2, 3], setup.Sources.Select(s => s.ChannelSettings.ChannelNumber));
            Assert.All(setup.Sources, s => Assert.Equal((CanMode.CanFd, 250000, 1000000),
                (s.ChannelSettings.CanConfiguration.CanMode, s.ChannelSettings.CanConfiguration.BusParamsBitRate, s.ChannelSettings.CanConfiguration.BusParamsBitRateFd)));
            // Each CAN channel gets its transmitter as a target.
            Assert.Equal(4, setup.Targets.Count(t => setup.Sources.Any(s => s.BaseNode.Identifier == t.BaseNode.Identifier)));
            await Clear();

            await _client.AddAllConnectedLinChannelsAsync(new AddAllConnectedLinChannelsRequest
            {
                Configuration = new LinChannelConfiguration { BitRate = 19200, MasterMode = true },
            });
            setup = await _client.GetSetupAsync(new Empty());
            Assert.Equal([2, 3], setup.Sources.Select(s => s.ChannelSettings.ChannelNumber));
            Assert.All(setup.Sources, s => Assert.Equal((19200, true), (s.ChannelSettings.LinConfiguration.BitRate, s.ChannelSettings.LinConfiguration.MasterMode)));
            // Channels already in use are not added again.
            await _client.AddAllConnectedCanChannelsAsync(new AddAllConnectedCanChannelsRequest { Configuration = new CanChannelConfiguration { CanMode = CanMode.Can, BusParamsBitRate = 500000 } });
            setup = await _client.GetSetupAsync(new Empty());
            Assert.Equal([(0, false), (1, false), (2, true), (3, true)], setup.Sources.Select(s => (s.ChannelSettings.ChannelNumber, s.ChannelSettings.LinConfiguration != null)));
        }
        finally
        {
            await Clear();
        }
    }

    [Fact]
    public async Task Sources_are_added_read_updated_and_deleted()
    {
        var logFile = Path.Combine(Path.GetTempPath(), "ck-replay-" + Guid.NewGuid().ToString("N") + ".kme50");
        File.WriteAllBytes(logFile, []);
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
            foreach (var source in sources)
            {
                await _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = source });
                var read = (await _client.GetSourceAsync(new IdentifierRequest { Identifier = source.BaseNode.Identifier })).Source;
                Assert.Equal(source.SettingsCase, read.SettingsCase);
                Assert.NotEmpty(read.BaseNode.Description);

                read.BaseNode.Name = source.BaseNode.Identifier + " renamed";
                await _client.UpdateSourceAsync(new AddOrUpdateSourceRequest { Source = read });
                Assert.Equal(read.BaseNode.Name, (await _client.GetSourceAsync(new IdentifierRequest { Identifier = source.BaseNode.Identifier })).Source.BaseNode.Name);
            }
            var can = (await _client.GetSourceAsync(new IdentifierRequest { Identifier = "can" })).Source;
            can.ChannelSettings.CanConfiguration.BusParamsBitRate = 250000;
            await _client.UpdateSourceAsync(new AddOrUpdateSourceRequest { Source = can });
            Assert.Equal(250000, (await _client.GetSourceAsync(new IdentifierRequest { Identifier = "can" })).Source.ChannelSettings.CanConfiguration.BusParamsBitRate);
            Assert.Equal("can", (await _client.GetSourceAsync(new IdentifierRequest { Identifier = "gen" })).Source.TrafficGeneratorSettings.ChannelIdentifier);

            await Refused(StatusCode.AlreadyExists, () => _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = CanSource("can", 1) }).ResponseAsync);
            await Refused(StatusCode.InvalidArgument, () => _client.GetSourceAsync(new IdentifierRequest { Identifier = "nope" }).ResponseAsync);
            await Refused(StatusCode.InvalidArgument, () => _client.UpdateSourceAsync(new AddOrUpdateSourceRequest { Source = CanSource("nope", 1) }).ResponseAsync);
            await Refused(StatusCode.InvalidArgument, () => _client.DeleteSourceAsync(new IdentifierRequest { Identifier = "nope" }).ResponseAsync);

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
}
