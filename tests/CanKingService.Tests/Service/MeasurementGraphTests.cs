/*
 * Drives MeasurementManager from the service container through a graph of one CAN channel and two
 * message filters, checking the wiring through GetSetup after each step. The stream node exists
 * from the start and follows the end of the chain. Graph edits throw while the measurement is
 * online, so the test stops it in finally before deleting the source.
 */
using CanKingService.Exceptions;
using CanKingService.Services;
using CanKingService.Tests.Device;
using Kvaser.CanKing.Protos.Measurement;
using Microsoft.Extensions.DependencyInjection;
using static CanKingService.Tests.Service.ServiceHost;

namespace CanKingService.Tests.Service;

/// <summary>
/// Shares the VirtualBusTests collection, so xUnit runs these tests serially with those.
/// </summary>
[Collection(VirtualBusTests.Name)]
public sealed class MeasurementGraphTests
{
    /// <summary>
    /// Returns a node's input ids, looked up among both processors and targets. Single fails the
    /// test when the id matches no node or more than one.
    /// </summary>
    private static string[] Inputs(MeasurementSetup setup, string id) =>
        [.. setup.DataProcessors.Where(p => p.BaseNode.Identifier == id).Select(p => p.ConnectedNodes)
            .Concat(setup.Targets.Where(t => t.BaseNode.Identifier == id).Select(t => t.ConnectedNodes)).Single()];

    [Fact]
    public async Task Nodes_are_added_wired_toggled_and_deleted_by_id_while_the_measurement_is_stopped()
    {
        using var services = Create();
        var manager = services.GetRequiredService<MeasurementManager>();
        var stream = manager.StreamNode.Identifier;

        manager.AddSource(CanChannel("can0", 0));
        Assert.Equal(["can0"], Inputs(manager.GetSetup(), stream));
        // Added behind the channel, the filter takes over the channel's subscribers.
        manager.AddDataProcessor(Filter("f1", "1-5"), "can0", "");
        manager.AddDataProcessor(Filter("f2", "7"), "", "");
        manager.ConnectNodes("f1", "f2");
        var setup = manager.GetSetup();
        Assert.Equal(["can0"], Inputs(setup, "f1"));
        Assert.Equal(["f1"], Inputs(setup, "f2"));
        // The stream follows the chain to its new end.
        Assert.Equal(["f2"], Inputs(setup, stream));

        manager.DisconnectNodes("f1", "f2");
        manager.DisableNode("can0");
        setup = manager.GetSetup();
        Assert.Empty(Inputs(setup, "f2"));
        // Disabling a source also disables the target that carries the same id, so can0 appears
        // among the targets as well.
        Assert.True(setup.Sources.Single().BaseNode.Disabled);
        Assert.True(setup.Targets.Single(t => t.BaseNode.Identifier == "can0").BaseNode.Disabled);
        manager.EnableNode("can0");
        Assert.False(manager.GetSetup().Sources.Single().BaseNode.Disabled);

        // Deleting a processor in a chain joins its inputs to its subscribers.
        manager.ConnectNodes("f1", "f2");
        await manager.DeleteDataProcessorAsync("f1");
        setup = manager.GetSetup();
        Assert.Equal(["f2"], setup.DataProcessors.Select(p => p.BaseNode.Identifier));
        Assert.Equal(["can0"], Inputs(setup, "f2"));

        // A repeated id gives AlreadyExists, an unknown id gives InvalidArgument, and the stream
        // node itself cannot be disabled.
        Assert.Throws<AlreadyExistsException>(() => manager.AddSource(CanChannel("can0", 1)));
        Assert.Throws<AlreadyExistsException>(() => manager.AddDataProcessor(Filter("f2", "1"), "", ""));
        Assert.Throws<InvalidArgumentException>(() => manager.ConnectNodes("nope", "f2"));
        Assert.Throws<InvalidArgumentException>(() => manager.DisconnectNodes("can0", "nope"));
        Assert.Throws<InvalidArgumentException>(() => manager.EnableNode("nope"));
        await Assert.ThrowsAsync<InvalidArgumentException>(() => manager.DeleteDataProcessorAsync("nope"));
        Assert.Throws<InvalidArgumentException>(() => manager.DisableNode(stream));

        manager.StartMeasurement();
        try
        {
            Assert.True(manager.GetOnlineStatus().IsOnline);
            Assert.Throws<FailedPreconditionException>(() => manager.AddDataProcessor(Filter("f3", "1"), "", ""));
            Assert.Throws<FailedPreconditionException>(() => manager.ConnectNodes("can0", "f2"));
            Assert.Throws<FailedPreconditionException>(() => manager.DisconnectNodes("can0", "f2"));
            await Assert.ThrowsAsync<FailedPreconditionException>(() => manager.DeleteDataProcessorAsync("f2"));
        }
        finally
        {
            // Stopping in finally keeps a failed assertion from leaving the measurement online.
            await manager.StopMeasurementAsync();
        }
        await manager.DeleteSourceAsync("can0");
        Assert.Empty(manager.GetSetup().Sources);
    }
}
