/*
 * Wraps one LIN channel of a connected device as a measurement source: it finds the channel among
 * the device manager's devices, opens it as master or slave and takes it bus on, then reads LIN
 * frames in a loop and passes the decoded frames to subscribers. An optional LIN database file
 * gives the messages used for decoding, the schedule table used when opening in master mode, and
 * the signal get and set helpers. The file is reloaded whenever it changes or is deleted. Open,
 * bus on, close and channel replacement are serialized on a single lock, and a manual stop keeps
 * the read loop from reopening the channel. The node also keeps a table of periodic transmissions
 * that send through its own Write method.
 */
using CanKingService.Data;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Targets;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.Sdk;
using Kvaser.Sdk.Database;
using Kvaser.Sdk.Lin;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using Frame = CanKingService.Data.Frame;
using LinFrameFlags = Kvaser.Sdk.Lin.LinFrameFlags;
using ScheduleTable = Kvaser.Sdk.Database.ScheduleTable;

namespace CanKingService.DataFlows.Sources;

public sealed class LinChannelNode : SourceNode, ILinChannelNode, IPeriodicTransmissionNode
{
    private readonly ILogger<LinChannelNode> _logger;
    /// <summary>
    /// Guards the channel reference, the manual stop flag and every open, bus on and close call, so
    /// the read loop and control commands never act on the channel at the same time.
    /// </summary>
    private readonly object _channelLock = new();
    /// <summary>
    /// Serializes database reloads, which can also be started from file change events on another
    /// thread.
    /// </summary>
    private readonly Lock _messagesLock = new();
    private readonly DeviceManager _deviceManager;
    private readonly ITimestampService _timestampService;
    /// <summary>
    /// Extra per-frame property names that are advertised only while message info saving is
    /// enabled.
    /// </summary>
    private static readonly string[] framePropertyNames = [
            "LINMessageInfo.Checksum",
            "LINMessageInfo.IdPar",
            "LINMessageInfo.FrameLength",
            "LINMessageInfo.SynchBreakLength",
            "LINMessageInfo.Bitrate",
            "LINMessageInfo.ByteTimes",
            "LINMessageInfo.SynchEdgeTimes"
        ];
    /// <summary>
    /// Running periodic transmissions keyed by their identifier; an entry is added on start and
    /// removed on stop.
    /// </summary>
    public Dictionary<string, PeriodicTransmissionData> PeriodicTransmissions { get; } = [];

    private ILinChannel? _channel;
    private bool _disposed;
    /// <summary>
    /// Set by StopChannel so the read loop leaves a closed channel closed; Open and Close clear it
    /// again.
    /// </summary>
    private bool _manuallyStop;
    private MessageCollection? _messages;
    private IList<ScheduleTable>? _scheduleTables;
    private FileHandle? _databaseFileHandle;

