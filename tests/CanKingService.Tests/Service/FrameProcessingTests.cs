/*
 * Tests the service's per-frame processing: CAN id filters, signal filters, J1939 decoding,
 * conversion to and from the protobuf frame with its fixed-position keys, and signal envelopes
 * built from streamed frames. Every test builds frames with the shared `Can` and `WithSignal`
 * helpers, which the logger trigger tests also import statically. Each test instance creates its
 * own service host and disposes it, so measurement state does not carry from one test to the next.
 */
using CanKingService.Data;
using CanKingService.DataFlows;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.Exceptions;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.Sdk.Can;
using Microsoft.Extensions.DependencyInjection;
using CanFrameFlags = Kvaser.Sdk.Can.CanFrameFlags;
using Frame = CanKingService.Data.Frame;

namespace CanKingService.Tests.Service;

/// <summary>
/// Tests in one xUnit collection run one after another, so these tests never overlap the other
/// virtual bus tests, including on the static number-base flag.
/// </summary>
[Collection(Device.VirtualBusTests.Name)]
public sealed class FrameProcessingTests : IDisposable
{
    private const string Source = "0f8fad5b-d9cb-469f-a165-70867728950e";
    private readonly ServiceProvider _services = ServiceHost.Create();
    private MeasurementManager Manager => _services.GetRequiredService<MeasurementManager>();

    public void Dispose() => _services.Dispose();

    /// <summary>
    /// Builds a frame from `Source` with data `[1, 2]` unless data is given; both length arguments
    /// follow the data length, so they are 2 by default.
    /// </summary>
    internal static Frame Can(int id, CanFrameFlags flags = CanFrameFlags.Std, ulong timeUs = 0, string source = Source, byte[]? data = null) =>
        new(source, "src", 0, id, data ?? [1, 2], data?.Length ?? 2, data?.Length ?? 2, flags, timeUs: timeUs);

    /// <summary>
    /// Adds the signal to the frame's own dictionary and returns that same frame, so calls can be
    /// nested to give one frame several signals.
    /// </summary>
    internal static Frame WithSignal(Frame frame, string name, double value)
    {
        frame.DoubleSignalValues[name] = new DoubleValue(name, "", value);
        return frame;
    }

    [Fact]
    public async Task The_CAN_message_filter_passes_or_blocks_listed_ids_per_id_kind()
    {
        var commands = _services.GetRequiredService<CommandExceptionsService>();
        // With `NotMatch` the listed ids are the ones that pass. The hex `0x10` is stored and
        // shown as decimal 16, and the space after the comma is dropped.
        var pass = new CanMessageFilter(commands, new CanMessageFilterSettings { FilterType = CanMessageFilterType.NotMatch, StdCanIds = "1-5, 0x10" });
        Assert.Equal("1-5,16", pass.StdCanIdsString);
        Assert.True(pass.PassFilter(Can(0x3)));
        Assert.True(pass.PassFilter(Can(0x10)));
        Assert.False(pass.PassFilter(Can(0x7)));
        // With no extended ids listed, no extended frame passes.
        Assert.False(pass.PassFilter(Can(0x3, CanFrameFlags.Ext)));

        // With `Match` the listed ids are the ones that are blocked, so the next id, `0x18FEF101`,
        // passes.
        var block = new CanMessageFilter(commands, new CanMessageFilterSettings { FilterType = CanMessageFilterType.Match, ExtCanIds = "0x18FEF100" });
        Assert.False(block.PassFilter(Can(0x18FEF100, CanFrameFlags.Ext)));
        Assert.True(block.PassFilter(Can(0x18FEF101, CanFrameFlags.Ext)));

        // A call that asked for hex reads ids without a prefix as hex, whatever base another call asks for.
        StringToIntConverter.UseHexNumericBase = true;
        // This false is set inside `Task.Run`, and it does not reach the filter built below, which
        // still reads `10-1F` as 16 to 31.
        await Task.Run(() => StringToIntConverter.UseHexNumericBase = false);
        var hex = new CanMessageFilter(commands, new CanMessageFilterSettings { FilterType = CanMessageFilterType.NotMatch, StdCanIds = "10-1F" });
        Assert.Equal("10-1F", hex.StdCanIdsString);
        Assert.True(hex.PassFilter(Can(0x1F)));

        // These are rejected: no ids at all, `0x800` (past the 11-bit standard range, which ends
        // at `0x7FF`), the reversed range `5-1`, and the text `x`.
        foreach (var bad in new[] { new CanMessageFilterSettings(), new() { StdCanIds = "0x800" }, new() { StdCanIds = "5-1" }, new() { StdCanIds = "x" } })
        {
            Assert.Throws<InvalidArgumentException>(() => new CanMessageFilter(commands, bad));
        }
    }

