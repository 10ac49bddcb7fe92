/*
 * Holds the measurement setup as lists of source, data processor and target nodes, and coordinates
 * how clients observe a measurement. Setup edits run under an async lock, and every add method
 * refuses while the measurement is started. A stream node created in the constructor is always the
 * first target; data and status subscriptions are handed to it. Event subscribers each get an
 * unbounded channel that a background task drains into their gRPC stream. Changes to IsStarted
 * push OnlineStatus events to those subscribers.
 */
using CanKingService.DataFlows;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Data;
using CanKingService.Exceptions;
using CanKingService.Misc;
using Grpc.Core;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.Protos.Status;
using Kvaser.Sdk;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace CanKingService.Services;

public sealed partial class MeasurementManager : PropertyChangedNotifier
{
    /// <summary>
    /// Constant identifier, so the stream node carries the same identifier in every instance of the
    /// manager.
    /// </summary>
    private const string _streamNodeId = "2EE6667D-2C84-4BEB-822C-7494CC93B08E";

    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<MeasurementManager> _logger;
    private readonly StringsService _stringsService;
    private readonly CommandExceptionsService _commandExceptionsService;
    private readonly ITimestampService _timestampService;
    private readonly DeviceManager _deviceManager;
    private readonly ExtensionService _extensionService;
    private readonly StreamNode _streamNode;

    public event EventHandler<MeasurementSetupChangedEventArgs>? SetupChanged;

    /// <summary>
    /// Serializes setup operations such as ClearStatus and the add methods, so node lists are not
    /// changed concurrently.
    /// </summary>
    private readonly AsyncLock _syncObject = new();
    private readonly AsyncLock _fileHandleLock = new();
    private readonly ConcurrentBag<Task> _runningTasks = [];
    /// <summary>
    /// Keyed by client id. SubscribeForEventsAsync adds entries, and either its pump task or
    /// UnsubscribeFromEvents removes them; the token source lets UnsubscribeFromEvents stop that
    /// client's pump.
    /// </summary>
    private readonly ConcurrentDictionary<string, (ChannelWriter<MeasurementEventArgs> Writer, CancellationTokenSource CTS)> _eventSubscribers = new();
    private readonly ConcurrentDictionary<string, QueuedTransmissionData> _queuedTransmissions = new();
    private bool _isStarted;
    /// <summary>
    /// Counts transitions to started; it is reported with each OnlineStatus event.
    /// </summary>
    private uint _onlineCounter;

    public MeasurementManager(
        ILoggerFactory loggerFactory,
        StringsService stringsService,
        CommandExceptionsService commandExceptionsService,
        ITimestampService timestampService,
        DeviceManager deviceManager,
        ExtensionService extensionService)
    {
        _loggerFactory = loggerFactory;
        _stringsService = stringsService;
        _commandExceptionsService = commandExceptionsService;
        _timestampService = timestampService;
        _logger = _loggerFactory.CreateLogger<MeasurementManager>();
        _deviceManager = deviceManager;
        _extensionService = extensionService;

        // Device changes are routed to DevicesChanged for the lifetime of this manager.
        _deviceManager.DevicesChanged += DevicesChanged;

        // Property initializers run before this body, so the lists already exist here. AsReadOnly
        // wraps the live lists rather than copying them, so the stream node sees sources and
        // processors added later.
        _streamNode = new StreamNode(_loggerFactory, this, Sources.AsReadOnly(), DataProcessors.AsReadOnly(), new TargetNodeProperties
        {
            BaseNode = new BaseNodeProperties
            {
                Identifier = _streamNodeId,
                Name = _stringsService["StreamNodeName"],
                ReadOnlyProperties = true,
                ReadOnlyConnections = false
            }
        });
        _streamNode.TargetNodeProperties.BaseNode.Description.Add(_stringsService["StreamNodeDescription"]);
        // The stream node is registered only as a target, making it the first entry of Targets.
        Targets.Add(_streamNode);
    }