    public LinChannelNode(
        ILoggerFactory loggerFactory,
        MeasurementManager measurementManager,
        SourceNodeProperties nodeProperties,
        DeviceManager deviceManager,
        ITimestampService timestampService) : base(loggerFactory, measurementManager, nodeProperties)
    {
        // Any failure here disposes the partly built node before rethrowing. A channel that cannot
        // be found does not throw: RefreshChannel only sets Errors, so the node is still created.
        try
        {
            // Only channel settings holding a LIN configuration are accepted.
            if (nodeProperties.SettingsCase != SourceNodeProperties.SettingsOneofCase.ChannelSettings ||
                nodeProperties.ChannelSettings.ConfigurationCase != ChannelSettings.ConfigurationOneofCase.LinConfiguration)
            {
                throw measurementManager.CommandExceptionsService.InvalidSettings();
            }

            _logger = loggerFactory.CreateLogger<LinChannelNode>();
            _deviceManager = deviceManager;
            _timestampService = timestampService;

            // The channel is looked up before the database is loaded; OpenChannel needs both later
            // on.
            RefreshChannel(false);

            RefreshMessages();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public override SourceNodeProperties SourceNodeProperties
    {
        get => base.SourceNodeProperties;
        set
        {
            // A new value must be LIN channel settings for this same node identifier; anything
            // else is rejected.
            if (value.SettingsCase == SourceNodeProperties.SettingsOneofCase.ChannelSettings &&
                value.ChannelSettings.ConfigurationCase == ChannelSettings.ConfigurationOneofCase.LinConfiguration &&
                value.BaseNode.Identifier == Identifier)
            {
                // Unchanged settings do nothing. Changed settings look the channel up again, drop
                // the loaded messages and reload the database from the new configuration.
                if (!Equals(SourceNodeProperties, value))
                {
                    base.SourceNodeProperties = value;
                    RefreshChannel(false);
                    _messages = null;
                    RefreshMessages();
                }
            }
            else
            {
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();
            }
        }
    }

    IChannel? IChannelNode.Channel => _channel;

    public ILinChannel? Channel
    {
        get => _channel;
        private set
        {
            var oldChannel = _channel;
            // The event wiring runs only when SetProperty reports a new value, so assigning the
            // same channel twice does not subscribe it twice.
            if (SetProperty(ref _channel, value))
            {
                if (oldChannel is not null)
                {
                    oldChannel.BusStatusChanged -= Channel_BusStatusChanged;
                    oldChannel.SaveMsgInfo = Configuration.SaveMessageInfo;
                }

                if (_channel is not null)
                {
                    // Bus status changes of the current channel are forwarded to the measurement
                    // stream.
                    _channel.BusStatusChanged += Channel_BusStatusChanged;
                    _channel.SaveMsgInfo = Configuration.SaveMessageInfo;
                }
            }
        }
    }

    /// <summary>
    /// Built with HashCode.Combine, whose seed is random for each process, so this identifier is
    /// only comparable within one run.
    /// </summary>
    public int DeviceId => HashCode.Combine(ChannelSettings.DeviceCardType, ChannelSettings.DeviceCardNumber, ChannelSettings.DeviceProductCode, ChannelSettings.DeviceSerialNumber);

    public ChannelSettings ChannelSettings => SourceNodeProperties.ChannelSettings;

    public LinChannelConfiguration Configuration => ChannelSettings.LinConfiguration;

    public FrameDefinitions FrameDefinitions => GetFrameDefinitions();

    public IEnumerable<string> DatabaseFiles => new[] { Configuration.DatabaseFile };

    /// <summary>
    /// Returns a single "LIN Message Info" group while SaveMessageInfo is on, otherwise an empty
    /// dictionary.
    /// </summary>
    public override IDictionary<string, string[]> FramePropertyNames => Configuration.SaveMessageInfo
        ? new Dictionary<string, string[]>() { { "LIN Message Info", framePropertyNames } }
        : new Dictionary<string, string[]>();

    /// <summary>
    /// Loads the database if it is configured but not yet loaded, then reports the node as valid
    /// only when a channel was found. A more specific error text already in Errors is kept;
    /// otherwise ChannelNotFound is set.
    /// </summary>
    public override bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<ITargetNode> targets)
    {
        if (_messages is null && Configuration.HasDatabaseFile)
        {
            RefreshMessages();
        }

        if (Channel is not null)
        {
            Errors = string.Empty;
            return true;
        }

        if (string.IsNullOrWhiteSpace(Errors))
        {
            Errors = MeasurementManager.StringsService[nameof(Strings.ChannelNotFound)];
        }

        return false;
    }

    /// <summary>
    /// Bus on is attempted only when the open succeeds, because &amp;&amp; short-circuits.
    /// </summary>
    public bool StartChannel() => Open() && GoOnBus();

    /// <summary>
    /// The channel is closed without bus off, and the flag keeps DoWorkAsync from opening it again
    /// until Open or Close is called.
    /// </summary>
    public void StopChannel()
    {
        lock (_channelLock)
        {
            _manuallyStop = true;
            Channel?.Close();
        }
    }

    /// <summary>
    /// Opens the channel with the timestamp service's handle as the time domain. A disabled node or
    /// a missing channel returns false without setting an error.
    /// </summary>
    public override bool Open()
    {
        lock (_channelLock)
        {
            _manuallyStop = false;
            if (!Disabled && Channel is not null)
            {
                Errors = string.Empty;
                if (OpenChannel(_timestampService.Handle))
                {
                    return true;
                }
                Errors = MeasurementManager.StringsService[nameof(Strings.FailedOpenChannel)];
            }

            return false;
        }
    }

    public override bool GoOnBus()
    {
        lock (_channelLock)
        {
            if (Disabled || Channel is null)
            {
                return false;
            }
            if (BusOnChannel())
            {
                return true;
            }

            Errors = MeasurementManager.StringsService[nameof(Strings.FailedBusOn)];
            return false;
        }
    }

    /// <summary>
    /// Takes the channel bus off before closing it, and clears the manual stop flag so the read
    /// loop may reopen it later.
    /// </summary>
    public override void Close()
    {
        lock (_channelLock)
        {
            _manuallyStop = false;
            Channel?.BusOff();
            Channel?.Close();
        }
    }

    public override void ClearStatus()
    {
        base.ClearStatus();
        lock (_channelLock)
        {
            Channel?.ClearStatus();
        }
    }

    public bool Write(int id, byte[] data, int dataLength) =>
        Channel?.Write(id, data, dataLength) ?? false;

    /// <summary>
    /// A frame flagged NoData is sent as a request for that id instead of a data write.
    /// </summary>
    public bool Write(int id, byte[] data, int dataLength, LinFrameFlags flags)
    {
        if (flags.HasFlag(LinFrameFlags.NoData))
        {
            return RequestMessage(id);
        }
        return Write(id, data, dataLength);
    }

    public bool WriteWakeup(int count, int interval) =>
        Channel?.WriteWakeup(count, interval) ?? false;

    public bool RequestMessage(int id) =>
        Channel?.RequestMessage(id) ?? false;

    public bool UpdateMessage(int id, byte[] data, int dataLength) =>
        Channel?.UpdateMessage(id, data, dataLength) ?? false;

    public bool ClearMessage(int id) =>
        Channel?.ClearMessage(id) ?? false;

    /// <summary>
    /// Stores the transmission under its identifier, replacing any entry with the same key, and
    /// starts it with this node's Write as the send callback.
    /// </summary>
    public string StartPeriodicTransmission(PeriodicTransmissionData periodicTransmissionData)
    {
        ArgumentNullException.ThrowIfNull(periodicTransmissionData);

        PeriodicTransmissions[periodicTransmissionData.Identifier] = periodicTransmissionData;
        periodicTransmissionData.Start(Write);

        return periodicTransmissionData.Identifier;
    }

    public bool UpdatePeriodicTransmission(PeriodicTransmissionSettings newSettings, string periodicTransmissionId)
    {
        if (PeriodicTransmissions.TryGetValue(periodicTransmissionId, out var pt))
        {
            pt.UpdateSettings(newSettings);
            return true;
        }
        return false;
    }

    public bool StopPeriodicTransmission(string periodicTransmissionId)
    {
        if (PeriodicTransmissions.TryGetValue(periodicTransmissionId, out var pt))
        {
            pt.Stop();
            PeriodicTransmissions.Remove(periodicTransmissionId);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Every transmission is stopped before the table is cleared.
    /// </summary>
    public void StopAllPeriodicTransmissions()
    {
        foreach (var pt in PeriodicTransmissions.Values)
        {
            pt?.Stop();
        }
        PeriodicTransmissions.Clear();
    }

    /// <summary>
    /// Expects the channel to be open already; here it is only taken bus on. The first failure is
    /// recorded in Errors.
    /// </summary>
    public override void PreStart()
    {
        base.PreStart();
        if (!HasErrors && !Disabled)
        {
            if (Channel?.IsOpen != true)
            {
                Errors = MeasurementManager.StringsService[nameof(Strings.FailedOpenChannel)];
            }
            else if (!BusOnChannel())
            {
                Errors = MeasurementManager.StringsService[nameof(Strings.FailedBusOn)];
            }
        }
    }

    public override void PostStop()
    {
        base.PostStop();
    }

    /// <summary>
    /// Returns at once when the node is enabled but its channel is not open. Otherwise it loops
    /// until cancellation: while errors are set it waits 500 ms and refreshes the device list,
    /// while disabled it idles in 500 ms steps, and while enabled it reads and forwards frames.
    /// </summary>
    protected override async Task DoWorkAsync(CancellationToken cancellationToken = default)
    {
        if (!Disabled && Channel?.IsOpen != true)
        {
            return;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (HasErrors)
                {
                    // Waits before each device refresh so a missing device is polled twice a
                    // second instead of in a tight loop.
                    await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                    _deviceManager.Refresh();
                }
                else if (!Disabled)
                {
                    ILinChannel? channel = null;
                    // The channel is captured under the lock and reopened or taken bus on if it
                    // dropped, unless it was stopped manually. The read happens after the lock is
                    // released, since await is not allowed inside a lock.
                    lock (_channelLock)
                    {
                        if (Channel is not null && !_manuallyStop)
                        {
                            channel = Channel;
                            if (!Channel.IsOpen && !OpenChannel(_timestampService.Handle))
                            {
                                Errors = MeasurementManager.StringsService[nameof(Strings.FailedOpenChannel)];
                            }

                            if (Channel.IsOpen && !Channel.IsBusOn && !BusOnChannel())
                            {
                                Errors = MeasurementManager.StringsService[nameof(Strings.FailedBusOn)];
                            }
                        }
                    }

                    // With no usable channel, or a read that returns null, the loop waits 50 ms
                    // before trying again.
                    LinFrame[]? linFrames = channel is not null ? await channel.ReadWaitAsync(cancellationToken).ConfigureAwait(false) : null;
                    if (linFrames is not null)
                    {
                        if (linFrames.Length > 0)
                        {
                            try
                            {
                                // Each LinFrame is wrapped with this node's identifier and name,
                                // and its signal values are decoded from the loaded messages.
                                var frames = linFrames.Select(lf => _messages.DecodeSignalValues(new Frame(Identifier, Name, lf), false)).ToArray();
                                await _dataSink.WriteToSubscribersAsync(frames, cancellationToken).ConfigureAwait(false);
                            }
                            finally
                            {
                                // The LIN frames are disposed even when decoding or writing to
                                // subscribers throws.
                                foreach (var lf in linFrames)
                                {
                                    lf.Dispose();
                                }
                            }
                        }
                    }
                    else
                    {
                        await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                    }
                }
                else
                {
                    await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                continue;
            }
            catch (AggregateException e) when (e.InnerExceptions.Any(e => e is OperationCanceledException))
            {
                continue;
            }
            catch (Exception e)
            {
                _logger.LogError(AppLogEvents.Error, e, "Exception thrown while processing data: {message}", e.Message);
            }
        }
    }

    /// <summary>
    /// Sets _disposed first, so a RefreshChannel running afterwards returns false and cannot attach
    /// a new channel. Periodic transmissions are stopped before the channel is closed, and
    /// assigning null through the property unsubscribes the bus status handler.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        _disposed = true;
        base.Dispose(disposing);

        StopAllPeriodicTransmissions();

        lock (_channelLock)
        {
            if (Channel is not null)
            {
                Channel.Close();
                Channel = null;
            }
        }
    }

    /// <summary>
    /// Finds a matching LIN channel and binds it unless another node holds it. With
    /// LockedToSerialNumber the device must match product code and serial number, and the channel
    /// must match its number on that device; otherwise the first channel of any device with the
    /// global channel number is used. On success the channel's identity is copied back into the
    /// settings.
    /// </summary>
    public bool RefreshChannel(bool updateMeasurementManager, IList<int>? usedChannels = null)
    {
        lock (_channelLock)
        {
            if (_disposed)
            {
                return false;
            }

            var devices = _deviceManager.Devices.ToArray();

            ILinChannel? channel = null;
            if (ChannelSettings.LockedToSerialNumber)
            {
                var device = devices.FirstOrDefault(d => d.ProductCode == ChannelSettings.DeviceProductCode && d.SerialNumber == ChannelSettings.DeviceSerialNumber);
                if (device is not null)
                {
                    channel = device.Channels.OfType<ILinChannel>().FirstOrDefault(c => c.NumberOnDevice == ChannelSettings.ChannelNumberOnDevice);
                }
            }
            else
            {
                var allChannels = devices.Aggregate(new List<ILinChannel>(), (current, device) =>
                {
                    current.AddRange(device.Channels.OfType<ILinChannel>());
                    return current;
                });

                channel = allChannels.FirstOrDefault(c => c.Number == ChannelSettings.ChannelNumber);
            }

            if (channel is not null)
            {
                channel.SaveMsgInfo = ChannelSettings.LinConfiguration.SaveMessageInfo;
            }

            // When usedChannels is given, it decides by channel id. Otherwise the measurement is
            // searched for another LinChannelNode already holding this same channel object.
            bool channelAlreadyInUse = channel is not null && (usedChannels is not null
                ? usedChannels.Contains(channel.Id)
                : MeasurementManager.FindSource(src => src is LinChannelNode lin && !ReferenceEquals(lin, this) && ReferenceEquals(lin.Channel, channel)) is not null);
            if (channel is not null && !channelAlreadyInUse)
            {
                Channel = channel;
                ChannelSettings.ChannelNumber = Channel!.Number;
                ChannelSettings.ChannelNumberOnDevice = Channel!.NumberOnDevice;
                ChannelSettings.DeviceCardNumber = Channel!.Device!.CardNumber;
                ChannelSettings.DeviceCardType = Channel!.Device!.CardType;
                ChannelSettings.DeviceProductCode = Channel!.Device!.ProductCode!;
                ChannelSettings.DeviceSerialNumber = Channel!.Device!.SerialNumber;
                // The protocol list is rebuilt from the channel's flags, skipping None;
                // underscores in flag names become spaces.
                ChannelSettings.Protocols.Clear();

                foreach (var flag in Enum.GetValues<Protocols>().Where((f) => f != Protocols.None))
                {
                    if (Channel!.Protocols.HasFlag(flag))
                    {
                        ChannelSettings.Protocols.Add(flag.ToString().Replace("_", " "));
                    }
                }

                UpdateDescription();

                return true;
            }
            else
            {
                Channel = null;
                UpdateDescription();
                Errors = MeasurementManager.StringsService[nameof(Strings.ChannelNotFound)];
                if (ChannelSettings.LockedToSerialNumber)
                {
                    // A locked channel that is missing gets int.MinValue as its number, which
                    // UpdateDescription shows as the missing channel text.
                    ChannelSettings.ChannelNumber = int.MinValue;
                }

                _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
                return false;
            }
        }
    }

    public override void UpdateDescription()
    {
        var descParts = new List<string>();

        // The bit rate is shown in kbit/s: 19200 becomes 19.2.
        var bitRate = Configuration.BitRate / 1000.0;
        var deviceName = Channel?.Device.Name ?? MeasurementManager.StringsService[nameof(Strings.ChannelDescriptionMissingDevice)];
        var channelNumber = ChannelSettings.ChannelNumber < 0 ? MeasurementManager.StringsService[nameof(Strings.ChannelDescriptionMissingChannel)] : ChannelSettings.ChannelNumber.ToString();
        var serialNumber = Channel?.Device.SerialNumber ?? MeasurementManager.StringsService[nameof(Strings.ChannelDescriptionMissingSerial)];
        var serialNumberOrCardNumber = serialNumber;
        // For a virtual device the card number is shown in place of the serial number.
        if ((Channel?.Device.IsVirtual ?? false) && !string.IsNullOrEmpty(Channel?.Device.CardNumber.ToString()))
        {
            serialNumberOrCardNumber = Channel.Device.CardNumber.ToString();
        }

        descParts.Add(MeasurementManager.StringsService[nameof(Strings.LinChannelDescriptionName), deviceName, serialNumberOrCardNumber]);
        if (Configuration.MasterMode)
        {
            descParts.Add(MeasurementManager.StringsService[nameof(Strings.LinMasterChannelDescriptionData), channelNumber, bitRate, Configuration.ProtocolVersion ?? string.Empty]);
        }
        else
        {
            descParts.Add(MeasurementManager.StringsService[nameof(Strings.LinSlaveChannelDescriptionData), channelNumber, bitRate, Configuration.ProtocolVersion ?? string.Empty]);
        }

        Description = descParts;
    }

    /// <summary>
    /// Decodes every signal of the named message from the given bytes. The qualified name must
    /// belong to the configured database, whose name is the file name without its extension, so a
    /// file "body.ldf" only answers names in database "body".
    /// </summary>
    public bool TryGetSignalValues(string qualifiedMessageName, byte[] data, int dataLength, [MaybeNullWhen(false)] out IList<Kvaser.CanKing.Protos.Frame.SignalValue> values)
    {
        values = null;
        if (!Configuration.HasDatabaseFile)
        {
            return false;
        }

        var dbName = Message.GetDatabaseName(qualifiedMessageName);

        if (dbName != Path.GetFileNameWithoutExtension(Configuration.DatabaseFile))
        {
            return false;
        }

        if (!(_messages?.TryGetMessageByQualifiedName(qualifiedMessageName, out var message) ?? false) || message is null)
        {
            return false;
        }

        values = [];
        foreach (var (signal, value, enumString) in message.DecodeSignalValues(data, dataLength, out _))
        {
            values.Add(signal.ToProtobufSignalValue(value, enumString));
        }
        return true;
    }

    /// <summary>
    /// Encodes the given values into the data and returns what was actually encoded. Values whose
    /// qualified name matches no signal of the message are skipped without an error.
    /// </summary>
    public bool TrySetSignalValues(string qualifiedMessageName, byte[] data, int dataLength, IEnumerable<Kvaser.CanKing.Protos.Frame.SignalValue> values, [MaybeNullWhen(false)] out IList<Kvaser.CanKing.Protos.Frame.SignalValue> newValues)
    {
        newValues = null;
        if (!Configuration.HasDatabaseFile)
        {
            return false;
        }

        var dbName = Message.GetDatabaseName(qualifiedMessageName);
        if (dbName != Path.GetFileNameWithoutExtension(Configuration.DatabaseFile))
        {
            return false;
        }

        if (!(_messages?.TryGetMessageByQualifiedName(qualifiedMessageName, out var message) ?? false) || message is null)
        {
            return false;
        }

        List<(Signal signal, double physValue, string? enumString)> valuesToEncode = [];
        foreach (var value in values)
        {
            // Find the signal, could be made faster by sorting on signal.
            var signal = message.Signals.FirstOrDefault(s => s.QualifiedName == value.QualifiedName);
            if (signal is not null)
            {
                valuesToEncode.Add((signal, value.DoubleValue, value.HasStringValue ? value.StringValue : null));
            }
        }

        newValues = [];
        foreach (var (signal, value, enumString) in valuesToEncode.EncodeSignalValues(data, dataLength))
        {
            newValues.Add(signal.ToProtobufSignalValue(value, enumString));
        }

        return true;
    }

    /// <summary>
    /// These four single-signal helpers share the same checks: a database file must be configured,
    /// the signal's database name must match that file's name without extension, and the signal
    /// must exist in the loaded messages. Only then is the work handed to the signal.
    /// </summary>
    public bool TryGetSignalValuePhys(string qualifiedSignalName, byte[] data, int dataLength, out double value)
    {
        value = 0;
        if (!Configuration.HasDatabaseFile)
        {
            return false;
        }

        var dbName = Signal.GetDatabaseName(qualifiedSignalName);
        if (dbName != Path.GetFileNameWithoutExtension(Configuration.DatabaseFile))
        {
            return false;
        }

        if (!(_messages?.TryGetSignalByQualifiedName(qualifiedSignalName, out var signal) ?? false) || signal is null)
        {
            return false;
        }

        return signal.TryGetSignalValuePhys(data, dataLength, out value);
    }

    public bool TrySetSignalValuePhys(string qualifiedSignalName, byte[] data, int dataLength, double value, out double newValue)
    {
        newValue = default;
        if (!Configuration.HasDatabaseFile)
        {
            return false;
        }

        var dbName = Signal.GetDatabaseName(qualifiedSignalName);
        if (dbName != Path.GetFileNameWithoutExtension(Configuration.DatabaseFile))
        {
            return false;
        }

        if (!(_messages?.TryGetSignalByQualifiedName(qualifiedSignalName, out var signal) ?? false) || signal is null)
        {
            return false;
        }

        return signal.TrySetSignalValuePhys(data, dataLength, value, out newValue);
    }

    public bool TryGetSignalValueEnum(string qualifiedSignalName, byte[] data, int dataLength, [MaybeNullWhen(false)] out string value)
    {
        value = default;
        if (!Configuration.HasDatabaseFile)
        {
            return false;
        }

        var dbName = Signal.GetDatabaseName(qualifiedSignalName);
        if (dbName != Path.GetFileNameWithoutExtension(Configuration.DatabaseFile))
        {
            return false;
        }

        if (!(_messages?.TryGetSignalByQualifiedName(qualifiedSignalName, out var signal) ?? false) || signal is null)
        {
            return false;
        }

        return signal.TryGetSignalValueEnum(data, dataLength, out value);
    }

    public bool TrySetSignalValueEnum(string qualifiedSignalName, byte[] data, int dataLength, string value, [MaybeNullWhen(false)] out string newValue)
    {
        newValue = default;
        if (!Configuration.HasDatabaseFile)
        {
            return false;
        }

        var dbName = Signal.GetDatabaseName(qualifiedSignalName);
        if (dbName != Path.GetFileNameWithoutExtension(Configuration.DatabaseFile))
        {
            return false;
        }

        if (!(_messages?.TryGetSignalByQualifiedName(qualifiedSignalName, out var signal) ?? false) || signal is null)
        {
            return false;
        }

        return signal.TrySetSignalValueEnum(data, dataLength, value, out newValue);
    }


    /// <summary>
    /// Only senders that are an IChannel are forwarded; the status is sent with this node's
    /// identifier and name.
    /// </summary>
    private void Channel_BusStatusChanged(object? sender, EventArgs e)
    {
        if (sender is IChannel channel)
        {
            MeasurementManager.StreamNode.SendStatus(channel.BusStatus, Identifier, Name);
        }
    }

    private bool BusOnChannel()
    {
        // The new header format is used for every protocol version except exactly "1.3", so "2.1"
        // or an unset version gives true. The enhanced flag is always passed as true.
        bool newHeader = Configuration.ProtocolVersion != "1.3";
        bool flipEnhanced = true;
        return Channel?.BusOn(newHeader, flipEnhanced) ?? false;
    }

    private bool OpenChannel(object? timeDomain = null)
    {
        ScheduleTable? scheduleTable = null;
        // A schedule table is passed only in master mode with a database and a configured table
        // name. A name that matches no loaded table leaves it null.
        if (Configuration.MasterMode && Configuration.HasDatabaseFile && Configuration.HasScheduleTable && _scheduleTables is not null)
        {
            scheduleTable = _scheduleTables.FirstOrDefault(st => st.Name == Configuration.ScheduleTable);
        }

        return Channel?.Open(Configuration.MasterMode ? LinMode.Master : LinMode.Slave, Configuration.BitRate, timeDomain, scheduleTable) ?? false;
    }

    private FrameDefinitions GetFrameDefinitions()
    {
        // Without loaded messages an empty FrameDefinitions is returned.
        return _messages?.ToFrameDefinitions(Identifier) ??
               new FrameDefinitions();
    }

    private void RefreshMessages()
    {
        // Every call replaces the file handle, so the handlers of the previous handle go away with
        // it before new ones are attached.
        using var _ = _messagesLock.EnterScope();

        _databaseFileHandle?.Dispose();
        _databaseFileHandle = null;

        if (Configuration.HasDatabaseFile)
        {
            using var dcluster = new DatabaseCluster();
            try
            {
                _databaseFileHandle = new FileHandle(Configuration.DatabaseFile, _logger);
                // Any change to or deletion of the file runs this method again, reloading or
                // clearing the messages.
                _databaseFileHandle.FileChanged += (s, e) => RefreshMessages();
                _databaseFileHandle.FileDeleted += (s, e) => RefreshMessages();

                if (dcluster.AddDatabase(_databaseFileHandle.FilePath) == false)
                {
                    // A failed AddDatabase is turned into a SystemException so that the catch
                    // below resets all database state. IO errors, which also derive from
                    // SystemException, end up in the same catch.
                    throw new SystemException();
                }

                _messages = dcluster.GetMessages();

                _scheduleTables = [.. dcluster.GetScheduleTables()];
            }
            catch (SystemException)
            {
                _databaseFileHandle?.Dispose();
                _databaseFileHandle = null;
                _messages = null;
                _scheduleTables = null;
            }
        }
        else
        {
            _messages = null;
            _scheduleTables = null;
        }
    }

    protected override ValueTask DisposeAsyncCore()
    {
        // The file handle is released here as well, so its change events stop once the node has
        // been disposed asynchronously.
        _databaseFileHandle?.Dispose();
        _databaseFileHandle = null;
        return base.DisposeAsyncCore();
    }
}