    [Fact]
    public void The_signal_filter_passes_frames_that_carry_a_selected_signal_of_their_source()
    {
        // Signals and sources pair by index: `A.s1` needs `Source`, while `B.s2` pairs with an
        // empty source, which lets a frame from any source pass.
        var settings = new SignalFilterSettings { SelectedSignals = { "A.s1", "B.s2" }, SourceIdentifiers = { Source, "" } };
        var filter = new SignalFilter(Manager, settings);

        Assert.True(filter.PassFilter(WithSignal(Can(1), "A.s1", 1)));
        Assert.False(filter.PassFilter(WithSignal(Can(1, source: "other"), "A.s1", 1)));
        Assert.True(filter.PassFilter(WithSignal(Can(1, source: "other"), "B.s2", 1)));
        Assert.False(filter.PassFilter(Can(1)));

        Assert.Throws<InvalidArgumentException>(() => new SignalFilter(Manager, new SignalFilterSettings()));
        // Two selected signals with only one source identifier is rejected as a mismatch.
        Assert.Throws<InvalidArgumentException>(() => new SignalFilter(Manager, new SignalFilterSettings { SelectedSignals = { "A.s1", "B.s2" }, SourceIdentifiers = { Source } }));
    }

    [Fact]
    public void The_J1939_interpreter_names_the_transport_frames_of_a_multi_packet_PGN()
    {
        // Data byte `0x20` marks a broadcast announce; bytes 1 to 2 give 20 bytes, byte 3 gives 3
        // packets, and bytes 5 to 7 give the PGN, least significant byte first.
        var interpreter = new J1939Interpreter(Manager, new J1939InterpreterSettings());
        // A broadcast announce (TP.CM BAM) of 20 bytes of PGN 0xFEEC, then its three data packets.
        var frames = new[] { Can(0x1CECFF00, CanFrameFlags.Ext, data: [0x20, 20, 0, 3, 0xFF, 0xEC, 0xFE, 0x00]) }
            .Concat(Enumerable.Range(1, 3).Select(n => Can(0x1CEBFF00, CanFrameFlags.Ext, data: [(byte)n, 1, 2, 3, 4, 5, 6, 7])))
            .Select(f => interpreter.ParseFrame(f)!).ToArray();

        // The id `0x1CECFF00` splits into priority `0x1C >> 2 = 7`, PF `0xEC`, destination `0xFF`
        // and source `0x00`. PF is below 240, so the PGN is `0xEC00 = 60416`; the data packets
        // give `0xEB00 = 60160` in the same way.
        Assert.Equal(60416, frames[0].DoubleProperties["J1939.PGN"]);
        Assert.All(frames[1..], f => Assert.Equal(60160, f.DoubleProperties["J1939.PGN"]));
        Assert.All(frames, f =>
        {
            Assert.Equal(255, f.DoubleProperties["J1939.Destination"]);
            Assert.Equal(0, f.DoubleProperties["J1939.Source"]);
            Assert.Equal(7, f.DoubleProperties["J1939.Priority"]);
        });

        // Here PF is `0xFE` (240 or more), so PS joins the PGN, which is `0xFEF1 = 65265`, and no
        // numeric destination is stored. Only the string destination property is filled.
        var global = interpreter.ParseFrame(Can(0x18FEF117, CanFrameFlags.Ext))!;
        Assert.Equal(65265, global.DoubleProperties["J1939.PGN"]);
        Assert.Equal(0x17, global.DoubleProperties["J1939.Source"]);
        Assert.False(string.IsNullOrEmpty(global.StringProperties["J1939.Destination"]));
        // A standard 11-bit frame gets no J1939 properties at all.
        Assert.Empty(interpreter.ParseFrame(Can(0x123))!.DoubleProperties);
    }

