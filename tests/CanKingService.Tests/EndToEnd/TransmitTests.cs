/*
 * Each test adds a pair of channel sources, sometimes with a traffic generator, and starts a
 * measurement. It then sends through the gRPC transmit calls on one channel and polls the stream
 * node with Run.ReceivedAsync until the frames received on the other channel meet a condition.
 * Each poll reads back every stored frame of the run, not only new ones, so conditions are written
 * on running totals such as "at least five frames". Disposing the Run stops the measurement and
 * deletes the sources even when an assertion throws, leaving the shared service empty for the next
 * test.
 */
using System.Text.RegularExpressions;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.Tests.EndToEnd;

/// <summary>
/// Transmit jobs on a started measurement, judged by the frames the stream node holds for the
/// other channel of the pair (CAN 0 to 1, LIN master 2 to slave 3).
/// </summary>
[Collection(ServiceCollection.Name)]
public sealed class TransmitTests(ServiceFixture service)
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own client on the fixture's
    /// shared channel.
    /// </summary>
    private readonly MeasurementService.MeasurementServiceClient _client = new(service.Channel);
    /// <summary>
    /// Fresh identifiers per test keep frames stored by earlier tests out of this test's results,
    /// since FramesAsync filters by source id.
    /// </summary>
    private readonly string _tx = Guid.NewGuid().ToString("D");
    private readonly string _rx = Guid.NewGuid().ToString("D");

    [Fact]
    public async Task SendMessage_and_SendMessages_reach_the_other_channel_with_their_flags()
    {
        // CAN FD mode is needed because one frame below carries 64 bytes, more than classic CAN
        // allows.
        await using var run = await StartCanAsync(CanMode.CanFd);
        var fd = Enumerable.Range(0, 64).Select(i => (uint)i).ToArray();

        await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = _tx, Frame = Can(0x123, [1, 2, 3], CanFrameFlag.Standard) });
        await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = _tx, Frame = Can(0x1234567, [4], CanFrameFlag.Extended) });
        // A remote request frame carries no data, so the expected data below is empty for it.
        await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = _tx, Frame = Can(0x7FF, [], CanFrameFlag.Rtr) });
        await _client.SendMessagesAsync(new SendMessagesRequest
        {
            ChannelIdentifier = _tx,
            Frames = { Can(0x100, fd, CanFrameFlag.Fd, CanFrameFlag.FdBrs), Can(0x101, [9, 9], CanFrameFlag.Standard) },
        });

        // ReceivedAsync returns whatever it has after its three second limit, so a shortfall fails
        // the assertions below instead of hanging.
        var frames = await run.ReceivedAsync(f => f.Length >= 5);
        Assert.Equal([0x123, 0x1234567, 0x7FF, 0x100, 0x101], frames.Select(f => f.Id));
        Assert.Equal([[1u, 2u, 3u], [4u], [], fd, [9u, 9u]], frames.Select(f => f.Data.ToArray()));
        // The receiver adds Standard to every 11-bit frame, even one sent with only Rtr or Fd
        // flags. The comparison is order sensitive: Rtr comes before Standard, Standard before Fd.
        Assert.Equal(
            [[CanFrameFlag.Standard], [CanFrameFlag.Extended], [CanFrameFlag.Rtr, CanFrameFlag.Standard],
             [CanFrameFlag.Standard, CanFrameFlag.Fd, CanFrameFlag.FdBrs], [CanFrameFlag.Standard]],
            frames.Select(f => f.CanFrameFlags.Flags.ToArray()));

        // A burst of one id: each frame ends one bus frame time after the one before, so none is taken for a repeat.
        var burst = Enumerable.Range(0, 80).Select(i => (uint)i).ToArray();
        // Eighty frames with id 0x180, each carrying its own index as its single data byte.
        await _client.SendMessagesAsync(new SendMessagesRequest { ChannelIdentifier = _tx, Frames = { burst.Select(i => Can(0x180, [i], CanFrameFlag.Standard)) } });
        var all = await run.ReceivedAsync(f => f.Length >= 5 + burst.Length);
        // A frame after the first five that is not id 0x180 maps to uint.MaxValue, which can never
        // equal an index from 0 to 79. So an extra, missing or reordered frame fails the
        // comparison.
        Assert.Equal(burst, all.Skip(5).Select(f => f.Id == 0x180 ? f.Data.Single() : uint.MaxValue));
    }

    [Fact]
    public async Task A_data_length_the_mode_does_not_allow_is_refused_by_the_channel()
    {
        await using var run = await StartCanAsync(CanMode.CanFd);
        // Counting matches before and after the send ties a new canERR_PARAM line for channel 0 to
        // this test, even if earlier tests logged one.
        var refused = new Regex(@"\[canWrite\] .*status=canERR_PARAM, channel=0");
        var before = refused.Count(service.Output);

        // Nine bytes is not a CAN FD data length; above 8 only 12, 16, 20, 24, 32, 48 and 64 are
        // allowed.
        await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = _tx, Frame = Can(0x200, [1, 2, 3, 4, 5, 6, 7, 8, 9], CanFrameFlag.Fd) });
        // A valid frame sent afterwards shows that the channel still transmits. It also marks a
        // point by which the refused frame would have arrived.
        await _client.SendMessageAsync(new SendMessageRequest { ChannelIdentifier = _tx, Frame = Can(0x201, [1], CanFrameFlag.Standard) });

        Assert.Equal([0x201], (await run.ReceivedAsync(f => f.Length >= 1)).Select(f => f.Id));
        // The whole service output is the failure message, so a failing run shows the log.
        Assert.True(refused.Count(service.Output) > before, service.Output);
    }

    [Fact]
    public async Task Lin_slave_response_is_set_requested_and_cleared_and_a_wakeup_is_sent()
    {
        // Channel 2 is the master and channel 3 the slave, both at 19200 bit/s.
        await using var run = await StartLinAsync();

        // The master sends two frames with id 0x20, which the slave must receive in order.
        await _client.SendMessagesAsync(new SendMessagesRequest { ChannelIdentifier = _tx, Frames = { Lin(0x20, [1]), Lin(0x20, [2]) } });
        var sent = await run.ReceivedAsync(f => f.Count(x => x.Id == 0x20) >= 2);
        Assert.Equal([[1u], [2u]], sent.Where(f => f.Id == 0x20).Select(f => f.Data.ToArray()));

        // The response data for id 0x10 is set on the slave, which answers when the master
        // requests that id.
        await _client.UpdateLinMessageAsync(new UpdateLinMessageRequest { ChannelIdentifier = _rx, Frame = Lin(0x10, [5, 6, 7]) });
        // The request is repeated, up to twenty times, until a reply that carries data is seen on
        // the master.
        var response = await RequestUntilAsync(run, f => f.Data.Count > 0);
        Assert.Equal([5u, 6u, 7u], response.Data);
        // The reply is read on the master's channel, so its only flag is Rx.
        Assert.Equal([LinFrameFlag.Rx], response.LinFrameFlags.Flags);

        await _client.ClearLinMessageAsync(new ClearLinMessageRequest { ChannelIdentifier = _rx, FrameId = 0x10 });
        // After clearing, a request is expected to give a reply flagged NoData and without data.
        var none = await RequestUntilAsync(run, f => f.LinFrameFlags.Flags.Contains(LinFrameFlag.NoData));
        Assert.Empty(none.Data);

        await _client.SendLinWakeupFrameAsync(new SendLinWakeupFrameRequest { ChannelIdentifier = _tx, Count = 2, Interval = 5 });
        var wakeups = await run.ReceivedAsync(f => f.Count(IsWakeup) >= 2);
        Assert.Equal(2, wakeups.Count(IsWakeup));

        // The null check covers frames whose LinFrameFlags message is unset, which protobuf leaves
        // null.
        static bool IsWakeup(Frame f) => f.LinFrameFlags?.Flags.Contains(LinFrameFlag.WakeupFrame) == true;
    }

    [Fact]
    public async Task Periodic_transmission_repeats_at_its_period_follows_an_update_and_stops()
    {
        await using var run = await StartCanAsync(CanMode.Can);
        // One frame every 20 ms, sent singly since the burst size is 1.
        var settings = Periodic(_tx, Can(0x300, [1], CanFrameFlag.Standard), 20);

        // The returned identifier names this transmission in the update and stop calls.
        var id = (await _client.StartPeriodicTransmissionAsync(new StartPeriodicTransmissionRequest { Settings = settings })).PeriodicTransmissionIdentifier;
        await run.ReceivedAsync(f => f.Length >= 6);
        var updated = Periodic(_tx, Can(0x300, [2], CanFrameFlag.Standard), 5);
        await _client.UpdatePeriodicTransmissionAsync(new UpdatePeriodicTransmissionRequest { Identifier = id, Settings = updated });
        // Twelve frames with the new data give enough gaps for a stable median of the faster
        // period.
        await run.ReceivedAsync(f => f.Count(x => x.Data[0] == 2) >= 12);
        await _client.StopPeriodicTransmissionAsync(new IdentifierRequest { Identifier = id });
        // The condition never holds, so this waits the full 200 ms and lets frames already in
        // flight arrive before the snapshot.
        var stopped = await run.ReceivedAsync(_ => false, 200);

        var slow = Gap(stopped.Where(f => f.Data[0] == 1));
        var fast = Gap(stopped.Where(f => f.Data[0] == 2));
        // Median gaps near 20000 and 5000 µs give a ratio near 4. The range allows timing jitter,
        // but a ratio near 1, from an ignored update, fails.
        Assert.InRange(slow / fast, 1.5, 6);
        // A second wait must add no frames, which shows the stop held.
        Assert.Equal(stopped.Length, (await run.ReceivedAsync(_ => false, 100)).Length);

        // Once stopped, the identifier is unknown, so updating it is refused.
        var unknown = await Assert.ThrowsAsync<RpcException>(() => _client.UpdatePeriodicTransmissionAsync(new UpdatePeriodicTransmissionRequest { Identifier = id, Settings = updated }).ResponseAsync);
        Assert.Equal(StatusCode.InvalidArgument, unknown.StatusCode);
        Assert.Equal("The periodic transmission was not found.", unknown.Status.Detail);

        // The median gap between frames, in microseconds.
        static double Gap(IEnumerable<Frame> frames)
        {
            // Timestamps become doubles so that the gaps, and the ratio of their medians, are
            // floating point.
            var times = frames.Select(f => (double)f.TimeUs).ToArray();
            // Each time is paired with the next one and the differences are sorted. For example,
            // times 0, 20, 41 and 60 give gaps 19, 20 and 21, and index 3 / 2 = 1 picks 20. For an
            // even count, the upper of the two middle gaps is picked.
            var gaps = times.Zip(times.Skip(1), (a, b) => b - a).Order().ToArray();
            return gaps[gaps.Length / 2];
        }
    }

    [Fact]
    public async Task Queued_messages_are_sent_waited_or_in_the_background_and_can_be_stopped()
    {
        await using var run = await StartCanAsync(CanMode.Can);

        // No flags are given, so Can builds each frame with an empty CAN flag list.
        var waited = new QueueMessagesRequest { ChannelIdentifier = _tx, SeparationTimeMs = 5, Frames = { Can(0x400, [1]), Can(0x401, [2]), Can(0x402, [3]) } };
        await _client.QueueMessagesAsync(waited);
        Assert.Equal([0x400, 0x401, 0x402], (await run.ReceivedAsync(f => f.Length >= 3)).Select(f => f.Id));
        // Without NoWait, the queued transmission is expected to be finished and gone once its
        // frames have arrived.
        Assert.Empty(await QueuedAsync());

        // NoWait returns an identifier at once. At 20 ms apart, 100 frames take about two seconds,
        // leaving time to inspect the queue and stop it.
        var background = new QueueMessagesRequest { ChannelIdentifier = _tx, SeparationTimeMs = 20, NoWait = true };
        background.Frames.AddRange(Enumerable.Range(0, 100).Select(i => Can(0x500, [(uint)i])));
        var id = (await _client.QueueMessagesAsync(background)).QueuedTransmissionIdentifier;
        await run.ReceivedAsync(f => f.Length >= 5);
        var running = Assert.Single(await QueuedAsync());
        // The tuple compares identifier, channel, frame count and finished state in one assertion.
        Assert.Equal((id, _tx, 100u, false), (running.Identifier, running.ChannelIdentifier, running.TotalFrames, running.Finished));

        await _client.StopQueuedTransmissionAsync(new IdentifierRequest { Identifier = id });
        var stopped = await FinishedAsync(id);
        // The five frames waited for include the three from the first queue, so at least two
        // background frames were sent. At most 99 shows the stop came before the end.
        Assert.InRange(stopped.SentFrames, 2u, 99u);
        // Every frame the queue reports as sent must arrive, plus the three earlier ones, and no
        // more.
        Assert.Equal(stopped.SentFrames + 3, (uint)(await run.ReceivedAsync(f => f.Length >= stopped.SentFrames + 3)).Length);

        // A random identifier names no queued transmission.
        var unknown = await Assert.ThrowsAsync<RpcException>(() => _client.StopQueuedTransmissionAsync(new IdentifierRequest { Identifier = Guid.NewGuid().ToString() }).ResponseAsync);
        Assert.Equal(StatusCode.InvalidArgument, unknown.StatusCode);
    }

    [Fact]
    public async Task Traffic_generator_sends_while_started_and_not_while_stopped()
    {
        var generator = Guid.NewGuid().ToString("D");
        // The generator's settings name its channel "transmit 0", the name Channel gives to
        // channel 0.
        await using var run = await StartCanAsync(CanMode.Can, new SourceNodeProperties
        {
            BaseNode = new BaseNodeProperties { Identifier = generator, Name = "generator" },
            TrafficGeneratorSettings = Periodic("transmit 0", Can(0x600, [6], CanFrameFlag.Standard), 10),
        });

        // Three frames show the generator runs from the start of the measurement.
        await run.ReceivedAsync(f => f.Length >= 3);
        await _client.StopTrafficGeneratorAsync(new IdentifierRequest { Identifier = generator });
        // The full 700 ms wait lets frames in flight after the stop arrive. The next 200 ms must
        // then add none.
        var stopped = await run.ReceivedAsync(_ => false, 700);
        Assert.Equal(stopped.Length, (await run.ReceivedAsync(_ => false, 200)).Length);

        await _client.StartTrafficGeneratorAsync(new IdentifierRequest { Identifier = generator });
        Assert.True((await run.ReceivedAsync(f => f.Length >= stopped.Length + 3)).Length >= stopped.Length + 3);
        // Every frame received before the restart must have id 0x600 and the single data byte 6,
        // formatted as hex id and data.
        Assert.All(stopped, f => Assert.Equal("600:6", $"{f.Id:X}:{string.Join(',', f.Data)}"));
    }

    [Fact]
    public async Task A_simulated_traffic_generator_stops_after_its_number_of_messages()
    {
        var generator = Guid.NewGuid().ToString("D");
        var settings = Periodic("transmit 0", Can(0x601, [1], CanFrameFlag.Standard), 10);
        // The generator is to stop by itself after three messages.
        settings.NumberOfMessages = 3;
        var source = new SourceNodeProperties { BaseNode = new BaseNodeProperties { Identifier = generator, Name = "simulated" }, TrafficGeneratorSettings = settings };
        // The transmit channel is added separately here, because this test builds its sources by
        // hand instead of through StartAsync.
        await _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = Channel(_tx, 0, new ChannelSettings { CanConfiguration = new CanChannelConfiguration { CanMode = CanMode.Can, BusParamsBitRate = 500000 } }) });
        await _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = source });
        // settings is the object assigned into source, so changing its channel identifier and
        // sending the update moves the generator to SimulateReceiver.
        settings.ChannelIdentifier = "SimulateReceiver";
        await _client.UpdateSourceAsync(new AddOrUpdateSourceRequest { Source = source });
        // Simulated frames reach the stream through a data processor, here one that passes them.
        var filter = Guid.NewGuid().ToString("D");
        var passing = new DataProcessorNodeProperties { BaseNode = new BaseNodeProperties { Identifier = filter, Name = "filter" }, CanMessageFilterSettings = new() { FilterType = CanMessageFilterType.NotMatch, StdCanIds = "0x601" } };
        // PreviousNode places the filter after the generator.
        await _client.AddDataProcessorAsync(new AddOrUpdateDataProcessorRequest { DataProcessor = passing, PreviousNode = generator });
        // The Run is built by hand, so disposal deletes the channel and the generator. The filter
        // is deleted in the finally block.
        await using var run = new Run(this, [_tx, generator]);
        try
        {
            await _client.StartMeasurementAsync(new Empty());

            // The frames are read from the generator's own source id. The condition never holds if
            // only three frames come, so it waits the full second and the count must be exactly
            // three.
            Assert.Equal(3, (await run.ReceivedAsync(f => f.Length > 3, 1000, generator)).Length);
        }
        finally
        {
            // Stopping here makes the Run's disposal find the service offline and skip its own
            // stop.
            await _client.StopMeasurementAsync(new Empty());
            await _client.DeleteDataProcessorAsync(new IdentifierRequest { Identifier = filter });
        }
    }

    /// <summary>Requests frame 0x10 from the master until the master receives a frame that matches.</summary>
    private async Task<Frame> RequestUntilAsync(Run run, Func<Frame, bool> match)
    {
        // At most twenty requests are sent.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var seen = (await run.ReceivedAsync(_ => false, 0)).Length;
            await _client.RequestLinMessageAsync(new RequestLinMessageRequest { ChannelIdentifier = _tx, FrameId = 0x10 });
            var frames = (await run.ReceivedAsync(f => f.Length > seen, 1000, _tx)).Skip(seen).ToArray();
            if (frames.FirstOrDefault(match) is { } frame)
            {
                return frame;
            }
        }
        // Reached only when none of the twenty attempts gave a matching frame.
        throw new TimeoutException("No matching response.");
    }

    private async Task<QueuedTransmission[]> QueuedAsync() =>
        [.. (await _client.GetQueuedTransmissionsAsync(new Empty())).Transmissions.Where(t => t.ChannelIdentifier == _tx)];

    private async Task<QueuedTransmission> FinishedAsync(string id)
    {
        // Polls every 20 ms. It returns once the transmission is finished, or after about three
        // seconds regardless, leaving the judgement to the caller's assertions. Single throws if
        // the identifier is no longer listed.
        for (var waited = 0; ; waited += 20)
        {
            var transmission = (await QueuedAsync()).Single(t => t.Identifier == id);
            if (transmission.Finished || waited > 3000)
            {
                return transmission;
            }
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Every interval sends a burst of one frame.
    /// </summary>
    private static PeriodicTransmissionSettings Periodic(string channel, WriteFrame frame, int intervalMs) =>
        new() { ChannelIdentifier = channel, Frame = frame, ConstantIntervalMs = intervalMs, ConstantBurstSize = 1 };

    private static WriteFrame Can(int id, uint[] data, params CanFrameFlag[] flags)
    {
        // The flags message is created even when no flag is given, which marks the frame as CAN.
        var frame = new WriteFrame { Id = id, CanFrameFlags = new CanFrameFlags() };
        frame.Data.AddRange(data);
        frame.CanFrameFlags.Flags.AddRange(flags);
        return frame;
    }

    private static WriteFrame Lin(int id, uint[] data)
    {
        // An empty LinFrameFlags message marks the frame as LIN.
        var frame = new WriteFrame { Id = id, LinFrameFlags = new LinFrameFlags() };
        frame.Data.AddRange(data);
        return frame;
    }

    private Task<Run> StartCanAsync(CanMode mode, params SourceNodeProperties[] more)
    {
        // 500 kbit/s nominal and 2 Mbit/s data phase, both sampled at 80 percent. Both channels
        // get the same configuration.
        var configuration = new CanChannelConfiguration
        {
            CanMode = mode,
            BusParamsBitRate = 500000,
            BusParamsSamplePoint = 80,
            BusParamsBitRateFd = 2000000,
            BusParamsSamplePointFd = 80,
        };
        // Extra sources, such as a traffic generator, are added after the two channels.
        return StartAsync([
            Channel(_tx, 0, new ChannelSettings { CanConfiguration = configuration }),
            Channel(_rx, 1, new ChannelSettings { CanConfiguration = configuration }),
            .. more]);
    }

    private Task<Run> StartLinAsync() => StartAsync([
        Channel(_tx, 2, new ChannelSettings { LinConfiguration = new LinChannelConfiguration { BitRate = 19200, MasterMode = true } }),
        Channel(_rx, 3, new ChannelSettings { LinConfiguration = new LinChannelConfiguration { BitRate = 19200 } })]);

    private static SourceNodeProperties Channel(string id, int number, ChannelSettings settings)
    {
        // Changes the passed settings in place before wrapping them.
        settings.ChannelNumber = number;
        // The name "transmit N" is what generator settings use to refer to a channel.
        return new SourceNodeProperties { BaseNode = new BaseNodeProperties { Identifier = id, Name = "transmit " + number }, ChannelSettings = settings };
    }

    private async Task<Run> StartAsync(SourceNodeProperties[] sources)
    {
        var run = new Run(this, sources.Select(s => s.BaseNode.Identifier).ToArray());
        foreach (var source in sources)
        {
            await _client.AddSourceAsync(new AddOrUpdateSourceRequest { Source = source });
        }
        // The measurement starts only after every source has been added.
        await _client.StartMeasurementAsync(new Empty());
        return run;
    }

    /// <summary>A started measurement on the added sources; disposing stops it if it still runs and deletes them.</summary>
    private sealed class Run(TransmitTests test, string[] sources) : IAsyncDisposable
    {
        /// <summary>
        /// The frames one channel (by default the receiving one) received in this run so far, once
        /// <paramref name="done"/> holds for them or after a bounded wait.
        /// </summary>
        public async Task<Frame[]> ReceivedAsync(Func<Frame[], bool> done, int waitMs = 3000, string? channel = null)
        {
            // Polls every 20 ms until done holds or waitMs has passed. Only the delays count
            // toward waitMs, so the real wait is longer by the time the calls take. With waitMs 0
            // this is a single snapshot.
            var frames = await FramesAsync(channel ?? test._rx);
            for (var waited = 0; waited < waitMs && !done(frames); waited += 20)
            {
                await Task.Delay(20);
                frames = await FramesAsync(channel ?? test._rx);
            }
            return frames;
        }

        private async Task<Frame[]> FramesAsync(string channel)
        {
            // The largest timestamp asks for every stored frame, up to 10000, sent back as a
            // stream of batches.
            using var call = test._client.GetDataFramesBeforeTimestamp(new GetDataFramesBeforeTimestampRequest { TimestampUs = ulong.MaxValue, MaxCount = 10000 });
            var frames = new List<Frame>();
            await foreach (var batch in call.ResponseStream.ReadAllAsync())
            {
                // Keeps frames received on the given source and drops those it transmitted.
                frames.AddRange(batch.Items.Where(f => f.SourceId == channel && !f.Tx));
            }
            return [.. frames];
        }

        public async ValueTask DisposeAsync()
        {
            // Stopping only when online lets tests that already stopped the measurement dispose
            // safely.
            if ((await test._client.GetOnlineStatusAsync(new Empty())).IsOnline)
            {
                await test._client.StopMeasurementAsync(new Empty());
            }
            // Deleting in reverse of adding order removes extra sources such as a generator before
            // the channels.
            foreach (var source in sources.Reverse())
            {
                await test._client.DeleteSourceAsync(new IdentifierRequest { Identifier = source });
            }
        }
    }
}
