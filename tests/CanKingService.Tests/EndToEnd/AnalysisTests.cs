using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.DataAnalysis;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.Tests.EndToEnd;

/// <summary>The DataAnalysis jobs, called over the socket on a KME50 file the message logger wrote.</summary>
[Collection(ServiceCollection.Name)]
public sealed class AnalysisTests(ServiceFixture service)
{
    private const string Speed = "vehicle.EngineData.Speed";
    private static readonly SemaphoreSlim RecordLock = new(1, 1);
    private static (string File, long StartedUnixS)? _recorded;
    private readonly DataAnalysisService.DataAnalysisServiceClient _analysis = new(service.Channel);

    private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Databases", "Data", name);

    private static AnalysisProcessingStep Databases(string file) => new() { DatabasesSettings = new DatabasesSettings { DatabaseFiles = { file } } };

    private static AnalysisProcessingStep Filter(string stdIds) => new()
    {
        CanMessageFilterSettings = new CanMessageFilterSettings { FilterType = CanMessageFilterType.NotMatch, StdCanIds = stdIds },
    };

    /// <summary>
    /// The message logger's file of one measurement, recorded once per run: EngineData frames (Speed = running
    /// number) and Muxed frames sent on channel 0, logged as transmitted there and received on channel 1.
    /// </summary>
    private async Task<(string File, long StartedUnixS)> Recorded()
    {
        await RecordLock.WaitAsync();
        try
        {
            return _recorded ??= await Record();
        }
        finally
        {
            RecordLock.Release();
        }
    }

    private async Task<(string, long)> Record()
    {
        var measurement = new MeasurementService.MeasurementServiceClient(service.Channel);
        string file = Path.Combine(Path.GetDirectoryName(service.SocketPath)!, "analysis.kme50");
        var configuration = new CanChannelConfiguration { CanMode = CanMode.Can, BusParamsBitRate = 500000 };
        var standard = new CanFrameFlags { Flags = { CanFrameFlag.Standard } };
        string[] sources = ["an-ch0", "an-ch1"];
        for (int i = 0; i < sources.Length; i++)
        {
            await measurement.AddSourceAsync(new AddOrUpdateSourceRequest
            {
                Source = new SourceNodeProperties
                {
                    BaseNode = new BaseNodeProperties { Identifier = sources[i], Name = sources[i] },
                    ChannelSettings = new ChannelSettings { ChannelNumber = i, CanConfiguration = configuration },
                },
            });
        }
        await measurement.AddTargetAsync(new AddOrUpdateTargetRequest
        {
            Target = new TargetNodeProperties
            {
                BaseNode = new BaseNodeProperties { Identifier = "an-log", Name = "an-log" },
                MessageLoggerSettings = new MessageLoggerSettings { FileName = file, FileFormat = LogFileFormat.Kme50 },
            },
        });
        long started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        try
        {
            await measurement.StartMeasurementAsync(new Empty());
            for (uint n = 0; n < 10000;)
            {
                var request = new SendMessagesRequest { ChannelIdentifier = sources[0] };
                for (int k = 0; k < 200; k++, n++)
                {
                    request.Frames.Add(n % 3 != 2
                        ? new WriteFrame { Id = 0x100, Data = { n % 256, n / 256, 0, n % 3, 0, 0, 0, 0 }, CanFrameFlags = standard }
                        : new WriteFrame { Id = 0x300, Data = { n % 2, n % 256, 0, 0, 0, 0, 0, 0 }, CanFrameFlags = standard });
                }
                await measurement.SendMessagesAsync(request);
                await Task.Delay(20);
            }
        }
        finally
        {
            await measurement.StopMeasurementAsync(new Empty());
            await measurement.DeleteTargetAsync(new IdentifierRequest { Identifier = "an-log" });
            foreach (string source in sources)
            {
                await measurement.DeleteSourceAsync(new IdentifierRequest { Identifier = source });
            }
        }
        // The logger moves its finished file into place in the background.
        for (int i = 0; i < 50 && !File.Exists(file); i++)
        {
            await Task.Delay(100);
        }
        return (file, started);
    }

    private async Task<string> Open()
    {
        var opened = await _analysis.OpenAnalysisSessionAsync(new OpenAnalysisSessionRequest { LogFile = (await Recorded()).File });
        return opened.SessionId;
    }

    private Task Close(string sessionId) => _analysis.CloseAnalysisSessionAsync(new CloseAnalysisSessionRequest { SessionId = sessionId }).ResponseAsync;

    private static async Task<List<AnalysisFrames>> Messages(AsyncServerStreamingCall<AnalysisFrames> call)
    {
        using (call)
        {
            return await call.ResponseStream.ReadAllAsync().ToListAsync();
        }
    }

    private async Task<List<Frame>> After(string sessionId, ulong timestampUs, uint maxCount = int.MaxValue) =>
        [.. (await Messages(_analysis.GetAnalysisFramesAfterTimestamp(new GetAnalysisFramesAfterTimestampRequest
        {
            SessionId = sessionId, TimestampUs = timestampUs, MaxCount = maxCount,
        }))).SelectMany(m => m.Items)];

    private static double? SignalValue(Frame frame, string name) => frame.SignalValues.FirstOrDefault(s => s.QualifiedName == name)?.DoubleValue;

    [Fact]
    public async Task Open_list_and_close_a_session_on_the_logged_file()
    {
        var (file, started) = await Recorded();

        var opened = await _analysis.OpenAnalysisSessionAsync(new OpenAnalysisSessionRequest { LogFile = file });
        try
        {
            Assert.Equal(LogFileFormat.Kme50, opened.Format);
            Assert.Equal([0, 1], opened.Channels);
            Assert.Equal(["CAN", "CAN"], opened.Protocols);
            Assert.True(opened.HasRxFrames && opened.HasTxFrames);
            Assert.InRange(opened.StartOfMeasurement, (ulong)started, (ulong)started + 5);
            var frames = await After(opened.SessionId, 0);
            Assert.InRange(frames.Count, 10000, (int)opened.TotalEventCount);

            var listed = Assert.Single((await _analysis.ListAnalysisSessionsAsync(new Empty())).Sessions, s => s.SessionId == opened.SessionId);
            Assert.Equal((file, LogFileFormat.Kme50, AnalysisLogKind.Vehicle), (listed.LogFile, listed.Format, listed.Kind));
            Assert.InRange(listed.OpenedAtUnixS, started, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
        finally
        {
            await Close(opened.SessionId);
        }
        Assert.DoesNotContain((await _analysis.ListAnalysisSessionsAsync(new Empty())).Sessions, s => s.SessionId == opened.SessionId);
        await Close(opened.SessionId);
    }
}
