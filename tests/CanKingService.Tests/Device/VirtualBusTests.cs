/*
 * Drives the device SDK against the interface hardware's channels. It checks what the device guide
 * reports, then sends a CAN FD frame and a CAN XL frame from channel 0 to channel 1, and runs a
 * LIN master and slave exchange on channels 2 and 3. Each test opens its channels, waits for the
 * expected frame with a bounded polling read and closes the channels in finally, so the next test
 * finds them free.
 */
using Kvaser.CanLib;
using Kvaser.Sdk;
using Kvaser.Sdk.Can;
using Kvaser.Sdk.Lin;

namespace CanKingService.Tests.Device;

/// <summary>
/// The device SDK on the stand-in interface hardware: by default an XL-capable CAN FD pair on one bus
/// (channels 0 and 1) and a CAN FD/LIN pair on another (channels 2 and 3).
/// </summary>
[Collection(Name)]
public sealed class VirtualBusTests
{
    /// <summary>
    /// Tests sharing this collection name run one after another, which keeps them from opening the
    /// same channels at once.
    /// </summary>
    public const string Name = "Virtual bus";

    /// <summary>
    /// Enumerates the devices afresh and picks the one channel of type T with the number; Single
    /// throws if none or several match.
    /// </summary>
    private static T Channel<T>(int number) => DeviceGuide.Devices().SelectMany(d => d.Channels).OfType<T>().Single(c => ((IChannel)c!).Number == number);