    public StringsService StringsService => _stringsService;
    public CommandExceptionsService CommandExceptionsService => _commandExceptionsService;

    private List<ISourceNode> Sources { get; init; } = [];
    private List<IDataProcessorNode> DataProcessors { get; init; } = [];
    private List<ITargetNode> Targets { get; init; } = [];
    public StreamNode StreamNode => _streamNode;

    public bool IsStarted
    {
        get
        {
            return _isStarted;
        }
        set
        {
            // The block runs only when SetProperty reports a change, so assigning the current
            // value raises no event and does not bump the counter.
            if (SetProperty(ref _isStarted, value))
            {
                if (value == true)
                {
                    // Wraps before overflow. At uint.MaxValue the counter is reset to 0 and then
                    // incremented to 1, so a started measurement is never reported with counter 0.
                    if (_onlineCounter == uint.MaxValue)
                    {
                        _onlineCounter = 0;
                    }

                    _onlineCounter++;
                }

                // Raised on both start and stop. A stop carries the counter of the preceding
                // start, so clients can pair online and offline events.
                RaiseMeasurementEvent(new MeasurementEventArgs
                {
                    EventType = MeasurementEvent.OnlineStatus,
                    OnlineStatus = new OnlineStatus
                    {
                        IsOnline = value,
                        OnlineCounter = _onlineCounter
                    }
                });
            }
        }
    }

