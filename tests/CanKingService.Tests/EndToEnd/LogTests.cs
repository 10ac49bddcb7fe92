/*
 * Runs loggers and log replay through the Measurement service. The tests cover message loggers in
 * several formats and with size-split files, start triggers on a frame or a decoded signal, and
 * file-creation errors. They also cover a DBC-driven signal logger, the list of log formats, and
 * replaying a recorded KME50 file. Setup adds sources ch0 and ch1 and remembers each node a test
 * adds, so that disposing it stops the measurement and deletes them. StatusRecorder subscribes to
 * node statuses under its own client id and collects them on a background task, and
 * WaitForFileAsync polls because loggers save in the background. A frame sent on ch0 is logged
 * twice, as Tx on channel 0 and as Rx on channel 1.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.Protos.Status;

namespace CanKingService.Tests.EndToEnd;

/// <summary>Message and signal loggers, log replay and log-file queries through the running service.</summary>
[Collection(ServiceCollection.Name)]
public sealed class LogTests(ServiceFixture service) : IDisposable
{
    private readonly MeasurementService.MeasurementServiceClient _client = new(service.Channel);
    /// <summary>
    /// Each test instance writes its logs to a fresh temporary folder, which Dispose deletes with
    /// its contents.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();

    public void Dispose() => _folder.Delete(true);

    [Fact]
    public async Task A_message_logger_writes_KME50_plain_ASC_and_CSV_during_a_measurement()
    {
        var files = new Dictionary<LogFileFormat, string>
        {
            [LogFileFormat.Kme50] = "log.kme50",
            [LogFileFormat.PlainAsc] = "log.txt",
            [LogFileFormat.Csv] = "log.csv",
        };
        await using var setup = await Setup.CreateAsync(_client);
        foreach (var (format, name) in files)
        {
            await setup.AddTargetAsync(new TargetNodeProperties
            {
                BaseNode = new BaseNodeProperties { Identifier = name, Name = name },
                MessageLoggerSettings = new MessageLoggerSettings { FileName = Path.Combine(_folder.FullName, name), FileFormat = format },
            });
        }
        // A size limit of 1 makes the logger split its file, and the assertions below expect the
        // resulting parts.
        await setup.AddTargetAsync(new TargetNodeProperties
        {
            BaseNode = new BaseNodeProperties { Identifier = "parts", Name = "parts" },
            MessageLoggerSettings = new MessageLoggerSettings { FileName = Path.Combine(_folder.FullName, "parts.txt"), FileFormat = LogFileFormat.PlainAsc, SizeLimit = 1 },
        });

        await _client.StartMeasurementAsync(new Empty());
        // Two frames are sent on ch0: 0x123 with bytes 1, 2 and 0x456 with byte 3.
        await _client.SendMessagesAsync(new SendMessagesRequest { ChannelIdentifier = setup.Channel0, Frames = { RunTests.CanFrame(0x123, 1, 2), RunTests.CanFrame(0x456, 3) } });
        // Gives both frames time to reach the loggers before the stop.
        await Task.Delay(300);
        await _client.StopMeasurementAsync(new Empty());

        foreach (var name in files.Values)
        {
            Assert.True(await WaitForFileAsync(Path.Combine(_folder.FullName, name)), name);
        }
        // A file split at its size limit keeps each of its parts, under the part's own name.
        Assert.True(await WaitForFileAsync(Path.Combine(_folder.FullName, "parts-part1.txt")));
        // Once part1 exists, part0 must already be there.
        Assert.True(File.Exists(Path.Combine(_folder.FullName, "parts-part0.txt")));
        // Plain ASC lines contain the channel, hex id, CAN, direction, length and data bytes: the
        // Tx copy appears on channel 0 and the Rx copy on channel 1.
        Assert.Matches(@"0\s+123\s+CAN\s+Tx\s+2 01 02", File.ReadAllText(Path.Combine(_folder.FullName, "log.txt")));
        Assert.Matches(@"1\s+456\s+CAN\s+Rx\s+1 03", File.ReadAllText(Path.Combine(_folder.FullName, "log.txt")));
        Assert.Equal(["0,123,CAN,Tx,2,01,02", "1,123,CAN,Rx,2,01,02", "0,456,CAN,Tx,1,03", "1,456,CAN,Rx,1,03"],
            (await FramesInCsvAsync("log.csv")).Select(l => l[(l.IndexOf(',') + 1)..]));

        // Reads the KME50 back: both channels, the CAN protocol, and both directions are present.
        var channels = await _client.GetChannelsFromLogFileAsync(new GetChannelsFromLogFileRequest { LogFile = Path.Combine(_folder.FullName, "log.kme50") });
        Assert.Equal([0, 1], channels.Channels);
        Assert.Equal(["CAN", "CAN"], channels.Protocols);
        Assert.True(channels.HasRxFrames && channels.HasTxFrames);
    }

    [Fact]
    public async Task Frame_received_and_signal_value_triggers_start_loggers_and_the_status_stream_shows_their_states()
    {
        // Declared before the setup, so it is disposed after it and unsubscribes only once the
        // nodes are gone.
        await using var status = new StatusRecorder(_client, "log-status");
        await using var setup = await Setup.CreateAsync(_client);
        // The database processor follows ch1 only, so only the copies from ch1 get decoded
        // signals.
        await setup.AddDatabasesAsync(Databases.DatabaseTests.DataFile("vehicle.dbc"));
        var byFrame = new TriggerSettings { FrameReceivedTrigger = new FrameReceivedTrigger { FrameId = "0x101" } };
        var bySignal = new TriggerSettings
        {
            SignalValueTrigger = new SignalValueTrigger
            {
                FrameId = "0x100", SourceId = "ch1", SignalQualifiedName = "vehicle.EngineData.Speed", Operator = SignalValueTriggerOperator.Gt, SignalValue = 5,
            },
        };
        foreach (var (name, trigger) in new[] { ("frame", byFrame), ("signal", bySignal) })
        {
            await setup.AddTargetAsync(new TargetNodeProperties
            {
                BaseNode = new BaseNodeProperties { Identifier = name, Name = name },
                MessageLoggerSettings = new MessageLoggerSettings
                {
                    FileName = Path.Combine(_folder.FullName, name + ".csv"), FileFormat = LogFileFormat.Csv, StartTriggerSettings = { trigger },
                },
            });
        }
        Task WaitForAsync(string node, LoggerState state) => status.WaitForAsync(i => i.NodeId == node && i.LoggerStatus?.State == state);
        async Task SendAsync(params WriteFrame[] frames)
        {
            foreach (var frame in frames)
            {
                await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = setup.Channel0, Frame = frame });
                // Both channels' copies reach the loggers before the next frame is sent.
                await Task.Delay(50);
            }
        }

        await _client.StartMeasurementAsync(new Empty());
        // Both loggers report PreStart after the start, before any trigger frame arrives.
        await WaitForAsync("frame", LoggerState.PreStart);
        await WaitForAsync("signal", LoggerState.PreStart);
        // 0x50 matches no trigger, while 0x101 starts the frame-triggered logger.
        await SendAsync(RunTests.CanFrame(0x50), RunTests.CanFrame(0x101));
        await WaitForAsync("frame", LoggerState.Started);
        // The first byte 30 decodes to 3 and 100 to 10 (the signal-logger test shows 100 as
        // 10.0000), so only the second frame starts the signal logger; 0x60 follows after it.
        await SendAsync(RunTests.CanFrame(0x100, 30, 0), RunTests.CanFrame(0x100, 100, 0), RunTests.CanFrame(0x60));
        await WaitForAsync("signal", LoggerState.Started);
        await _client.StopMeasurementAsync(new Empty());
        await WaitForAsync("frame", LoggerState.Stopped);
        await WaitForAsync("signal", LoggerState.Stopped);

        var byFrameLog = await FramesInCsvAsync("frame.csv");
        // The triggering frame is itself the first one logged, and 0x50, sent before it, is not
        // logged.
        Assert.Contains(",101,CAN,", byFrameLog[0]);
        Assert.DoesNotContain(byFrameLog, l => l.Contains(",50,"));
        var bySignalLog = await FramesInCsvAsync("signal.csv");
        // The trigger fires on the decoded copy on channel 1; the copy from channel 0 may come just before or after.
        Assert.Matches(",100,CAN,(Rx|Tx),2,64,00$", bySignalLog[0]);
        // 1E hex is 30, which was sent before the trigger and is therefore absent.
        Assert.DoesNotContain(bySignalLog, l => l.EndsWith("1E,00"));
    }

    [Fact]
    public async Task A_log_file_that_cannot_be_created_gives_the_error_in_the_status_stream()
    {
        await using var setup = await Setup.CreateAsync(_client);
        // A folder already sitting at the log file's path makes creating the file fail.
        var taken = Directory.CreateDirectory(Path.Combine(_folder.FullName, "taken.kme50")).FullName;
        // Subscribed before the measurement starts, so the error status is recorded when it is
        // sent.
        await using var status = new StatusRecorder(_client, "log-errors");
        await setup.AddTargetAsync(new TargetNodeProperties
        {
            BaseNode = new BaseNodeProperties { Identifier = "taken", Name = "taken" },
            MessageLoggerSettings = new MessageLoggerSettings { FileName = taken, FileFormat = LogFileFormat.Kme50 },
        });

        await _client.StartMeasurementAsync(new Empty());
        await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = setup.Channel0, Frame = RunTests.CanFrame(0x123, 1) });
        await _client.StopMeasurementAsync(new Empty());

        var error = await status.WaitForAsync(i => i.NodeId == "taken" && i.ErrorStatus is not null);
        Assert.StartsWith("Could not create the file: ", error.ErrorStatus.Errors);
        // Nothing was written into the folder that blocked the file.
        Assert.Empty(Directory.GetFileSystemEntries(taken));
    }

    [Fact]
    public async Task A_signal_logger_writes_CSV_SIGNAL_through_a_DBC()
    {
        await using var setup = await Setup.CreateAsync(_client);
        await setup.AddDatabasesAsync(Databases.DatabaseTests.DataFile("vehicle.dbc"));
        var file = Path.Combine(_folder.FullName, "signals.csv");
        await setup.AddTargetAsync(new TargetNodeProperties
        {
            BaseNode = new BaseNodeProperties { Identifier = "signals", Name = "signals" },
            SignalLoggerSettings = new SignalLoggerSettings
            {
                FileName = file, FileFormat = LogFileFormat.CsvSignal,
                SignalFilter = new SignalFilterSettings { SelectedSignals = { "vehicle.EngineData.Speed", "vehicle.EngineData.Gear" } },
            },
        });

        await _client.StartMeasurementAsync(new Empty());
        // The first byte is 100 and the only other nonzero byte is 2; they are logged as Speed
        // 10.0000 and Gear 2.0000.
        await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = setup.Channel0, Frame = RunTests.CanFrame(0x100, 100, 0, 0, 2, 0, 0, 0, 0) });
        await Task.Delay(300);
        await _client.StopMeasurementAsync(new Empty());

        Assert.True(await WaitForFileAsync(file));
        var lines = File.ReadAllLines(file);
        Assert.Equal("Time,Speed [km/h],Gear", lines[0]);
        // Exactly one data row follows the header, ending with both values at four decimals.
        Assert.EndsWith(",10.0000,2.0000", Assert.Single(lines[1..]));
    }

    [Fact]
    public async Task GetLogFileFormats_lists_message_and_signal_formats_with_their_read_support()
    {
        async Task<LogFileFormatInfo[]> FormatsAsync(bool message, bool signal, bool read) =>
            [.. (await _client.GetLogFileFormatsAsync(new GetLogFileFormatsRequest { MessageLog = message, SignalLog = signal, ReadSupport = read })).Formats];

        var all = await FormatsAsync(true, true, false);
        // Single also checks that KME50 is listed only once.
        var kme50 = Assert.Single(all, f => f.Format == LogFileFormat.Kme50);
        Assert.Equal("kme50", kme50.Extension);
        Assert.Equal(["CAN", "CAN_FD"], kme50.SupportedProtocols);
        Assert.All([LogFileFormat.PlainAsc, LogFileFormat.Csv, LogFileFormat.CsvSignal], w => Assert.Contains(all, f => f.Format == w));
        // With read support requested, the CSV formats drop out while KME50 stays.
        var readable = (await FormatsAsync(true, true, true)).Select(f => f.Format).ToArray();
        Assert.Contains(LogFileFormat.Kme50, readable);
        Assert.DoesNotContain(LogFileFormat.Csv, readable);
        Assert.DoesNotContain(LogFileFormat.CsvSignal, readable);
        // Signal formats only, in exactly this order.
        Assert.Equal([LogFileFormat.CsvSignal, LogFileFormat.MdfSignal, LogFileFormat.Matlab, LogFileFormat.Famos, LogFileFormat.Mdf4XSignal],
            (await FormatsAsync(false, true, false)).Select(f => f.Format));
    }

    [Fact]
    public async Task A_log_replay_sends_a_KME50s_frames_onto_a_channel_in_the_recorded_order()
    {
        var recorded = Path.Combine(_folder.FullName, "recorded.kme50");
        // The ids are out of numeric order, so a replay that sorted frames by id would fail the
        // order check.
        var ids = new[] { 0x30, 0x10, 0x50, 0x20, 0x40 };
        // The recording setup is disposed, stopping the measurement and deleting its nodes, before
        // the replay setup adds ch0 and ch1 again.
        await using (var recording = await Setup.CreateAsync(_client))
        {
            await recording.AddTargetAsync(new TargetNodeProperties
            {
                BaseNode = new BaseNodeProperties { Identifier = "recorder", Name = "recorder" },
                MessageLoggerSettings = new MessageLoggerSettings { FileName = recorded, FileFormat = LogFileFormat.Kme50 },
            });
            await _client.StartMeasurementAsync(new Empty());
            foreach (var id in ids)
            {
                // Each frame's single data byte equals its id.
                await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = recording.Channel0, Frame = RunTests.CanFrame(id, (uint)id) });
                await Task.Delay(20);
            }
            await _client.StopMeasurementAsync(new Empty());
            Assert.True(await WaitForFileAsync(recorded));
        }

        await using var status = new StatusRecorder(_client, "log-replay");
        await using var setup = await Setup.CreateAsync(_client);
        // Maps log channel 0 onto source ch0 and plays the file once.
        await setup.AddSourceAsync(new SourceNodeProperties
        {
            BaseNode = new BaseNodeProperties { Identifier = "replay", Name = "replay" },
            LogReplaySettings = new LogReplaySettings { LogFile = recorded, ChannelIdentifiers = { ["0"] = "ch0" }, Iterations = 1 },
        });
        // Polls the history every 100 ms, at most 50 times, for ids received on ch1, skipping Tx
        // copies, until count ids have arrived.
        async Task<int[]> ReceivedAsync(int count)
        {
            int[] received = [];
            for (int i = 0; i < 50 && received.Length < count; i++)
            {
                await Task.Delay(100);
                var history = _client.GetDataFramesBeforeTimestamp(new GetDataFramesBeforeTimestampRequest { TimestampUs = ulong.MaxValue, MaxCount = 1000 });
                // The history is read in full each time, so the list still holds earlier passes.
                received = [.. (await history.ResponseStream.ReadAllAsync().ToListAsync()).SelectMany(f => f.Items).Where(f => f.SourceId == "ch1" && !f.Tx).Select(f => f.Id)];
            }
            return received;
        }

        await _client.StartMeasurementAsync(new Empty());
        // The replayed frames arrive on ch1 in the recorded order.
        Assert.Equal(ids, await ReceivedAsync(ids.Length));
        await status.WaitForAsync(i => i.NodeId == "replay" && i.LogReplayStatus?.State == LogReplayState.Started);
        // Stopping and restarting the replay plays the file once more; the history still holds the
        // first pass, hence the ids twice.
        await _client.StopLogReplayAsync(new IdentifierRequest { Identifier = "replay" });
        await status.WaitForAsync(i => i.NodeId == "replay" && i.LogReplayStatus?.State == LogReplayState.Stopped);
        await _client.StartLogReplayAsync(new IdentifierRequest { Identifier = "replay" });
        Assert.Equal(ids.Concat(ids), await ReceivedAsync(2 * ids.Length));
    }

    private async Task<string[]> FramesInCsvAsync(string name)
    {
        var path = Path.Combine(_folder.FullName, name);
        Assert.True(await WaitForFileAsync(path), name);
        // Keeps only frame rows, dropping header lines.
        return File.ReadAllLines(path).Where(l => l.Contains(",CAN,")).ToArray();
    }

    /// <summary>Waits, bounded, for a file the logger saves in the background.</summary>
    internal static async Task<bool> WaitForFileAsync(string path)
    {
        // Up to 50 checks 100 ms apart; a file that exists but is still empty counts as not ready.
        for (int i = 0; i < 50 && !(File.Exists(path) && new FileInfo(path).Length > 0); i++)
        {
            await Task.Delay(100);
        }
        // Returns false on timeout instead of throwing, leaving the assertion to the caller.
        return File.Exists(path) && new FileInfo(path).Length > 0;
    }

    /// <summary>The node statuses that one client receives while it is subscribed.</summary>
    private sealed class StatusRecorder : IAsyncDisposable
    {
        private readonly MeasurementService.MeasurementServiceClient _client;
        private readonly Metadata _headers;
        private readonly List<NodeStatus> _items = [];
        /// <summary>
        /// The background read loop, which ends when the server closes the status stream.
        /// </summary>
        private readonly Task _reading;

        public StatusRecorder(MeasurementService.MeasurementServiceClient client, string clientId)
        {
            _client = client;
            _headers = ServiceFixture.Client(clientId);
            // The subscription starts in the constructor, so statuses sent from then on are kept.
            var call = client.SubscribeForStatus(new Empty(), _headers);
            _reading = Task.Run(async () =>
            {
                using (call)
                {
                    while (await call.ResponseStream.MoveNext(CancellationToken.None))
                    {
                        // Locked because WaitForAsync reads the list from the test's thread while
                        // this task appends to it.
                        lock (_items)
                        {
                            _items.AddRange(call.ResponseStream.Current.Items);
                        }
                    }
                }
            });
        }

        /// <summary>Waits, bounded, for a status that matches.</summary>
        public async Task<NodeStatus> WaitForAsync(Func<NodeStatus, bool> match)
        {
            // Searches everything recorded so far, so a status that arrived earlier matches at
            // once; gives up after 50 tries 100 ms apart.
            for (int i = 0; i < 50; i++)
            {
                lock (_items)
                {
                    if (_items.FirstOrDefault(match) is { } found)
                    {
                        return found;
                    }
                }
                await Task.Delay(100);
            }
            throw new TimeoutException("No matching status");
        }

        public async ValueTask DisposeAsync()
        {
            // Unsubscribing makes the server end the stream, which lets the read loop finish;
            // awaiting it then passes on any read error.
            await _client.UnsubscribeFromStatusAsync(new Empty(), _headers);
            await _reading;
        }
    }

    /// <summary>Channels 0 and 1 as sources, plus the nodes a test adds; all are deleted again, stopped first.</summary>
    private sealed class Setup(MeasurementService.MeasurementServiceClient client) : IAsyncDisposable
    {
        private readonly List<string> _targets = [];
        private readonly List<string> _sources = [];
        private readonly List<string> _processors = [];

        /// <summary>
        /// ch0, the first source CreateAsync adds.
        /// </summary>
        public string Channel0 => _sources[0];

        public static async Task<Setup> CreateAsync(MeasurementService.MeasurementServiceClient client)
        {
            var setup = new Setup(client);
            // Two classic CAN sources at 500 kbit/s on channel numbers 0 and 1, named ch0 and ch1.
            foreach (var number in new[] { 0, 1 })
            {
                var id = "ch" + number;
                await client.AddSourceAsync(new AddOrUpdateSourceRequest
                {
                    Source = new SourceNodeProperties
                    {
                        BaseNode = new BaseNodeProperties { Identifier = id, Name = id },
                        ChannelSettings = new ChannelSettings
                        {
                            ChannelNumber = number,
                            CanConfiguration = new CanChannelConfiguration { CanMode = CanMode.Can, BusParamsBitRate = 500000 },
                        },
                    },
                });
                setup._sources.Add(id);
            }
            return setup;
        }

        public async Task AddSourceAsync(SourceNodeProperties source)
        {
            await client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = source });
            _sources.Add(source.BaseNode.Identifier);
        }

        public async Task AddTargetAsync(TargetNodeProperties target)
        {
            await client.AddTargetAsync(new AddOrUpdateTargetRequest { Target = target });
            _targets.Add(target.BaseNode.Identifier);
        }

        public async Task AddDatabasesAsync(string file)
        {
            // A fixed identifier, databases, placed after ch1, so a setup can hold only one
            // database node.
            await client.AddDataProcessorAsync(new AddOrUpdateDataProcessorRequest
            {
                DataProcessor = new DataProcessorNodeProperties
                {
                    BaseNode = new BaseNodeProperties { Identifier = "databases", Name = "databases" },
                    DatabasesSettings = new DatabasesSettings { DatabaseFiles = { file } },
                },
                PreviousNode = "ch1",
            });
            _processors.Add("databases");
        }

        public async ValueTask DisposeAsync()
        {
            // Stops only when online, since cleanup runs whether or not the test started a
            // measurement.
            if ((await client.GetOnlineStatusAsync(new Empty())).IsOnline)
            {
                await client.StopMeasurementAsync(new Empty());
            }
            // Targets go first, then processors, then sources, so each node goes before the ones
            // it follows.
            foreach (var id in _targets)
            {
                await client.DeleteTargetAsync(new IdentifierRequest { Identifier = id });
            }
            foreach (var id in _processors)
            {
                await client.DeleteDataProcessorAsync(new IdentifierRequest { Identifier = id });
            }
            foreach (var id in _sources)
            {
                await client.DeleteSourceAsync(new IdentifierRequest { Identifier = id });
            }
        }
    }
}