    /// <summary>
    /// Keeps reading batches until one holds a frame that passes match, skipping other frames and
    /// null results; the same 5 second token is passed to every read to bound the wait.
    /// </summary>
    private static async Task<TFrame> Read<TFrame>(Func<CancellationToken, ValueTask<TFrame[]>> read, Func<TFrame, bool> match)
        where TFrame : class
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        while (true)
        {
            var frame = (await read(cts.Token))?.FirstOrDefault(match);
            if (frame is not null)
            {
                return frame;
            }
        }
    }

    [Fact]
    public void The_guide_lists_the_devices_with_their_channels_protocols_and_capabilities()
    {
        var devices = DeviceGuide.Devices();

        Assert.Equal(2, devices.Count);
        Assert.All(devices, d => Assert.False(d.IsVirtual));
        Assert.Equal([0, 1], devices[0].Channels.Select(c => c.Number));
        Assert.Equal([2, 3], devices[1].Channels.Select(c => c.Number));
        Assert.Equal(Protocols.CAN | Protocols.CAN_FD, devices[0].Protocols);
        Assert.Equal(Protocols.CAN | Protocols.CAN_FD | Protocols.LIN, devices[1].Protocols);
        var fd = Assert.IsAssignableFrom<ICanChannel>(devices[0].Channels[1]);
        Assert.True(fd.CanChannelCapabilities.HasFlag(CanChannelCapabilities.CanFd | CanChannelCapabilities.ExBusparamsTq));
        Assert.False(fd.CanChannelCapabilities.HasFlag(CanChannelCapabilities.LinHybrid));
        Assert.Equal(80e6, fd.ClockFrequency);
        Assert.All(devices[1].Channels, c => Assert.IsAssignableFrom<ILinChannel>(c));
        // A second enumeration must give equal devices, so listing is repeatable.
        Assert.Equal(devices, DeviceGuide.Devices(), new DeviceEqualityComparer());
    }

    [Fact]
    public async Task A_CAN_FD_frame_reaches_the_other_channel_and_comes_back_to_the_sender_as_a_tx_ack()
    {
        var tx = Channel<ICanChannel>(0);
        var rx = Channel<ICanChannel>(1);
        var speeds = BusSpeedCalculatorFD.GetBusSpeedCombinations([500000], [2000000], tx.ClockFrequency).First();
        var timing = new CanBusTimingConfiguration(new CanBusTimingParams(speeds.ArbitrationBusSpeed.BusParams, 500000, 800),
                                                   new CanBusTimingParams(speeds.DataBusSpeeds[0].BusParams, 2000000, 800));
        // Both channels share one time domain, and the stopwatch starts right after it is created,
        // so a received timestamp in seconds must lie between zero and the elapsed time.
        Canlib.kvTimeDomainCreate(out var domain);
        var sinceDomain = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            Assert.True(tx.Open(CanMode.CanFd, CanAccessMode.InitAccess, timing, false, domain) && tx.BusOn());
            Assert.True(rx.Open(CanMode.CanFd, CanAccessMode.InitAccess, timing, false, domain) && rx.BusOn());
            byte[] data = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12];

            Assert.True(tx.Write(0x123, data, 12, CanFrameFlags.FdFdf | CanFrameFlags.FdBrs));

            var received = await Read(rx.ReadWaitAsync, f => f.Id == 0x123);
            // The frame was written without Std, yet it arrives with Std added to the FD flags.
            Assert.Equal(CanFrameFlags.Std | CanFrameFlags.FdFdf | CanFrameFlags.FdBrs, received.Flags);
            // Data may be longer than the frame, so only the first DataLength bytes are compared.
            Assert.Equal(data, received.Data.Take(received.DataLength));
            Assert.InRange(received.Time, 0, sinceDomain.Elapsed.TotalSeconds);
            // The sender reads its own frame back with Tx set, as a transmit acknowledgement.
            var ack = await Read(tx.ReadWaitAsync, f => f.Id == 0x123);
            Assert.True(ack.Tx);
            // Counters are read under the bus status SyncObject so they are not read while being
            // updated.
            lock (rx.BusStatus.SyncObject)
            {
                Assert.Equal((1, 0), (rx.BusStatus.RxMessageCounter, rx.BusStatus.TxMessageCounter));
            }

            lock (tx.BusStatus.SyncObject)
            {
                Assert.Equal((0, 1), (tx.BusStatus.RxMessageCounter, tx.BusStatus.TxMessageCounter));
            }
        }
        finally
        {
            tx.Close();
            rx.Close();
            // The time domain is deleted only after both channels that use it are closed.
            Canlib.kvTimeDomainDelete(domain);
        }
    }

    [Fact]
    public async Task A_CAN_XL_frame_reaches_the_other_channel()
    {
        var tx = Channel<ICanChannel>(0);
        var rx = Channel<ICanChannel>(1);
        var timing = new CanBusTimingConfiguration(new CanBusTimingParams(null, 500000, 800), new CanBusTimingParams(null, 2000000, 800),
                                                   new CanBusTimingParams(null, 10000000, 700));
        try
        {
            Assert.True(tx.Open(CanMode.CanXl, CanAccessMode.InitAccess, timing) && tx.BusOn());
            Assert.True(rx.Open(CanMode.CanXl, CanAccessMode.InitAccess, timing) && rx.BusOn());
            // 300 bytes, more than the 64 a CAN FD frame can hold.
            var data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

            Assert.True(tx.Write(0x42, data, data.Length, CanFrameFlags.XlXlf));

            var received = await Read(rx.ReadWaitAsync, f => f.Id == 0x42);
            Assert.Equal(CanFrameFlags.Std | CanFrameFlags.XlXlf, received.Flags);
            Assert.Equal(data, received.Data.Take(received.DataLength));
            Assert.True((await Read(tx.ReadWaitAsync, f => f.Id == 0x42)).Tx);
            lock (rx.BusStatus.SyncObject)
            {
                Assert.Equal(1, rx.BusStatus.RxMessageCounter);
            }
        }
        finally
        {
            tx.Close();
            rx.Close();
        }
    }

    [Fact]
    public async Task A_LIN_header_is_answered_by_the_slave_response_and_by_no_data_once_cleared()
    {
        var master = Channel<ILinChannel>(2);
        var slave = Channel<ILinChannel>(3);
        try
        {
            Assert.True(master.Open(LinMode.Master, 19200) && master.BusOn(true, false));
            Assert.True(slave.Open(LinMode.Slave, 19200) && slave.BusOn(true, false));
            byte[] response = [0xA1, 0xB2, 0xC3, 0xD4];
            Assert.True(slave.UpdateMessage(0x10, response, 4));

            // A header is requested before every read, since one read may return without the
            // answer.
            var answered = await Read(ct => { master.RequestMessage(0x10); return master.ReadWaitAsync(ct); }, f => f.Id == 0x10 && f.DataLength == 4);
            Assert.Equal(LinFrameFlags.Rx, answered.Flags);
            Assert.Equal(response, answered.Data.Take(4));
            // The slave sees its own response as a transmitted frame.
            Assert.Equal(LinFrameFlags.Tx, (await Read(slave.ReadWaitAsync, f => f.Id == 0x10 && f.DataLength == 4)).Flags);

            Assert.True(slave.ClearMessage(0x10));
            // With the response cleared the header gets no answer, and the master reads a
            // zero-length frame flagged NoData.
            var unanswered = await Read(ct => { master.RequestMessage(0x10); return master.ReadWaitAsync(ct); }, f => f.Id == 0x10 && f.DataLength == 0);
            Assert.Equal(LinFrameFlags.NoData, unanswered.Flags);

            Assert.True(master.WriteWakeup(1, 0));
            await Read(slave.ReadWaitAsync, f => f.Flags.HasFlag(LinFrameFlags.WakeupFrame));
        }
        finally
        {
            master.Close();
            slave.Close();
        }
    }
}
