/*
 * Keeps a list of devices read from a device source, re-reads that list before each bus-speed
 * query, and notifies listeners when it changes. The list is guarded by a lock on itself. Each
 * query refreshes the list under that lock, picks a CAN channel by its global number, and builds
 * bus-speed results from that channel's clock and parameter limits. When a refresh finds a change,
 * the lock is released and OnDevicesChanged builds a protobuf snapshot of all devices, queues it
 * for every subscriber, then raises DevicesChanged. Each subscriber's queue is drained into its
 * gRPC server stream by its own task.
 */
using CanKingService.Exceptions;
using CanKingService.Misc;
using Google.Protobuf;
using Grpc.Core;
using Kvaser.CanKing.Protos.Device;
using Kvaser.Sdk;
using Kvaser.Sdk.Can;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace CanKingService.Services
{
    public sealed class DeviceManager
    {
        private readonly StringsService _stringsService;
        private readonly CommandExceptionsService _commandExceptionsService;
        private readonly KvaserSdkDllLoadExceptionService _dllLoadExceptionService;
        /// <summary>
        /// Source of device lists. It is called once in the constructor and again on every refresh;
        /// when none is given, DeviceGuide.Devices is used.
        /// </summary>
        private readonly Func<IList<IDevice>> _deviceFactory;
        /// <summary>
        /// Holds one entry per client id. The writer feeds that client's queue from
        /// RaiseEventNotification, and the token source lets UnsubscribeFromEvents stop the
        /// client's streaming task.
        /// </summary>
        private readonly ConcurrentDictionary<string,
                                              (ChannelWriter<DeviceEventArgs> Writer,
                                               CancellationTokenSource CTS)> _eventSubscribers = [];
        /// <summary>
        /// Current devices. Every access after construction locks on this list itself, and
        /// RefreshInternal relies on its caller holding that lock.
        /// </summary>
        private readonly List<IDevice> _devices = [];

        /// <summary>
        /// Raised after a refresh finds a changed device list, once the subscriber queues have been
        /// fed.
        /// </summary>
        public event EventHandler? DevicesChanged;

        public DeviceManager(StringsService stringsService,
                             CommandExceptionsService commandExceptionsService,
                             KvaserSdkDllLoadExceptionService dllLoadExceptionService,
                             Func<IList<IDevice>>? deviceFactory = null)
        {
            _stringsService = stringsService;
            _commandExceptionsService = commandExceptionsService;
            _dllLoadExceptionService = dllLoadExceptionService;
            _deviceFactory = deviceFactory ?? DeviceGuide.Devices;

            // A missing native library is logged and leaves the list empty, so the manager is
            // still built. Any other exception from the factory escapes the constructor.
            try
            {
                _devices.AddRange(_deviceFactory());
            }
            catch (DllNotFoundException ex)
            {
                _devices.Clear();
                _dllLoadExceptionService.LogDllNotFoundException(ex);
            }
        }

        public IList<IDevice> Devices
        {
            get
            {
                lock (_devices)
                {
                    // The list is copied under the lock; callers receive a snapshot, not the
                    // live list itself.
                    return _devices.ToList();
                }
            }
        }

        public IEnumerable<IChannel> Channels
        {
            get
            {
                lock (_devices)
                {
                    // Aggregate builds one new list of all channels while the lock is held. Only
                    // the ordering by global channel number is deferred; it runs over that private
                    // list when the caller enumerates the result, outside the lock.
                    return _devices.Aggregate(new List<IChannel>(),
                        (current, device) =>
                        {
                            current.AddRange(device.Channels);
                            return current;
                        })
                        .OrderBy(c => c.Number);
                }
            }
        }

        public Task SubscribeForEventsAsync(string clientId,
                                            IServerStreamWriter<DeviceEventArgs> streamWriter,
                                            CancellationToken cancellationToken)
        {
            // The queue is unbounded, so RaiseEventNotification never waits on a slow client. It
            // has one reader, the task below, but may have several writers, because notifications
            // come from whichever thread ran the refresh.
            var channel = System.Threading.Channels.Channel.CreateUnbounded<DeviceEventArgs>(new UnboundedChannelOptions()
            {
                SingleReader = true,
                SingleWriter = false
            });

            var reader = channel.Reader;
            var writer = channel.Writer;
            var clientCTS = new CancellationTokenSource();
            var clientCancellationToken = clientCTS.Token;

            // A second subscription with the same client id is refused. This method is not async,
            // so the exception reaches the caller directly rather than through the returned task.
            if (!_eventSubscribers.TryAdd(clientId, (writer, clientCTS)))
            {
                throw new Exceptions.FailedPreconditionException(_stringsService["DuplicatedSubscriptions"]);
            }

            return Task.Run(async () =>
            {
                try
                {
                    // The loop ends when either the gRPC call is cancelled or
                    // UnsubscribeFromEvents cancels this client's own token source.
                    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, clientCancellationToken);
                    {
                        var exit = false;

                        // WaitToReadAsync returns false only once the queue is completed.
                        // Cancellation instead throws OperationCanceledException, which the
                        // handlers below absorb.
                        while (!exit &&
                               !linkedCts.Token.IsCancellationRequested &&
                               await reader.WaitToReadAsync(linkedCts.Token))
                        {
                            // Drains everything already queued before waiting again, so events are
                            // written in the order they were queued.
                            while (!exit &&
                                   !linkedCts.Token.IsCancellationRequested &&
                                   reader.TryRead(out var deviceEvent))
                            {
                                try
                                {
                                    await streamWriter.WriteAsync(deviceEvent);
                                }
                                catch (Exception)
                                {
                                    // A failed stream write, such as one to a client that has gone
                                    // away, ends the subscription without a retry; events still
                                    // queued are dropped.
                                    exit = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException//cts cancelled
                    )
                {
                }
                catch (AggregateException iex) when (iex.InnerExceptions.Any(e => e is OperationCanceledException))
                {
                }
                catch (Exception)
                {
                    //do nothing, just swallow exception
                }
                finally
                {
                    // The entry is removed only if it still holds this subscription's own writer
                    // and token source. A newer subscription that reused the client id after an
                    // unsubscribe is left in place.
                    _eventSubscribers.TryRemove(KeyValuePair.Create(clientId, (writer, clientCTS)));
                    // The token source belongs to this task and is disposed once the loop has
                    // ended, for whatever reason it ended.
                    clientCTS.Dispose();
                }
            });
        }

        public void UnsubscribeFromEvents(string clientId)
        {
            // Removing the entry first stops further notifications to this client. Cancelling then
            // wakes the streaming task, whose finally block finds the entry already gone.
            if (_eventSubscribers.TryRemove(clientId, out var sub))
            {
                sub.CTS.TryCancel();
            }
        }

        public void Refresh()
        {
            var deviceListChanged = false;

            lock (_devices)
            {
                deviceListChanged = RefreshInternal();
            }

            // The notification is raised after the lock is released; OnDevicesChanged takes the
            // lock again itself to build its snapshot.
            if (deviceListChanged)
                OnDevicesChanged();
        }

        public GetCanChannelBusSpeedsResponse GetCanChannelBusSpeeds(GetCanChannelBusSpeedsRequest request)
        {
            var deviceListChanged = false;
            var response = new GetCanChannelBusSpeedsResponse();

            lock (_devices)
            {
                // The device list is re-read before every query, so the requested channel number
                // is matched against the devices present now.
                deviceListChanged = RefreshInternal();

                ICanChannel? canChannel = null;

                // Channel numbers are global across devices, so the first CAN channel with the
                // requested number is used; non-CAN channels are skipped.
                foreach (var d in _devices)
                {
                    canChannel = d.Channels.OfType<ICanChannel>().FirstOrDefault(ch => ch.Number == request.ChannelNumber);
                    if (canChannel != null)
                        break;
                }

                if (canChannel == null)
                    throw _commandExceptionsService.ChannelNotFound();

                // Classic CAN speeds are listed for every matched channel; the bit-rate filter is
                // passed as null when the request leaves it unset.
                var busList = BusSpeedCalculator.GetBusSpeeds(canChannel.ClockFrequency,
                                                              canChannel.CanBusParamLimits,
                                                              request.HasBitRate ? request.BitRate : null);

                foreach (var bs in busList)
                {
                    response.AvailableBusSpeeds.Add(bs.ToProto());
                }

                // FD combinations are added only for channels that report ISO or non-ISO CAN FD;
                // for other channels the FD list stays empty.
                if (canChannel.CanChannelCapabilities.HasFlag(CanChannelCapabilities.CanFd) ||
                    canChannel.CanChannelCapabilities.HasFlag(CanChannelCapabilities.CanFdNoniso))
                {
                    var clockFrequency = canChannel.ClockFrequency;
                    // The tolerance is twice the reported clock accuracy, so an accuracy of 50
                    // gives 100. When the accuracy is unknown, null is passed.
                    var clockTolerance = canChannel.ClockAccuracy.HasValue ? 2 * canChannel.ClockAccuracy.Value : (int?)null;
                    // No node delay is known here, so none is passed to the calculator.
                    var nodeDelay = (int?)null;

                    var combs = BusSpeedCalculatorFD.GetBusSpeedCombinations(clockFrequency,
                                                                             clockTolerance,
                                                                             nodeDelay,
                                                                             canChannel.CanBusParamLimits,
                                                                             request.HasBitRateArbitrationPhase ? request.BitRateArbitrationPhase : null,
                                                                             request.HasBitRateDataPhase ? request.BitRateDataPhase : null);

                    foreach (var bs in combs)
                    {
                        response.AvailableBusSpeedsFd.Add(bs.ToProto());
                    }
                }
            }

            if (deviceListChanged)
                OnDevicesChanged();

            return response;
        }

        public GetClassicCanBusSpeedsResponse GetClassicCanBusSpeeds(GetClassicCanBusSpeedsRequest request)
        {
            var deviceListChanged = false;
            var response = new GetClassicCanBusSpeedsResponse();

            lock (_devices)
            {
                deviceListChanged = RefreshInternal();

                ICanChannel? canChannel = null;

                foreach (var d in _devices)
                {
                    canChannel = d.Channels.OfType<ICanChannel>().FirstOrDefault(ch => ch.Number == request.ChannelNumber);
                    if (canChannel != null)
                        break;
                }

                if (canChannel == null)
                    throw _commandExceptionsService.ChannelNotFound();

                // The bit rates listed in the request are evaluated against this channel's clock
                // frequency and parameter limits.
                var speeds = BusSpeedCalculator.GetBusSpeeds(request.BitRates,
                                                             canChannel.ClockFrequency,
                                                             canChannel.CanBusParamLimits);

                foreach (var bs in speeds)
                {
                    response.AvailableBusSpeeds.Add(bs.ToProto());
                }
            }

            if (deviceListChanged)
                OnDevicesChanged();

            return response;
        }

        public Task GetCanFdBusSpeeds(GetCanFdBusSpeedsRequest request,
                                      IServerStreamWriter<GetCanFdBusSpeedsResponse> responseStream,
                                      ServerCallContext context)
        {
            // The whole request runs as one task tied to the call's cancellation token; if that
            // token is already cancelled when the task would start, nothing runs.
            return Task.Run(async () =>
            {
                List<Kvaser.CanKing.Protos.Device.CanFDBusSpeedCombination> bsCombs = new List<Kvaser.CanKing.Protos.Device.CanFDBusSpeedCombination>();
                List<GetCanFdBusSpeedsResponse> responses = new List<GetCanFdBusSpeedsResponse>();
                var response = new GetCanFdBusSpeedsResponse();
                var deviceListChanged = false;

                lock (_devices)
                {
                    deviceListChanged = RefreshInternal();

                    ICanChannel? canChannel = null;

                    foreach (var d in _devices)
                    {
                        canChannel = d.Channels.OfType<ICanChannel>().FirstOrDefault(ch => ch.Number == request.ChannelNumber);
                        if (canChannel != null)
                            break;
                    }

                    // This is thrown inside the task, so the returned task faults rather than the
                    // call throwing directly.
                    if (canChannel == null)
                        throw _commandExceptionsService.ChannelNotFound();

                    // A channel without CAN FD leaves the response list empty, and nothing is
                    // written to the stream.
                    if (canChannel.CanChannelCapabilities.HasFlag(CanChannelCapabilities.CanFd) ||
                        canChannel.CanChannelCapabilities.HasFlag(CanChannelCapabilities.CanFdNoniso))
                    {
                        var arbitrationBitRates = request.BitRatesArbitrationPhase;
                        var dataBitRates = request.BitRatesDataPhase;
                        var clockFrequency = canChannel.ClockFrequency;
                        var clockTolerance = canChannel.ClockAccuracy.HasValue ? 2 * canChannel.ClockAccuracy.Value : (int?)null;
                        var nodeDelay = (int?)null;

                        // Combinations are searched for the requested arbitration and data bit
                        // rates under this channel's clock, tolerance and parameter limits.
                        var combs = BusSpeedCalculatorFD.GetBusSpeedCombinations(arbitrationBitRates,
                                                                                 dataBitRates,
                                                                                 clockFrequency,
                                                                                 clockTolerance,
                                                                                 nodeDelay,
                                                                                 canChannel.CanBusParamLimits,
                                                                                 false);

                        bsCombs = combs.Select(bsc => bsc.ToProto()).ToList();

                        response.AvailableBusSpeedsFd.Add(bsCombs);

                        // The serialized size of the full response decides whether it must be
                        // split; 4,000,000 bytes is the limit used for one message.
                        var messageSize = response.CalculateSize();

                        if (messageSize > 4_000_000)
                        {
                            // The divisor is the number of limit-sized parts the size spans, rounded
                            // up. Example: 4,500,000 bytes and 1,000 combinations give 1000
                            // / 2 + 1 = 501 per chunk, so two responses are sent.
                            var chunkSize = response.AvailableBusSpeedsFd.Count / (messageSize / 4_000_000 + 1) + 1;
                            // Chunk keeps the original order, and the last chunk is smaller when
                            // the count is not a multiple of the chunk size.
                            var chunks = bsCombs.Chunk(chunkSize).ToList();

                            foreach (var chunk in chunks)
                            {
                                var r = new GetCanFdBusSpeedsResponse();
                                r.AvailableBusSpeedsFd.Add(chunk);
                                responses.Add(r);
                            }
                        }
                        else
                        {
                            // The response is small enough to be sent whole as a single message.
                            responses.Add(response);
                        }
                    }
                }

                var i = 0;
                var exit = false;

                // Messages are written one at a time, in order. Writing stops at cancellation or
                // at the first failed write, and later chunks are not sent.
                while (!context.CancellationToken.IsCancellationRequested && i < responses.Count && !exit)
                {
                    try
                    {
                        await responseStream.WriteAsync(responses.ElementAt(i));
                    }
                    catch (Exception)
                    {
                        exit = true;
                    }

                    ++i;
                }

                // The change notification is raised after the lock is released and after the
                // stream writes have finished.
                if (deviceListChanged)
                    OnDevicesChanged();
            }, context.CancellationToken);
        }

        /// <summary>
        /// The caller must hold the lock on _devices. Returns true when the device list was
        /// replaced or cleared, and false when it was left as it was.
        /// </summary>
        private bool RefreshInternal()
        {
            try
            {
                var newDevices = _deviceFactory();
                var newDeviceIds = newDevices.Select(d => d.Id).ToArray();
                var currDeviceIds = _devices.Select(d => d.Id).ToArray();

                // Devices are matched by Id. Example: current ids A and B with new ids B and C
                // give A removed and C added, so the list counts as changed without further
                // comparison.
                var removedDevices = _devices.Where(d => !newDeviceIds.Contains(d.Id)).ToArray();
                var addedDevices = newDevices.Where(d => !currDeviceIds.Contains(d.Id)).ToArray();
                var updatedDevices = _devices.Where(d => newDeviceIds.Contains(d.Id) && currDeviceIds.Contains(d.Id)).ToArray();

                var deviceListChanged = removedDevices.Length > 0 || addedDevices.Length > 0;

                // When the set of ids is the same, each kept device is compared with its new
                // counterpart, and the first difference marks the list as changed.
                if (!deviceListChanged)
                {
                    var comparer = new DeviceEqualityComparer();

                    foreach (var updatedDevice in updatedDevices)
                    {
                        var newDevice = newDevices.FirstOrDefault(d => d.Id == updatedDevice.Id);

                        if (newDevice == null)
                        {
                            deviceListChanged = true;
                            break;
                        }

                        if (!comparer.Equals(updatedDevice, newDevice))
                        {
                            deviceListChanged = true;
                            break;
                        }
                    }
                }

                if (deviceListChanged)
                {
                    // On any change the whole list is replaced by the new device objects rather
                    // than merged, so even unchanged devices become their new instances.
                    _devices.Clear();
                    _devices.AddRange(newDevices);
                }

                return deviceListChanged;
            }
            catch (DllNotFoundException ex)
            {
                _dllLoadExceptionService.LogDllNotFoundException(ex);

                // Returns true only when devices were present, so repeated load failures after the
                // first clear raise no further change notifications.
                if (_devices.Count > 0)
                {
                    _devices.Clear();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Builds a protobuf snapshot of every device and its channels under the lock, then
        /// notifies stream subscribers and DevicesChanged listeners outside it.
        /// </summary>
        private void OnDevicesChanged()
        {
            Devices devices = new();

            lock (_devices)
            {
                foreach (var d in _devices)
                {
                    var device = new Device()
                    {
                        CardType = d.CardType,
                        CardNumber = d.CardNumber,
                        ProductCode = d.ProductCode,
                        SerialNumber = d.SerialNumber,
                        Name = d.Name
                    };

                    // Each non-None Protocols flag set on the device becomes one string, with
                    // underscores in the enum member name turned into spaces; a member named A_B,
                    // for example, is sent as "A B".
                    foreach (var f in Enum.GetValues<Protocols>().Where(f => f != Protocols.None))
                    {
                        if (d.Protocols.HasFlag(f))
                        {
                            device.Protocols.Add(f.ToString().Replace("_", " "));
                        }
                    }

                    // The device is added before its channels are filled in; the same object is
                    // then filled, so the snapshot still holds its channels.
                    devices.Items.Add(device);

                    foreach (var channel in d.Channels)
                    {
                        var deviceChannel = new Kvaser.CanKing.Protos.Device.Channel()
                        {
                            ChannelNumber = channel.Number,
                            ChannelNumberOnDevice = channel.NumberOnDevice,
                            Name = channel.Name
                        };

                        foreach (var f in Enum.GetValues<Protocols>().Where(f => f != Protocols.None))
                        {
                            if (channel.Protocols.HasFlag(f))
                            {
                                deviceChannel.Protocols.Add(f.ToString().Replace("_", " "));
                            }
                        }

                        if (channel is ICanChannel canChannel)
                        {
                            // An unknown clock frequency is sent as 0. When the channel reports no
                            // parameter limits, IsValid is false and all four limit fields are
                            // left null.
                            CanChannelCapacity canChannelCapacity = new()
                            {
                                MaxBitRate = canChannel.MaxBitRate,
                                ClockFrequency = canChannel.ClockFrequency ?? default,
                                BusParamLimits = new CanBusParamLimits()
                                {
                                    IsValid = canChannel.CanBusParamLimits.HasValue,
                                    ArbitrationMin = CreateCanBusParams(canChannel.CanBusParamLimits?.arbitration_min),
                                    ArbitrationMax = CreateCanBusParams(canChannel.CanBusParamLimits?.arbitration_max),
                                    DataMin = CreateCanBusParams(canChannel.CanBusParamLimits?.data_min),
                                    DataMax = CreateCanBusParams(canChannel.CanBusParamLimits?.data_max)
                                }
                            };

                            deviceChannel.CanChannelCapacity = canChannelCapacity;

                            // Each non-None capability flag set on the channel adds one mapped
                            // entry; a flag that CreateChannelCap does not list is added as None.
                            foreach (var f in Enum.GetValues<CanChannelCapabilities>().Where(f => f != CanChannelCapabilities.None))
                            {
                                if (canChannel.CanChannelCapabilities.HasFlag(f))
                                {
                                    deviceChannel.CanChannelCapacity.ChannelCaps.Add(CreateChannelCap(f));
                                }
                            }
                        }

                        device.Channels.Add(deviceChannel);
                    }
                }
            }

            // Stream subscribers are fed before the DevicesChanged event is raised.
            RaiseEventNotification(new DeviceEventArgs()
            {
                EventType = DeviceEvent.ListChanged,
                Devices = devices
            });

            DevicesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns null when no limits are given, so the corresponding field of the snapshot stays
        /// unset.
        /// </summary>
        internal static CanBusParams? CreateCanBusParams(Kvaser.CanLib.Canlib.kvBusParamsTq? busParamsTq)
        {
            if (!busParamsTq.HasValue)
                return null;

            return new CanBusParams()
            {
                Tq = busParamsTq?.tq ?? default,
                Phase1 = busParamsTq?.phase1 ?? default,
                Phase2 = busParamsTq?.phase2 ?? default,
                Sjw = busParamsTq?.sjw ?? default,
                Prop = busParamsTq?.prop ?? default,
                Prescaler = busParamsTq?.prescaler ?? default
            };
        }

        /// <summary>
        /// Maps a single capability flag to its protobuf value; ExtendedCan is sent as Can20. Any
        /// value not listed, including combined flags, gives None.
        /// </summary>
        internal static CanChannelCap CreateChannelCap(CanChannelCapabilities channelCapabilities)
        {
            switch (channelCapabilities)
            {
                case CanChannelCapabilities.ExtendedCan:
                    return CanChannelCap.Can20;
                case CanChannelCapabilities.CanFd:
                    return CanChannelCap.CanFD;
                case CanChannelCapabilities.BusStatistics:
                    return CanChannelCap.BusStatistics;
                case CanChannelCapabilities.SingleShot:
                    return CanChannelCap.SingleShot;
                case CanChannelCapabilities.CanFdNoniso:
                    return CanChannelCap.CanFdNonIso;
                case CanChannelCapabilities.TxRequest:
                    return CanChannelCap.TxRequest;
                default:
                    break;
            }

            return CanChannelCap.None;
        }

        /// <summary>
        /// Every current subscriber receives the same event instance. TryWrite on these unbounded
        /// queues does not wait, so one slow client holds up neither the others nor the refresh
        /// that triggered the notification.
        /// </summary>
        private void RaiseEventNotification(DeviceEventArgs e)
        {
            foreach (var (Writer, _) in _eventSubscribers.Values)
            {
                Writer.TryWrite(e);
            }
        }
    }
}
