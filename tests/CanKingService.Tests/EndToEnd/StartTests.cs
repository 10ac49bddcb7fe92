/*
 * Checks the running service through both endpoints. Over the Unix socket it must list the devices
 * from the fixture's initial channels file without any key; over TCP it must refuse a call without
 * the API key and answer it when the key is sent.
 */
using Grpc.Core;
using Kvaser.CanKing.Protos.Device;

namespace CanKingService.Tests.EndToEnd;

/// <summary>The started program: its local socket and its remote TCP endpoint.</summary>
[Collection(ServiceCollection.Name)]
public sealed class StartTests(ServiceFixture service)
{
    [Fact]
    public async Task GetDevices_over_the_socket_lists_the_stand_in_channels()
    {
        var client = new DeviceService.DeviceServiceClient(service.Channel);

        // IncludeVirtual is set, and the result must show two devices with channels 0–1 and 2–3.
        var response = await client.GetDevicesAsync(new GetDevicesRequest { IncludeVirtual = true });

        Assert.Equal([[0, 1], [2, 3]], response.Devices.Select(d => d.Channels.Select(c => c.ChannelNumber).ToArray()));
        // Only the second device is checked for a protocol name containing "LIN".
        Assert.Contains(response.Devices[1].Protocols, p => p.Contains("LIN"));
    }

    [Fact]
    public async Task A_remote_caller_is_refused_without_the_key_and_served_with_it()
    {
        using var remote = service.Remote();
        var client = new DeviceService.DeviceServiceClient(remote);
        var request = new GetDevicesRequest { IncludeVirtual = true };

        // Without the key header, a TCP caller gets Unauthenticated.
        var refused = await Assert.ThrowsAsync<RpcException>(() => client.GetDevicesAsync(request).ResponseAsync);
        Assert.Equal(StatusCode.Unauthenticated, refused.StatusCode);

        var key = service.Key();
        // The same request with the fixture's key headers is answered with both devices.
        var response = await client.GetDevicesAsync(request, key);
        Assert.Equal(2, response.Devices.Count);
    }
}
