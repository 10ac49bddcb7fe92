/*
 * Records one log file through the measurement service, then exercises the data analysis service
 * over the fixture's channel: opening, listing and closing sessions, processing steps that decode
 * and filter, frame queries around timestamps, signal envelopes, error replies and the
 * idle-session cleanup. The recording is made once and shared by every test through a static field
 * guarded by a semaphore. Each test opens its own session and closes it in finally. Expected
 * values are computed from the frames the service returns, so the checks do not hang on the exact
 * timing of the recording.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.DataAnalysis;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using static CanKingService.Tests.Databases.DatabaseTests;

namespace CanKingService.Tests.EndToEnd;

/// <summary>The DataAnalysis jobs, called over the socket on a KME50 file the message logger wrote.</summary>
[Collection(ServiceCollection.Name)]
public sealed class AnalysisTests(ServiceFixture service)
{
    private const string Speed = "vehicle.EngineData.Speed";
    /// <summary>
    /// Static because xUnit creates a new instance per test; the semaphore lets one caller record
    /// while the others wait for its result.
    /// </summary>
    private static readonly SemaphoreSlim RecordLock = new(1, 1);
    private static (string File, long StartedUnixS)? _recorded;
    private readonly DataAnalysisService.DataAnalysisServiceClient _analysis = new(service.Channel);

    private static AnalysisProcessingStep Databases(string file) => new() { DatabasesSettings = new DatabasesSettings { DatabaseFiles = { file } } };

    private static AnalysisProcessingStep Filter(string stdIds) => new()
    {
        CanMessageFilterSettings = new CanMessageFilterSettings { FilterType = CanMessageFilterType.NotMatch, StdCanIds = stdIds },
    };

    /// <summary>
    /// The message logger's file of one measurement, recorded once per run: EngineData frames (raw Speed = running
    /// number) and Muxed frames sent on channel 0, logged as transmitted there and received on channel 1.
    /// </summary>
    private async Task<(string File, long StartedUnixS)> Recorded()
    {
        await RecordLock.WaitAsync();
        try
        {
            // Records only while _recorded is null; if Record throws, nothing is stored and the
            // next caller tries again.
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
        // The log is written beside the service socket, in the fixture's folder.
        string file = Path.Combine(Path.GetDirectoryName(service.SocketPath)!, "analysis.kme50");
        var configuration = new CanChannelConfiguration { CanMode = CanMode.Can, BusParamsBitRate = 500000 };
        var standard = new CanFrameFlags { Flags = { CanFrameFlag.Standard } };
        string[] sources = ["an-ch0", "an-ch1"];
        // Source i uses channel i, so an-ch0 sends and an-ch1 receives at 500 kbit/s.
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
        // Taken before the measurement starts, so it is a lower bound for the start time the log
        // records.
        long started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        try
        {
            await measurement.StartMeasurementAsync(new Empty());
            // Sends 10000 frames in 100 batches of 100 with 10 ms pauses. Frame n is Muxed (0x300)
            // when n % 3 == 2, 3333 frames in all, and EngineData (0x100) otherwise, 6667 frames,
            // with n in bytes 0 and 1 low byte first; for n = 300 these are 44 and 1.
            for (uint n = 0; n < 10000;)
            {
                var request = new SendMessagesRequest { ChannelIdentifier = sources[0] };
                for (int k = 0; k < 100; k++, n++)
                {
                    request.Frames.Add(n % 3 != 2
                        ? new WriteFrame { Id = 0x100, Data = { n % 256, n / 256, 0, n % 3, 0, 0, 0, 0 }, CanFrameFlags = standard }
                        : new WriteFrame { Id = 0x300, Data = { n % 2, n % 256, 0, 0, 0, 0, 0, 0 }, CanFrameFlags = standard });
                }
                await measurement.SendMessagesAsync(request);
                await Task.Delay(10);
            }
        }
        finally
        {
            // Stopping and deleting the nodes in finally leaves the service without this
            // recording's nodes even when sending fails.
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
        // The path is returned whether or not the file appeared within 50 polls of 100 ms.
        return (file, started);
    }

    private async Task<string> Open()
    {
        var opened = await _analysis.OpenAnalysisSessionAsync(new OpenAnalysisSessionRequest { LogFile = (await Recorded()).File });
        return opened.SessionId;
    }

    private Task Close(string sessionId) => _analysis.CloseAnalysisSessionAsync(new CloseAnalysisSessionRequest { SessionId = sessionId }).ResponseAsync;

    /// <summary>
    /// Reads every streamed message to the end, then disposes the call.
    /// </summary>
    private static async Task<List<AnalysisFrames>> Messages(AsyncServerStreamingCall<AnalysisFrames> call)
    {
        using (call)
        {
            return await call.ResponseStream.ReadAllAsync().ToListAsync();
        }
    }

    /// <summary>
    /// Flattens the frames of all streamed messages; the default count of int.MaxValue leaves the
    /// number in effect unlimited.
    /// </summary>
    private async Task<List<Frame>> After(string sessionId, ulong timestampUs, uint maxCount = int.MaxValue) =>
        [.. (await Messages(_analysis.GetAnalysisFramesAfterTimestamp(new GetAnalysisFramesAfterTimestampRequest
        {
            SessionId = sessionId, TimestampUs = timestampUs, MaxCount = maxCount,
        }))).SelectMany(m => m.Items)];

    /// <summary>
    /// Null when the frame carries no value for the signal.
    /// </summary>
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
            // StartOfMeasurement is in Unix seconds and must fall within five seconds after the
            // time taken before recording.
            Assert.InRange(opened.StartOfMeasurement, (ulong)started, (ulong)started + 5);
            int frames = (await After(opened.SessionId, 0)).Count;
            // TotalEventCount may exceed the number of frames by at most two.
            Assert.InRange(opened.TotalEventCount, (ulong)frames, (ulong)frames + 2);

            var listed = Assert.Single((await _analysis.ListAnalysisSessionsAsync(new Empty())).Sessions, s => s.SessionId == opened.SessionId);
            Assert.Equal((file, LogFileFormat.Kme50, AnalysisLogKind.Vehicle), (listed.LogFile, listed.Format, listed.Kind));
            Assert.InRange(listed.OpenedAtUnixS, started, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
        finally
        {
            await Close(opened.SessionId);
        }
        // Once closed, the session is no longer listed, and closing it a second time must not
        // throw.
        Assert.DoesNotContain((await _analysis.ListAnalysisSessionsAsync(new Empty())).Sessions, s => s.SessionId == opened.SessionId);
        await Close(opened.SessionId);
    }

    [Fact]
    public async Task Processing_decodes_through_databases_filters_messages_and_reports_bad_steps()
    {
        string sessionId = await Open();
        try
        {
            // The filter step follows the database step, and with these settings only 0x100 frames
            // pass, as the assertions below check.
            var processing = await _analysis.SetAnalysisProcessingAsync(new SetAnalysisProcessingRequest
            {
                SessionId = sessionId, Steps = { Databases(DataFile("vehicle.dbc")), Filter("0x100") },
            });
            Assert.Empty(processing.StepErrors);
            var engine = Assert.Single(processing.FrameDefinitions, d => d.MessageQualifiedName == "vehicle.EngineData");
            // Frames of this message were seen on both channels, identified as 0 and 1.
            Assert.Equal(["0", "1"], engine.SourceIdentifiers);
            Assert.Contains(engine.Signals, s => s.QualifiedName == Speed);

            var frames = await After(sessionId, 0, 100);
            Assert.Equal(100, frames.Count);
            // Speed is the raw value in bytes 0 and 1, low byte first, times 0.1; for bytes 44 and
            // 1 it is 300 * 0.1 = 30.
            Assert.All(frames, f => Assert.Equal((256, "EngineData", (f.Data[0] + 256 * f.Data[1]) * 0.1), (f.Id, f.MessageName, SignalValue(f, Speed))));

            // A new call replaces the steps. Each failing step is reported with its index: the
            // broken DBC, a filter id of 0x800, which is above the 11-bit maximum 0x7FF, and a
            // file that does not exist.
            processing = await _analysis.SetAnalysisProcessingAsync(new SetAnalysisProcessingRequest
            {
                SessionId = sessionId, Steps = { Databases(DataFile("broken.dbc")), Filter("0x800"), Databases(DataFile("missing.dbc")) },
            });
            Assert.Equal(
                [(0, $"Could not open the file {DataFile("broken.dbc")}."), (1, "The node settings are not valid."), (2, "The file was not found.")],
                processing.StepErrors.Select(e => (e.StepIndex, e.Error)));
            // The failed steps are left out, so frames are neither filtered, with 0x300 present
            // again, nor decoded.
            frames = await After(sessionId, 0, 100);
            Assert.Contains(frames, f => f.Id == 0x300);
            Assert.All(frames, f => Assert.Empty(f.SignalValues));
        }
        finally
        {
            await Close(sessionId);
        }
    }

    [Fact]
    public async Task Frames_before_after_and_between_timestamps_come_processed_and_split_under_4_MB()
    {
        string sessionId = await Open();
        try
        {
            await _analysis.SetAnalysisProcessingAsync(new SetAnalysisProcessingRequest { SessionId = sessionId, Steps = { Databases(DataFile("vehicle.dbc")) } });
            // No timestamp and an unlimited count ask for the whole file.
            var messages = await Messages(_analysis.GetAnalysisFramesAfterTimestamp(new GetAnalysisFramesAfterTimestampRequest
            {
                SessionId = sessionId, MaxCount = int.MaxValue,
            }));
            // More than two messages shows the reply is split, and each one must stay under 4 MB.
            Assert.True(messages.Count > 2);
            Assert.All(messages, m => Assert.InRange(m.CalculateSize(), 1, 4_000_000));
            // The frame definitions come only once, in a last message that holds no frames.
            Assert.All(messages[..^1], m => Assert.Empty(m.FrameDefinitions));
            Assert.Empty(messages[^1].Items);
            Assert.Equal(["vehicle.EngineData", "vehicle.Muxed"], messages[^1].FrameDefinitions.Select(d => d.MessageQualifiedName).Order());
            List<Frame> all = [.. messages.SelectMany(m => m.Items)];
            // Frames come in time order across all messages.
            Assert.Equal(all.OrderBy(f => f.TimeUs), all);
            Assert.All(all, f => Assert.NotEmpty(f.SignalValues));

            // a is frame 1000 and b the middle frame of more than 13000, so a lies before b.
            ulong a = all[1000].TimeUs, b = all[all.Count / 2].TimeUs;
            var before = await Messages(_analysis.GetAnalysisFramesBeforeTimestamp(new GetAnalysisFramesBeforeTimestampRequest
            {
                SessionId = sessionId, TimestampUs = b, MaxCount = 5,
            }));
            // Before returns the five frames with times nearest below b, in time order; after
            // starts just past b.
            Assert.Equal(all.Where(f => f.TimeUs < b).TakeLast(5), Assert.Single(before).Items);
            Assert.Equal(all.Where(f => f.TimeUs > b).Take(5), await After(sessionId, b, 5));
            var between = Assert.Single(await Messages(_analysis.GetAnalysisFramesBetweenTimestamps(new GetAnalysisFramesBetweenTimestampsRequest
            {
                SessionId = sessionId, StartTimestampUs = a, EndTimestampUs = b, MaxCount = int.MaxValue,
            })));
            // Between includes a and excludes b.
            Assert.Equal(all.Where(f => f.TimeUs >= a && f.TimeUs < b), between.Items);
            Assert.Equal(2, between.FrameDefinitions.Count);
        }
        finally
        {
            await Close(sessionId);
        }
    }

    [Fact]
    public async Task Signal_envelopes_give_the_decoded_minimum_and_maximum_per_pixel()
    {
        string sessionId = await Open();
        try
        {
            await _analysis.SetAnalysisProcessingAsync(new SetAnalysisProcessingRequest { SessionId = sessionId, Steps = { Databases(DataFile("vehicle.dbc")) } });
            // Only EngineData frames carry Speed.
            var all = (await After(sessionId, 0)).Where(f => f.Id == 0x100).ToList();

            // Asks for Speed twice, once with an empty source identifier and once for source 1,
            // and sorts the envelopes so the empty one comes first.
            async Task<List<AnalysisSignalEnvelope>> Envelopes(ulong start, ulong end, uint width) =>
                [.. (await _analysis.GetAnalysisSignalEnvelopesAsync(new GetAnalysisSignalEnvelopesRequest
                {
                    SessionId = sessionId, SignalQualifiedNames = { Speed, Speed }, SourceIdentifiers = { "", "1" },
                    StartTimestampUs = start, EndTimestampUs = end, ViewWidthPx = width,
                })).Envelopes.OrderBy(e => e.SourceIdentifier)];

            // The whole file in one pixel, from the summary kept while reading.
            var whole = await Envelopes(all[0].TimeUs, all[^1].TimeUs + 1, 1);
            Assert.Equal([(Speed, ""), (Speed, "1")], whole.Select(e => (e.SignalQualifiedName, e.SourceIdentifier)));
            double min = all.Min(f => SignalValue(f, Speed)!.Value), max = all.Max(f => SignalValue(f, Speed)!.Value);
            // The end is one past the last frame since the range excludes its end; in one pixel
            // each envelope gives the first timestamp and the overall minimum and maximum, the
            // maximum compared to three decimals.
            Assert.All(whole, e => Assert.Equal((all[0].TimeUs, min, Math.Round(max, 3)), (Assert.Single(e.TimestampsUs), e.MinValues[0], Math.Round(e.MaxValues[0], 3))));

            // Pixels finer than the summary, from the frames.
            ulong start = all[all.Count / 2].TimeUs;
            // 2000 µs over 100 pixels gives 20 µs per pixel; a frame at start + 45 falls in pixel
            // 2, reported as start + 40. Pixels without frames are missing from the expected list,
            // so the reply must leave them out too.
            var fine = await Envelopes(start, start + 2000, 100);
            var expected = all.Where(f => f.SourceId == "1" && f.TimeUs >= start && f.TimeUs < start + 2000)
                .GroupBy(f => (f.TimeUs - start) / 20)
                .Select(g => (start + g.Key * 20, g.Min(f => SignalValue(f, Speed)), g.Max(f => SignalValue(f, Speed))));
            Assert.NotEmpty(expected);
            // fine[1] is the source 1 envelope after sorting.
            Assert.Equal(expected, fine[1].TimestampsUs.Select((t, i) => (t, (double?)fine[1].MinValues[i], (double?)fine[1].MaxValues[i])));
        }
        finally
        {
            await Close(sessionId);
        }
    }

    [Fact]
    public async Task Unknown_sessions_and_unreadable_files_give_the_services_errors()
    {
        async Task Fails(string detail, Func<Task> call)
        {
            var error = await Assert.ThrowsAsync<RpcException>(call);
            Assert.Equal((StatusCode.InvalidArgument, detail), (error.StatusCode, error.Status.Detail));
        }

        // A log file path that does not exist beside the socket.
        string missing = Path.Combine(Path.GetDirectoryName(service.SocketPath)!, "missing.kme50");
        await Fails($"Could not open the file {missing}.", () => _analysis.OpenAnalysisSessionAsync(new OpenAnalysisSessionRequest { LogFile = missing }).ResponseAsync);
        // A DBC file is not a log file, so opening it as one is refused.
        await Fails("The node settings are not valid.", () => _analysis.OpenAnalysisSessionAsync(new OpenAnalysisSessionRequest { LogFile = DataFile("vehicle.dbc") }).ResponseAsync);
        const string unknown = "no-such-session";
        await Fails("The identifier was not found.", () => _analysis.SetAnalysisProcessingAsync(new SetAnalysisProcessingRequest { SessionId = unknown }).ResponseAsync);
        await Fails("The identifier was not found.", () => After(unknown, 0));
        await Fails("The identifier was not found.", () => _analysis.GetAnalysisSignalEnvelopesAsync(new GetAnalysisSignalEnvelopesRequest { SessionId = unknown }).ResponseAsync);
    }

    [Fact]
    public async Task The_cleanup_service_closes_an_idle_session()
    {
        string sessionId = await Open();
        // The cleanup pass runs once a minute; the fixture's idle timeout is a few seconds.
        for (int i = 0; i < 170 && (await _analysis.ListAnalysisSessionsAsync(new Empty())).Sessions.Any(s => s.SessionId == sessionId); i++)
        {
            // Up to 170 polls of 500 ms, about 85 s, which covers the idle timeout plus a cleanup
            // pass that runs once a minute.
            await Task.Delay(500);
        }
        Assert.Contains($"Closing idle analysis session {sessionId}", service.Output);
        // After the cleanup the session id is unknown to frame queries.
        Assert.Equal(StatusCode.InvalidArgument, (await Assert.ThrowsAsync<RpcException>(() => After(sessionId, 0))).StatusCode);
    }
}