    [Fact]
    public void Frame_flags_and_fixed_position_keys_convert_both_ways()
    {
        // `FdFdf` makes the protocol CAN FD, and `TxAck` is what sets the protobuf `Tx` flag.
        var fd = Can(0x123, CanFrameFlags.Ext | CanFrameFlags.FdFdf | CanFrameFlags.FdBrs | CanFrameFlags.TxAck, timeUs: 42);
        fd.MuxValue = 3;
        var proto = fd.ToProtobufFrame("stream");
        Assert.Equal("CAN FD", proto.Protocol);
        Assert.True(proto.Tx);
        Assert.Contains(CanFrameFlag.FdBrs, proto.CanFrameFlags.Flags);
        var back = proto.ToServiceFrame(Source, "src");
        Assert.Equal(fd.CanFrameFlags, back.CanFrameFlags);
        Assert.Equal(fd.Dlc, back.Dlc);
        Assert.Equal(fd.CalculateFixedModeSortableKey(), proto.FixedPosIdentifier);

        // In protobuf an error frame has id -1; on the way back it gets id 0.
        var error = Can(0x55, CanFrameFlags.ErrorFrame).ToProtobufFrame("stream");
        Assert.Equal(-1, error.Id);
        Assert.Equal(0, error.ToServiceFrame(Source, "src").Id);

        // The key leaves out the direction bits; the identifier read back from it carries the rest.
        var id = FixedPosFrameIdExtensions.ToFixedPosFrameIdentifier(proto.FixedPosIdentifier);
        Assert.Equal(0x123, id.Id);
        Assert.Equal((int)(CanFrameFlags.Ext | CanFrameFlags.FdFdf | CanFrameFlags.FdBrs), id.CanFrameFlags);
        Assert.False(id.HasLinFrameFlags);
        Assert.Equal(3, id.MuxValue);
        Assert.True(id.Tx);
        Assert.Equal(Source, id.SourceId);
        Assert.True(id.MatchesFrame(fd));
        // Fields left unset do not take part in matching, so an id alone matches. An explicit `Tx
        // = false` or a different id does not match.
        Assert.True(new FixedPosFrameIdentifier { Id = 0x123 }.MatchesFrame(fd));
        Assert.False(new FixedPosFrameIdentifier { Id = 0x123, Tx = false }.MatchesFrame(fd));
        Assert.False(new FixedPosFrameIdentifier { Id = 0x124 }.MatchesFrame(fd));

        fd.MatchedMessageQualifiedName = "db.Engine";
        // The envelope cache key also carries the matched message name, which the identifier read
        // back from it gets.
        var message = FixedPosFrameIdExtensions.ToFixedPosFrameIdentifier(fd.CalculateEnvelopeCacheKey(fd.MuxValue));
        Assert.Equal("db.Engine", message.MessageQualifiedName);
        Assert.True(message.MatchesFrame(fd));
        Assert.Throws<FormatException>(() => FixedPosFrameIdExtensions.ToFixedPosFrameIdentifier("123"));
    }

    [Fact]
    public void Signal_envelopes_summarise_only_subscribed_signals()
    {
        var stream = Manager.StreamNode;
        // Only `db.Engine.Speed` is subscribed, so `db.Engine.Load` is streamed on every frame but
        // never summarised.
        stream.SetClientSubscriptions("client", [], ["db.Engine.Speed"]);
        for (ulong t = 0; t < 1000; t++)
        {
            // Speed cycles over `t % 10`, so over the 1000 frames it spans exactly 0 to 9, which
            // the min and max below check.
            var frame = WithSignal(WithSignal(Can(0x100, timeUs: t), "db.Engine.Speed", t % 10), "db.Engine.Load", 1);
            frame.MatchedMessageQualifiedName = "db.Engine";
            stream.OnRxFrame(frame);
        }

        var envelope = Assert.Single(Manager.GetSignalEnvelopes(0, 1000, 10, [], []));
        Assert.Equal("db.Engine.Speed", envelope.SignalQualifiedName);
        // The envelope holds at most 20 points, far fewer than the 1000 samples it summarises.
        Assert.InRange(envelope.TimestampsUs.Count, 1, 20);
        Assert.Equal(0, envelope.MinValues.Min());
        Assert.Equal(9, envelope.MaxValues.Max());
        Assert.Empty(Manager.GetSignalEnvelopes(0, 1000, 10, ["db.Engine.Load"], []));

        // A frame envelope is picked by message name and holds the envelopes of that message's
        // subscribed signals only.
        var frameEnvelope = Assert.Single(Manager.GetFrameEnvelopes(0, 1000, 10, [new FixedPosFrameIdentifier { MessageQualifiedName = "db.Engine" }]));
        Assert.Equal("db.Engine.Speed", Assert.Single(frameEnvelope.SignalEnvelopes).SignalQualifiedName);
        Assert.Empty(Manager.GetFrameEnvelopes(0, 1000, 10, [new FixedPosFrameIdentifier { MessageQualifiedName = "db.Other" }]));
    }
}