    /// <summary>
    /// Duplicate client ids throw synchronously, before any task starts. Otherwise the returned
    /// task pumps events until the call is cancelled, the client unsubscribes or a write fails.
    /// </summary>
    public Task SubscribeForEventsAsync(string clientId, IServerStreamWriter<MeasurementEventArgs> streamWriter, CancellationToken cancellationToken)
    {
        // Many threads may write events, but only the pump task below reads, matching the channel
        // options.
        var channel = Channel.CreateUnbounded<MeasurementEventArgs>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

        var reader = channel.Reader;
        var writer = channel.Writer;
        var clientCTS = new CancellationTokenSource();
        var clientCancellationToken = clientCTS.Token;

        if (!_eventSubscribers.TryAdd(clientId, (writer, clientCTS)))
        {
            throw new FailedPreconditionException(_stringsService["DuplicatedSubscriptions"]);
        }

        return Task.Run(async () =>
        {
            try
            {
                // Either the gRPC call's token or the per-client token from UnsubscribeFromEvents
                // ends the pump.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, clientCancellationToken);
                var exit = false;

                // WaitToReadAsync blocks until an item arrives; the inner loop then drains
                // everything queued before waiting again.
                while (!exit && !linkedCts.Token.IsCancellationRequested && await reader.WaitToReadAsync(linkedCts.Token))
                {
                    while (!exit && !linkedCts.Token.IsCancellationRequested && reader.TryRead(out var item))
                    {
                        try
                        {
                            await streamWriter.WriteAsync(item);
                        }
                        catch (Exception)
                        {
                            // A failed write, such as on a disconnected stream, ends this
                            // subscription quietly instead of faulting the task.
                            exit = true;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is OperationCanceledException))
            {
            }
            catch (Exception)
            {
            }

            // Removes the entry only if it still holds this writer and token source. A client that
            // was unsubscribed and then resubscribed under the same id keeps its new entry.
            _eventSubscribers.TryRemove(KeyValuePair.Create(clientId, (writer, clientCTS)));
            // Disposed only after the pump has stopped using its token.
            clientCTS.Dispose();
        });
    }

    public void UnsubscribeFromEvents(string clientId)
    {
        // Cancelling the token ends the linked wait in the pump, which then runs its own cleanup.
        if (_eventSubscribers.TryRemove(clientId, out var subscriber))
        {
            subscriber.CTS.TryCancel();
        }
    }

    /// <summary>
    /// Exceptions from the stream node are swallowed, so the returned task always completes without
    /// fault.
    /// </summary>
    public Task SubscribeForDataAsync(string clientId, IAsyncStreamReader<SubscribeForDataRequest> streamReader, IServerStreamWriter<Frames> streamWriter, CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            try
            {
                await _streamNode.StartStreamingDataAsync(clientId, streamReader, streamWriter, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        });
    }

    public Task UnsubscribeFromDataAsync(string clientId)
    {
        return _streamNode.StopStreamingDataAsync(clientId);
    }

    /// <summary>
    /// Same pattern as data streaming: the stream node does the work, and errors do not fault the
    /// returned task.
    /// </summary>
    public Task SubscribeForStatusAsync(string clientId, IServerStreamWriter<NodeStatuses> streamWriter, CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            try
            {
                await _streamNode.StartStreamingStatusAsync(clientId, streamWriter, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        });
    }

    public Task UnsubscribeFromStatusAsync(string clientId)
    {
        return _streamNode.StopStreamingStatusAsync(clientId);
    }

    public CommandResult ClearStatus(string identifier)
    {
        using (_syncObject.Lock())
        {
            // Searches by identifier across sources, processors and targets first, then by name.
            // Name matches use SingleOrDefault, so two nodes in one list sharing a name cause an
            // exception rather than an arbitrary pick.
            var node =
                Sources.OfType<IDataFlowNode>().FirstOrDefault(s => s.Identifier == identifier) ??
                DataProcessors.OfType<IDataFlowNode>().FirstOrDefault(dp => dp.Identifier == identifier) ??
                Targets.OfType<IDataFlowNode>().FirstOrDefault(t => t.Identifier == identifier) ??
                Sources.OfType<IDataFlowNode>().SingleOrDefault(s => s.Name == identifier) ??
                DataProcessors.OfType<IDataFlowNode>().SingleOrDefault(dp => dp.Name == identifier) ??
                Targets.OfType<IDataFlowNode>().SingleOrDefault(t => t.Name == identifier) ??
                throw _commandExceptionsService.IdentifierNotFound();

            node.ClearStatus();

            _logger.LogInformation("{message}", _stringsService["StatusCleared", node.Name]);

            return CommandResult.Success();
        }
    }

    /// <summary>
    /// Creates a source node for each physical CAN channel not yet used by a CAN or LIN node. Each
    /// node gets its own clone of the configuration. Pass updateSetup false to batch several edits
    /// and raise SetupChanged once.
    /// </summary>
    public CommandResult AddAllConnectedCanChannels(CanChannelConfiguration configuration, bool updateSetup = true)
    {
        using (_syncObject.Lock())
        {
            if (IsStarted)
            {
                throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();
            }

            var allDeviceNames = _deviceManager.Devices.Select(d => d.Name).ToArray();
            var addedSources = new List<string>();
            // Channel nodes whose Channel is null contribute -1 to the list of used channel ids.
            var usedChannels = Sources.OfType<CanChannelNode>().Select(cn => cn.Channel?.Id ?? -1)
                .Concat(Sources.OfType<LinChannelNode>().Select(cn => cn.Channel?.Id ?? -1)).ToList();
            var channels = _deviceManager.Channels.Where(ch => ch.Protocols.HasFlag(Protocols.CAN) && !ch.IsVirtual && !usedChannels.Contains(ch.Id)).ToArray();

            foreach (var channel in channels)
            {
                var device = channel.Device;
                // Drops the seven-character "Kvaser " prefix, so a device named "Kvaser X" is
                // displayed as "X".
                var deviceName = device.Name.StartsWith("Kvaser ") ? device.Name[7..] : device.Name;

                // Disambiguates devices with identical names. With two devices named "Kvaser X"
                // and serials 11 and 22, the names become "X (11)" and "X (22)"; a serial of "0"
                // falls back to the card number. The object cast gives both branches of the
                // conditional a common type.
                if (allDeviceNames.Count(n => n == device.Name) > 1)
                {
                    deviceName += $" ({(device.SerialNumber != "0" ? device.SerialNumber : (object)device.CardNumber)})";
                }

                var nodeProperties = new SourceNodeProperties
                {
                    BaseNode = new BaseNodeProperties
                    {
                        Identifier = Guid.NewGuid().ToString("D"),
                        Name = deviceName + " - " + channel.Name
                    },
                    IsDataGenerator = false,
                    ChannelSettings = new ChannelSettings
                    {
                        ChannelNumber = channel.Number,
                        LockedToSerialNumber = true,
                        DeviceCardType = device.CardType,
                        DeviceCardNumber = device.CardNumber,
                        DeviceProductCode = device.ProductCode,
                        DeviceSerialNumber = device.SerialNumber,
                        ChannelNumberOnDevice = channel.NumberOnDevice,
                        CanConfiguration = configuration.Clone()
                    }
                };

                var node = new CanChannelNode(_loggerFactory, this, nodeProperties, _deviceManager, _timestampService);

                // Make sure the channel hasn't already been added
                if (!Sources.OfType<IChannelNode>().Any(cn => cn.ChannelSettings.ChannelNumber == channel.Number))
                {
                    Sources.Add(node);

                    // A CAN node's out-channel node is also made a target, so it can be connected
                    // for transmitting.
                    if (node.OutChannelNode != null)
                    {
                        Targets.Add(node.OutChannelNode);
                    }

                    addedSources.Add(node.Name);
                }
            }

            if (updateSetup)
            {
                OnSetupChanged();
            }

            // Logs even when nothing was added, in which case the joined list is empty.
            _logger.LogInformation("{message}", _stringsService["AddedDataSource", string.Join(',', addedSources)]);

            return CommandResult.Success();
        }
    }

    /// <summary>
    /// Same flow as the CAN variant, filtered to physical LIN channels; LIN nodes have no
    /// out-channel target to add.
    /// </summary>
    public CommandResult AddAllConnectedLinChannels(LinChannelConfiguration configuration, bool updateSetup = true)
    {
        using (_syncObject.Lock())
        {
            if (IsStarted)
            {
                throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();
            }

            var allDeviceNames = _deviceManager.Devices.Select(d => d.Name).ToArray();
            var addedSources = new List<string>();
            var usedChannels = Sources.OfType<CanChannelNode>().Select(cn => cn.Channel?.Id ?? -1)
                .Concat(Sources.OfType<LinChannelNode>().Select(cn => cn.Channel?.Id ?? -1)).ToList();
            var channels = _deviceManager.Channels.Where(ch => ch.Protocols.HasFlag(Protocols.LIN) && !ch.IsVirtual && !usedChannels.Contains(ch.Id)).ToArray();

            foreach (var channel in channels)
            {
                var device = channel.Device;
                var deviceName = device.Name.StartsWith("Kvaser ") ? device.Name[7..] : device.Name;

                if (allDeviceNames.Count(n => n == device.Name) > 1)
                {
                    deviceName += $" ({(device.SerialNumber != "0" ? device.SerialNumber : (object)device.CardNumber)})";
                }

                var nodeProperties = new SourceNodeProperties
                {
                    BaseNode = new BaseNodeProperties
                    {
                        Identifier = Guid.NewGuid().ToString("D"),
                        Name = deviceName + " - " + channel.Name
                    },
                    IsDataGenerator = false,
                    ChannelSettings = new ChannelSettings
                    {
                        ChannelNumber = channel.Number,
                        LockedToSerialNumber = true,
                        DeviceCardType = device.CardType,
                        DeviceCardNumber = device.CardNumber,
                        DeviceProductCode = device.ProductCode,
                        DeviceSerialNumber = device.SerialNumber,
                        ChannelNumberOnDevice = channel.NumberOnDevice,
                        LinConfiguration = configuration
                    }
                };

                var node = new LinChannelNode(_loggerFactory, this, nodeProperties, _deviceManager, _timestampService);

                // Make sure the channel hasn't already been added
                if (!Sources.OfType<IChannelNode>().Any(cn => cn.ChannelSettings.ChannelNumber == channel.Number))
                {
                    Sources.Add(node);
                    addedSources.Add(node.Name);
                }
            }

            if (updateSetup)
            {
                OnSetupChanged();
            }

            _logger.LogInformation("{message}", _stringsService["AddedDataSource", string.Join(',', addedSources)]);

            return CommandResult.Success();
        }
    }

    public CommandResult AddSource(SourceNodeProperties nodeProperties, bool updateSetup = true)
    {
        using (_syncObject.Lock())
        {
            if (IsStarted)
            {
                throw _commandExceptionsService.MeasurementMustBeStoppedWhenEditingSetup();
            }

            // Identifier uniqueness is checked only against existing sources.
            if (Sources.Any(ds => ds.Identifier == nodeProperties.BaseNode.Identifier))
            {
                throw _commandExceptionsService.DuplicatedIdentifier();
            }

            ISourceNode node;

            switch (nodeProperties.SettingsCase)
            {
                case SourceNodeProperties.SettingsOneofCase.ChannelSettings:
                    // A channel number already used by another channel node is rejected with the
                    // ChannelNotFound error.
                    if (Sources.OfType<IChannelNode>().Any(cn => cn.ChannelSettings.ChannelNumber == nodeProperties.ChannelSettings.ChannelNumber))
                    {
                        throw _commandExceptionsService.ChannelNotFound();
                    }

                    // Any configuration case other than CAN, including none, produces a LIN
                    // channel node.
                    node = nodeProperties.ChannelSettings.ConfigurationCase != ChannelSettings.ConfigurationOneofCase.CanConfiguration
                        ? new LinChannelNode(_loggerFactory, this, nodeProperties, _deviceManager, _timestampService)
                        : new CanChannelNode(_loggerFactory, this, nodeProperties, _deviceManager, _timestampService);
                    break;
                case SourceNodeProperties.SettingsOneofCase.TrafficGeneratorSettings:
                    var trafficGeneratorNode = new TrafficGeneratorNode(_loggerFactory, this, _timestampService, nodeProperties);
                    // The generator's channel identifier is resolved before the node joins the
                    // setup.
                    trafficGeneratorNode.TrafficGeneratorSettings.ChannelIdentifier = ResolveTrafficGeneratorChannelIdentifier(trafficGeneratorNode.TrafficGeneratorSettings.ChannelIdentifier);
                    node = trafficGeneratorNode;
                    break;
                case SourceNodeProperties.SettingsOneofCase.LogReplaySettings:
                    node = new LogReplayNode(_loggerFactory, this, _timestampService, nodeProperties);
                    break;
                default:
                    // Settings that are unset or of an unknown case are rejected before any list
                    // is changed.
                    throw _commandExceptionsService.InvalidSettings();
            }

            // Added only after a node was successfully built, so a thrown error leaves Sources
            // unchanged.
            Sources.Add(node);

            // Automatically add the transmitter port if there is one, to make it easier for inexperienced users
            if (node is CanChannelNode canChannelNode && canChannelNode.OutChannelNode != null)
            {
                Targets.Add(canChannelNode.OutChannelNode);
            }

            if (updateSetup)
            {
                OnSetupChanged();
            }

            _logger.LogInformation("{message}", _stringsService["AddedDataSource", node.Name]);

            return CommandResult.Success();
        }
    }

    /// <summary>
    /// Finds a source by identifier first, then by a unique name, and returns that node's own
    /// properties object.
    /// </summary>
    public GetSourceResponse GetSource(string sourceId)
    {
        var source =
            Sources.FirstOrDefault(ds => ds.Identifier == sourceId) ??
            Sources.SingleOrDefault(ds => ds.Name == sourceId) ??
            throw _commandExceptionsService.IdentifierNotFound();

        return new GetSourceResponse
        {
            Source = source.SourceNodeProperties
        };
    }
}
