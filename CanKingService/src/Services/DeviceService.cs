/*
 * Exposes device discovery and event subscription over gRPC by delegating to a shared
 * DeviceManager. Subscribe and unsubscribe identify the client by the same key, so both must
 * resolve that key the same way. GetDevices refreshes the manager, then copies each device and its
 * channels into protobuf messages and turns flag enums into string lists. The bus-speed queries
 * pass the request straight to the manager, and the CAN FD variant streams its answers.
 */
using CanKingService.Misc;
using Empty = Google.Protobuf.WellKnownTypes.Empty;
using Grpc.Core;
using Kvaser.CanKing.Protos.Device;
using Kvaser.Sdk;
using Kvaser.Sdk.Can;
using System.Linq;

namespace CanKingService.Services;

public sealed class DeviceService(DeviceManager deviceManager) : Kvaser.CanKing.Protos.Device.DeviceService.DeviceServiceBase
{
    private readonly DeviceManager _deviceManager = deviceManager;

#pragma warning disable S3459 // Unassigned members should be removed
#pragma warning disable S1144 // Unused private types or members should be removed
    public override async Task SubscribeForEvents(Empty request, IServerStreamWriter<DeviceEventArgs> responseStream, ServerCallContext context)
    {
        // The key is the base64-decoded "x-client-id" header, or the connection's peer string when
        // the header is missing or decoding yields null; unsubscribe repeats this exactly so it
        // removes the same subscription.
        var clientIdb64 = context.RequestHeaders.FirstOrDefault(e => e.Key == "x-client-id")?.Value;
        var clientId = MetadataHelper.DecodeBase64Value(clientIdb64) ?? context.Peer;
        // The RPC stays open for as long as this await runs, and the call's cancellation token is
        // handed to the manager.
        await _deviceManager.SubscribeForEventsAsync(clientId, responseStream, context.CancellationToken);
    }
    public override Task<Empty> UnsubscribeFromEvents(Empty request, ServerCallContext context)
    {
        var clientIdb64 = context.RequestHeaders.FirstOrDefault(e => e.Key == "x-client-id")?.Value;
        var clientId = MetadataHelper.DecodeBase64Value(clientIdb64) ?? context.Peer;
        _deviceManager.UnsubscribeFromEvents(clientId);
        return Task.FromResult(new Empty());
    }
#pragma warning restore S3459 // Unassigned members should be removed
#pragma warning restore S1144 // Unused private types or members should be removed

    public override Task<GetDevicesResponse> GetDevices(GetDevicesRequest request, ServerCallContext context)
    {
        // Refreshes before reading Devices so the list reflects the manager's latest scan.
        _deviceManager.Refresh();
        // Virtual devices are left out unless the request asks for them; both branches produce a
        // fixed array.
        var devices = request.IncludeVirtual
            ? _deviceManager.Devices.ToArray()
            : [.. _deviceManager.Devices.Where(d => !d.IsVirtual)];

        var response = new GetDevicesResponse();

        foreach (var device in devices)
        {
            var deviceResp = new Kvaser.CanKing.Protos.Device.Device
            {
                CardType = device.CardType,
                CardNumber = device.CardNumber,
                ProductCode = device.ProductCode,
                SerialNumber = device.SerialNumber,
                Name = device.Name,
            };

            // The zero member is skipped because HasFlag with a zero value is always true, so
            // every device would list it; underscores in member names become spaces, so a member
            // named A_B is sent as "A B".
            foreach (var p in Enum.GetValues<Protocols>().Where(f => f != 0))
            {
                if (device.Protocols.HasFlag(p))
                {
                    deviceResp.Protocols.Add(p.ToString().Replace("_", " "));
                }
            }

            // The device message is added before its channels are filled in, which works because
            // the list holds the same message object that is changed below.
            response.Devices.Add(deviceResp);

            foreach (var ch in device.Channels)
            {
                var chResp = new Kvaser.CanKing.Protos.Device.Channel()
                {
                    ChannelNumber = ch.Number,
                    ChannelNumberOnDevice = ch.NumberOnDevice,
                    Name = ch.Name,
                };

                foreach (var p in Enum.GetValues<Protocols>().Where(f => f != 0))
                {
                    if (ch.Protocols.HasFlag(p))
                    {
                        chResp.Protocols.Add(p.ToString().Replace("_", " "));
                    }
                }

                // Only CAN channels get a capacity block; other channels carry just number, name
                // and protocols.
                if (ch is ICanChannel canCh)
                {
                    chResp.CanChannelCapacity = new CanChannelCapacity
                    {
                        MaxBitRate = canCh.MaxBitRate,
                        ClockFrequency = canCh.ClockFrequency ?? 0,
                        BusParamLimits = new CanBusParamLimits
                        {
                            IsValid = canCh.CanBusParamLimits != null,
                            ArbitrationMin = DeviceManager.CreateCanBusParams(canCh.CanBusParamLimits?.arbitration_min),
                            ArbitrationMax = DeviceManager.CreateCanBusParams(canCh.CanBusParamLimits?.arbitration_max),
                            DataMin = DeviceManager.CreateCanBusParams(canCh.CanBusParamLimits?.data_min),
                            DataMax = DeviceManager.CreateCanBusParams(canCh.CanBusParamLimits?.data_max),
                        },
                    };
                    // As with protocols, the zero capability value is excluded so it is not
                    // reported for every channel.
                    foreach (var t in Enum.GetValues<CanChannelCapabilities>().Where(f => f != 0))
                    {
                        if (canCh.CanChannelCapabilities.HasFlag(t))
                        {
                            chResp.CanChannelCapacity.ChannelCaps.Add(DeviceManager.CreateChannelCap(t));
                        }
                    }
                }

                deviceResp.Channels.Add(chResp);
            }
        }

        return Task.FromResult(response);
    }

    public override Task<GetCanChannelBusSpeedsResponse> GetCanChannelBusSpeeds(GetCanChannelBusSpeedsRequest request, ServerCallContext context)
    {
        return Task.FromResult(_deviceManager.GetCanChannelBusSpeeds(request));
    }

    public override Task<GetClassicCanBusSpeedsResponse> GetClassicCanBusSpeeds(GetClassicCanBusSpeedsRequest request, ServerCallContext context)
    {
        return Task.FromResult(_deviceManager.GetClassicCanBusSpeeds(request));
    }

    /// <summary>
    /// The manager writes each result to the response stream itself and receives the full call
    /// context.
    /// </summary>
    public override async Task GetCanFdBusSpeeds(GetCanFdBusSpeedsRequest request, IServerStreamWriter<GetCanFdBusSpeedsResponse> responseStream, ServerCallContext context)
    {
        await _deviceManager.GetCanFdBusSpeeds(request, responseStream, context);
    }
}
