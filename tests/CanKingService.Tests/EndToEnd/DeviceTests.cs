/*
 * Checks the Device service end to end over the fixture's channel: the device list with each
 * channel's protocols and CAN capacity, bus parameters computed for requested bit rates, and the
 * device-change event stream. Every test uses one client built on the shared fixture channel. The
 * event test rewrites the fixture's channels file to add and then remove a device. Its finally
 * block writes the two-device content back, lists devices and unsubscribes, so later tests in the
 * collection see the usual list and no leftover subscription.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.Device;

namespace CanKingService.Tests.EndToEnd;

/// <summary>The Device service's jobs, called over the socket on the stand-in hardware.</summary>
[Collection(ServiceCollection.Name)]
public sealed class DeviceTests(ServiceFixture service)
{
    private readonly DeviceService.DeviceServiceClient _devices = new(service.Channel);

    [Fact]
    public async Task GetDevices_gives_each_channel_its_protocols_capabilities_clock_and_limits()
    {
        // The list is asked for both with and without virtual devices, and the counts must match,
        // so none of the configured devices here is virtual.
        var devices = (await _devices.GetDevicesAsync(new GetDevicesRequest { IncludeVirtual = true })).Devices;
        var nonVirtual = await _devices.GetDevicesAsync(new GetDevicesRequest());

        Assert.Equal(devices.Count, nonVirtual.Devices.Count);
        Assert.Equal(["VIF-XX", "VIF-HH"], devices.Select(d => d.ProductCode));
        Assert.Equal([0, 1], devices.Select(d => d.CardNumber));
        Assert.Equal(["CAN", "CAN FD", "LIN"], devices[1].Protocols);
        var channel = devices[1].Channels[1];
        // The second device's second channel has global number 3 and index 1 on its device, so the
        // first device owns global channels 0 and 1.
        Assert.Equal((3, 1), (channel.ChannelNumber, channel.ChannelNumberOnDevice));
        Assert.Equal(devices[1].Protocols, channel.Protocols);
        var capacity = channel.CanChannelCapacity;
        Assert.Equal(80_000_000, capacity.ClockFrequency);
        Assert.Equal(8_000_000, capacity.MaxBitRate);
        Assert.Contains(CanChannelCap.CanFD, capacity.ChannelCaps);
        Assert.Contains(CanChannelCap.BusStatistics, capacity.ChannelCaps);
        Assert.True(capacity.BusParamLimits.IsValid);
        // Min and max prescalers that differ show the limits describe a range rather than one
        // fixed value.
        Assert.True(capacity.BusParamLimits.ArbitrationMax.Prescaler > capacity.BusParamLimits.ArbitrationMin.Prescaler);
        Assert.True(capacity.BusParamLimits.DataMax.Phase1 > 0);
    }

    [Fact]
    public async Task Bus_speeds_are_computed_for_the_requested_bit_rates_within_the_channel_limits()
    {
        // These are the limits of global channel 0, the same channel the bus-speed calls below ask
        // about; the data-phase check at the end uses them.
        var limits = (await _devices.GetDevicesAsync(new GetDevicesRequest { IncludeVirtual = true })).Devices[0].Channels[0].CanChannelCapacity.BusParamLimits;

        // One request yields both classic settings for BitRate and CAN FD combinations whose
        // arbitration phase runs at BitRateArbitrationPhase.
        var forChannel = await _devices.GetCanChannelBusSpeedsAsync(new GetCanChannelBusSpeedsRequest { ChannelNumber = 0, BitRate = 300_000, BitRateArbitrationPhase = 400_000 });
        var classic = await _devices.GetClassicCanBusSpeedsAsync(new GetClassicCanBusSpeedsRequest { ChannelNumber = 0, BitRates = { 125_000, 1_000_000 } });
        // CAN FD combinations arrive as a server stream, so the combinations from every message
        // are gathered before checking.
        using var call = _devices.GetCanFdBusSpeeds(new GetCanFdBusSpeedsRequest { ChannelNumber = 0, BitRatesArbitrationPhase = { 500_000 }, BitRatesDataPhase = { 2_000_000, 4_000_000 } });
        var fd = new List<CanFDBusSpeedCombination>();
        while (await call.ResponseStream.MoveNext())
        {
            fd.AddRange(call.ResponseStream.Current.AvailableBusSpeedsFd);
        }

        Assert.Contains(forChannel.AvailableBusSpeeds, s => s.BitRate == 300_000);
        Assert.Contains(forChannel.AvailableBusSpeedsFd, c => c.ArbitrationBusSpeed.BitRate == 400_000);
        // Distinct is needed because one bit rate may come with several parameter sets; the
        // distinct rates must still appear in the order they were requested.
        Assert.Equal([125_000, 1_000_000], classic.AvailableBusSpeeds.Select(s => s.BitRate).Distinct());
        // Each returned setting must reproduce its actual bit rate from the 80 MHz clock within
        // 0.1%: for example, prescaler 40 with 16 time quanta gives 80,000,000 / 640 = 125,000.
        Assert.All(classic.AvailableBusSpeeds, s => Assert.InRange(80e6 / (s.BusParams.Prescaler * s.BusParams.Tq), s.ActualBitRate * 0.999, s.ActualBitRate * 1.001));
        Assert.NotEmpty(fd);
        Assert.All(fd, c => Assert.Equal(500_000, c.ArbitrationBusSpeed.BitRate));
        // Sorted, since the order of the stream is not asserted.
        Assert.Equal([2_000_000, 4_000_000], fd.SelectMany(c => c.DataBusSpeeds).Select(s => s.BitRate).Distinct().Order());
        Assert.All(fd.SelectMany(c => c.DataBusSpeeds), s => Assert.InRange(s.BusParams.Phase2, limits.DataMin.Phase2, limits.DataMax.Phase2));

        // Channel 99 does not exist. The streaming call only surfaces its error on the first
        // MoveNext, so that is what its lambda awaits.
        var unknownChannelCalls = new Func<Task>[]
        {
            () => _devices.GetCanChannelBusSpeedsAsync(new GetCanChannelBusSpeedsRequest { ChannelNumber = 99 }).ResponseAsync,
            () => _devices.GetClassicCanBusSpeedsAsync(new GetClassicCanBusSpeedsRequest { ChannelNumber = 99, BitRates = { 500_000 } }).ResponseAsync,
            () => _devices.GetCanFdBusSpeeds(new GetCanFdBusSpeedsRequest { ChannelNumber = 99 }).ResponseStream.MoveNext(),
        };
        foreach (var unknownChannel in unknownChannelCalls)
        {
            var refused = await Assert.ThrowsAsync<RpcException>(unknownChannel);
            Assert.Equal(StatusCode.InvalidArgument, refused.StatusCode);
            Assert.Equal("The channel was not found.", refused.Status.Detail);
        }
    }

    [Fact]
    public async Task A_plugged_and_unplugged_device_reaches_the_subscriber_until_it_unsubscribes()
    {
        // Both subscriptions send the same client metadata, which is what makes one of them be
        // refused.
        var client = ServiceFixture.Client("device-events");
        using var first = _devices.SubscribeForEvents(new Empty(), client);
        using var second = _devices.SubscribeForEvents(new Empty(), client);
        try
        {
            // Only one subscription per client id holds: the other is refused, and once it is,
            // the one that holds is registered and no device change can pass it by.
            using var readTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var reads = new[] { first.ResponseStream.MoveNext(readTimeout.Token), second.ResponseStream.MoveNext(readTimeout.Token) };
            // The refused read ends first with an error, while the accepted one waits for an event
            // that has not happened yet, so WhenAny returns the refused one.
            var refusedRead = await Task.WhenAny(reads);
            var refused = await Assert.ThrowsAsync<RpcException>(() => refusedRead);
            Assert.Equal(StatusCode.FailedPrecondition, refused.StatusCode);
            // Keeps whichever call was not refused, together with its pending read.
            var (call, read) = refusedRead == reads[0] ? (second, reads[1]) : (first, reads[0]);

            // Rewriting the channels file adds a third entry to the device list; the pending read
            // should then report the change.
            File.WriteAllText(service.ChannelsFile, "xx@0,hh@1,c@2");
            var listed = await _devices.GetDevicesAsync(new GetDevicesRequest { IncludeVirtual = true });
            Assert.Equal("VIF-C", listed.Devices[2].ProductCode);
            Assert.True(await read);
            var plugged = call.ResponseStream.Current;
            Assert.Equal(DeviceEvent.ListChanged, plugged.EventType);
            // The new device adds one channel, numbered 4 after the four channels of the first two
            // devices.
            Assert.Equal([0, 1, 2, 3, 4], plugged.Devices.Items.SelectMany(d => d.Channels).Select(c => c.ChannelNumber));

            // No bit rate is given here, yet classic settings still come back, while channel 4
            // yields no CAN FD combinations at all.
            var classicOnly = await _devices.GetCanChannelBusSpeedsAsync(new GetCanChannelBusSpeedsRequest { ChannelNumber = 4 });
            Assert.NotEmpty(classicOnly.AvailableBusSpeeds);
            Assert.Empty(classicOnly.AvailableBusSpeedsFd);

            File.WriteAllText(service.ChannelsFile, "xx@0,hh@1");
            // Takes the next event whatever it is, which must be the removal that leaves two
            // devices.
            var unplugged = await Streams.Receive(call.ResponseStream, _ => true);
            Assert.Equal(2, unplugged.Devices.Items.Count);

            await _devices.UnsubscribeFromEventsAsync(new Empty(), client);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // After unsubscribing, the server ends the stream, so MoveNext returns false instead
            // of running into the 10 s timeout.
            Assert.False(await call.ResponseStream.MoveNext(timeout.Token));
        }
        finally
        {
            // Restores the two-device file even if an assertion failed midway, then lists devices
            // and unsubscribes again, so no subscription for this client id outlives the test.
            File.WriteAllText(service.ChannelsFile, "xx@0,hh@1");
            await _devices.GetDevicesAsync(new GetDevicesRequest());
            await _devices.UnsubscribeFromEventsAsync(new Empty(), client);
        }
    }
}
