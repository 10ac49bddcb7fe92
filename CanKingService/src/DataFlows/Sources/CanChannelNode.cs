/*
 * Binds one CAN channel settings record to a device channel found through the device manager,
 * opens it with bit timings derived from the configuration, and streams received frames to
 * subscribers. The constructor and the SourceNodeProperties setter both run RefreshChannel to
 * locate the channel and then VerifyBitTimings, which completes or replaces bus parameters in the
 * configuration before OpenChannel turns them into SDK timing objects. DoWorkAsync loops until
 * cancelled, reopening the channel and going bus-on when needed, reading frame batches and
 * wrapping them as Frame objects. One lock object serializes open, close, bus-on and channel
 * replacement across the public control methods, the worker loop and RefreshChannel. Outside
 * silent mode, a companion OutChannelNode built from this node's base properties is kept alongside
 * it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CanKingService.Data;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Device;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanLib;
using Kvaser.Sdk;
using Kvaser.Sdk.Can;
using static Kvaser.Sdk.Can.CanlibXL;
using Microsoft.Extensions.Logging;
using CanMode = Kvaser.CanKing.Protos.Measurement.CanMode;
using SdkCanMode = Kvaser.Sdk.Can.CanMode;
using CanFDBusSpeedCombination = Kvaser.Sdk.Can.CanFDBusSpeedCombination;

namespace CanKingService.DataFlows.Sources;

public sealed class CanChannelNode : SourceNode, ICanChannelNode
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<CanChannelNode> _logger;
    private readonly DeviceManager _deviceManager;
    private readonly ITimestampService _timestampService;
    /// <summary>
    /// Guards channel replacement, the open, close and bus-on calls, and _manuallyStop; the worker
    /// loop holds it only while choosing and reopening the channel, never while awaiting a read.
    /// </summary>
    private readonly object _channelLock = new();
    private ICanChannel? _channel;
    /// <summary>
    /// Created, updated or removed by RefreshChannel according to SilentMode; null while silent or
    /// when no channel was found.
    /// </summary>
    private Targets.OutChannelNode? _outChannelNode;
    /// <summary>
    /// Set first thing in Dispose(bool), so any later RefreshChannel returns false instead of
    /// attaching a new channel.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Set by StopChannel and cleared by Open and Close; while it is true DoWorkAsync leaves the
    /// channel closed instead of reopening it.
    /// </summary>
    private bool _manuallyStop;

    /// <summary>
    /// Rejects properties that are not CAN channel settings, then looks up the channel and lets
    /// VerifyBitTimings complete the timing fields. Any failure disposes the partly built node
    /// before the exception is rethrown.
    /// </summary>
    public CanChannelNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager, SourceNodeProperties nodeProperties, DeviceManager deviceManager, ITimestampService timestampService) : base(loggerFactory, measurementManager, nodeProperties)
    {
        try
        {
            if (nodeProperties.SettingsCase != SourceNodeProperties.SettingsOneofCase.ChannelSettings ||
                nodeProperties.ChannelSettings.ConfigurationCase != ChannelSettings.ConfigurationOneofCase.CanConfiguration)
                throw measurementManager.CommandExceptionsService.InvalidSettings();
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<CanChannelNode>();
            _deviceManager = deviceManager;
            _timestampService = timestampService;
            // Passing false leaves the measurement manager's output node list untouched; with no
            // usedChannels list the in-use check searches the other CanChannelNode sources.
            RefreshChannel(false);

            // VerifyBitTimings may rewrite Configuration in place, for example filling BusParams
            // from a bit rate, so the stored settings are normalized before the description is
            // built from them.
            if (!VerifyBitTimings(Configuration))
                throw measurementManager.CommandExceptionsService.InvalidSettings();

            UpdateDescription();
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
        // Accepts only CAN channel settings carrying this node's identifier, and ignores a value
        // equal to the current one. The new settings are applied and the channel looked up again
        // first, because verification needs the new channel's clock and limits; if verification
        // fails, the old properties and channel are restored before throwing.
        set
        {
            if (value.SettingsCase == SourceNodeProperties.SettingsOneofCase.ChannelSettings &&
                value.ChannelSettings.ConfigurationCase == ChannelSettings.ConfigurationOneofCase.CanConfiguration &&
                value.BaseNode.Identifier == Identifier)
            {
                if (Equals(SourceNodeProperties, value)) return;
                var oldValue = base.SourceNodeProperties;
                base.SourceNodeProperties = value;
                RefreshChannel(false);
                if (!VerifyBitTimings(Configuration))
                {
                    base.SourceNodeProperties = oldValue;
                    RefreshChannel(false);
                    throw MeasurementManager.CommandExceptionsService.InvalidSettings();
                }

                UpdateDescription();
            }
            else
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();
        }
    }

    IChannel? IChannelNode.Channel => _channel;

    public ICanChannel? Channel
    {
        get => _channel;
        // SetProperty returns false when the value is unchanged, so the handler is moved only on a
        // real change: the old channel loses BusStatusChanged and the new one gains it, which
        // keeps status notifications from being doubled.
        private set
        {
            var originalValue = _channel;
            if (!SetProperty(ref _channel, value)) return;

            if (originalValue is not null)
                originalValue.BusStatusChanged -= Channel_BusStatusChanged;
            if (_channel is not null)
                _channel.BusStatusChanged += Channel_BusStatusChanged;
        }
    }

    public Targets.OutChannelNode? OutChannelNode => _outChannelNode;

    /// <summary>
    /// Combines card type, card number, product code and serial number, so nodes with identical
    /// device fields get the same value; HashCode.Combine results differ between process runs.
    /// </summary>
    public int DeviceId => HashCode.Combine(ChannelSettings.DeviceCardType, ChannelSettings.DeviceCardNumber,
        ChannelSettings.DeviceProductCode, ChannelSettings.DeviceSerialNumber);

    public ChannelSettings ChannelSettings => SourceNodeProperties.ChannelSettings;

    public CanChannelConfiguration Configuration => ChannelSettings.CanConfiguration;

    /// <summary>
    /// Passes only when a channel is attached. On failure an existing error text, such as one from
    /// a failed open, is kept, and only an empty one is replaced with the channel-not-found
    /// message. The three lists are not consulted.
    /// </summary>
    public override bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources,
        IReadOnlyList<DataProcessors.IDataProcessorNode> dataProcessors,
        IReadOnlyList<Targets.ITargetNode> targets)
    {
        if (Channel is not null)
        {
            Errors = string.Empty;
            return true;
        }

        if (string.IsNullOrWhiteSpace(Errors))
            Errors = MeasurementManager.StringsService["ChannelNotFound"];

        return false;
    }

    public bool StartChannel()
    {
        // Short-circuits, so bus-on is attempted only after a successful open.
        return Open() && GoOnBus();
    }

    public void StopChannel()
    {
        // Marking the stop as manual before closing keeps DoWorkAsync from reopening the channel
        // on its next pass.
        lock(_channelLock)
        {
            _manuallyStop = true;
            Channel?.Close();
        }
    }

    /// <summary>
    /// Clears the manual-stop flag so the worker may reopen later, and opens with the timestamp
    /// service's handle as time domain. When disabled or without a channel it returns false without
    /// setting an error text.
    /// </summary>
    public override bool Open()
    {
        lock (_channelLock)
        {
            _manuallyStop = false;
            if (Disabled || Channel is null) return false;

            Errors = string.Empty;
            if (OpenChannel(_timestampService.Handle)) return true;
            Errors = MeasurementManager.StringsService["FailedOpenChannel"];
            return false;
        }
    }

    /// <summary>
    /// Sets the bus-on error text only when the SDK call fails; the disabled and no-channel cases
    /// return false silently.
    /// </summary>
    public override bool GoOnBus()
    {
        lock (_channelLock)
        {
            if (Disabled || Channel is null) return false;

            if (Channel.BusOn()) return true;
            Errors = MeasurementManager.StringsService["FailedBusOn"];
            return false;
        }
    }

    /// <summary>
    /// Goes bus-off before closing and, unlike StopChannel, clears the manual-stop flag, so a
    /// still-running worker will reopen the channel on its next pass.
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
        // Base status is cleared first, then the channel's own status under the lock.
        base.ClearStatus();
        lock (_channelLock)
        {
            Channel?.ClearStatus();
        }
    }

    /// <summary>
    /// Runs after the base preparation and skips its checks when that left errors or the node is
    /// disabled. The channel is expected to be open already: a closed or missing channel records
    /// the open failure, and a failed bus-on records the bus-on failure.
    /// </summary>
    public override void PreStart()
    {
        base.PreStart();
        if (HasErrors || Disabled) return;

        if (Channel?.IsOpen != true)
        {
            Errors = MeasurementManager.StringsService["FailedOpenChannel"];
            return;
        }

        if (!Channel?.BusOn() == true)
        {
            Errors = MeasurementManager.StringsService["FailedBusOn"];
        }
    }

    protected override async Task DoWorkAsync(CancellationToken cancellationToken = default)
    {
        // An enabled node whose channel is not open ends the worker at once; a disabled node still
        // enters the loop, so it can idle and resume if it is enabled later.
        if (!Disabled && !(Channel?.IsOpen ?? false)) return;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // With errors present the loop idles in 500 ms steps and asks the device manager
                // to refresh its devices on each step.
                if (HasErrors)
                {
                    await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                    _deviceManager.Refresh();
                    continue;
                }

                if (Disabled)
                {
                    await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // The channel is picked under the lock and, unless StopChannel stopped it,
                // reopened and put bus-on; a failure only records an error text and the loop
                // carries on.
                ICanChannel? channel = null;
                lock (_channelLock)
                {
                    if (Channel is not null && !_manuallyStop)
                    {
                        channel = Channel;
                        if (!Channel.IsOpen && !OpenChannel(_timestampService.Handle))
                            Errors = MeasurementManager.StringsService["FailedOpenChannel"];
                        if (Channel.IsOpen && !Channel.IsBusOn && !Channel.BusOn())
                            Errors = MeasurementManager.StringsService["FailedBusOn"];
                    }
                }

                // The read is awaited outside the lock, so StopChannel and Close are not blocked
                // by a pending read. No channel or a null result leads to a 50 ms pause, which
                // keeps the loop from spinning.
                var canFrames = channel is null ? null : await channel.ReadWaitAsync(cancellationToken).ConfigureAwait(false);
                if (canFrames is null)
                {
                    await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (canFrames.Length > 0)
                {
                    try
                    {
                        // Each SDK frame is wrapped with this node's identifier and name before
                        // the batch is written in one call; an empty batch writes nothing.
                        var canFrameObjects = canFrames.Select(cf => new Frame(Identifier, Name, cf)).ToArray();
                        await _dataSink.WriteToSubscribersAsync(canFrameObjects, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    finally
                    {
                        // The SDK frames are disposed after the write attempt whether it
                        // succeeded, failed or was cancelled.
                        foreach (var frame in canFrames)
                            frame.Dispose();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Ignore, this is expected
            }
            catch (AggregateException aggregateException) when (
                aggregateException.InnerExceptions.Any(e => e is OperationCanceledException))
            {
                // Ignore, this is expected
            }
            catch (Exception e)
            {
                // Other errors are logged and the loop goes on; cancellation ends it through the
                // while condition.
                _logger.LogError(AppLogEvents.Error, e, "Exception thrown while processing data: {message}", e.Message);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Set before base disposal and outside the lock so RefreshChannel calls stop early; the
        // channel is then closed and cleared through the property, which detaches the bus-status
        // handler.
        _disposed = true;
        base.Dispose(disposing);
        lock (_channelLock)
        {
            if (Channel is null) return;

            Channel.Close();
            Channel = default;
        }
    }

    /// <summary>
    /// Finds the channel described by ChannelSettings and attaches it, or detaches when none fits.
    /// With updateMeasurementManager true, the output node is also added to or removed from the
    /// measurement manager and bit timings are checked against the found channel. Returns true only
    /// when a channel ends up attached.
    /// </summary>
    public bool RefreshChannel(bool updateMeasurementManager, IList<int>? usedChannels = null)
    {
        lock (_channelLock)
        {
            if (_disposed) return false;

            // The device list is copied once, so the lookup works on a single snapshot.
            var devices = _deviceManager.Devices.ToArray();
            ICanChannel? channel = null;
            // Locked settings match the device by product code and serial number, then the channel
            // by its number on that device; otherwise the first channel across all devices with
            // the matching global channel number is taken.
            if (ChannelSettings.LockedToSerialNumber)
            {
                var device = devices.FirstOrDefault(d => d.ProductCode == ChannelSettings.DeviceProductCode && d.SerialNumber == ChannelSettings.DeviceSerialNumber);
                if (device is not null)
                    channel = device.Channels.OfType<ICanChannel>()
                        .FirstOrDefault(c => c.NumberOnDevice == ChannelSettings.ChannelNumberOnDevice);
            }
            else
            {
                var allChannels = devices.Aggregate(new List<ICanChannel>(),
                    (current, device) =>
                    {
                        current.AddRange(device.Channels.OfType<ICanChannel>());
                        return current;
                    });
                channel = allChannels.FirstOrDefault(c => c.Number == ChannelSettings.ChannelNumber);
            }

            // A channel counts as taken when its Id is in usedChannels or, without that list, when
            // another CanChannelNode already holds the same channel; a taken channel leaves this
            // node without one.
            var channelAlreadyInUse = channel is not null &&
                              (usedChannels is not null
                                  ? usedChannels.Contains(channel.Id)
                                  : MeasurementManager.FindSource(src =>
                                      src is CanChannelNode n && n != this && n.Channel == channel) is not null);
            if (channel is not null && !channelAlreadyInUse)
            {
                Channel = channel;
                // Bit timings are checked here only when updating the measurement manager; the
                // constructor and property setter run that check themselves after this call.
                if (updateMeasurementManager && !VerifyBitTimings(Configuration))
                    Channel = null;
            }
            else
                Channel = null;

            if (Channel is not null)
            {
                // The found channel's identity is written back, so an unlocked lookup by global
                // number also records device and serial, which a later locked lookup can use.
                ChannelSettings.ChannelNumber = Channel.Number;
                ChannelSettings.ChannelNumberOnDevice = Channel.NumberOnDevice;
                ChannelSettings.DeviceCardNumber = Channel.Device.CardNumber;
                ChannelSettings.DeviceCardType = Channel.Device.CardType;
                ChannelSettings.DeviceProductCode = Channel.Device.ProductCode;
                ChannelSettings.DeviceSerialNumber = Channel.Device.SerialNumber;
                ChannelSettings.Protocols.Clear();
                // Every protocol flag other than None that the channel supports is stored by name
                // with underscores replaced by spaces, so a flag named A_B is stored as A B.
                foreach (var flag in Enum.GetValues<Protocols>().Where(f => f != Protocols.None))
                    if (Channel.Protocols.HasFlag(flag))
                        ChannelSettings.Protocols.Add(flag.ToString().Replace("_", " "));

                UpdateDescription();
                // Outside silent mode an output node is kept: an existing one gets fresh
                // properties cloned from this node's base properties, otherwise one is created and
                // registered only when updateMeasurementManager is true. In silent mode an
                // existing output node is unregistered, disposed without awaiting, and cleared.
                if (!Configuration.SilentMode)
                {
                    if (_outChannelNode is not null)
                    {
                        _outChannelNode.TargetNodeProperties = new TargetNodeProperties
                        {
                            BaseNode = BaseNodeProperties.Clone()
                        };
                    }
                    else
                    {
                        _outChannelNode = new Targets.OutChannelNode(_loggerFactory, MeasurementManager, this,
                            new TargetNodeProperties
                            {
                                BaseNode = BaseNodeProperties.Clone()
                            });
                        if (updateMeasurementManager) MeasurementManager.AddOutputChannelNode(_outChannelNode);
                    }
                }
                else if (_outChannelNode is not null)
                {
                    if (updateMeasurementManager) MeasurementManager.DeleteOutputChannelNode(_outChannelNode);
                    _outChannelNode.DisposeAsync().LogUnhandledExceptions(_logger);
                    _outChannelNode = null;
                }

                return true;
            }

            // With no usable channel the output node is removed the same way as in silent mode,
            // and the not-found error is set and logged.
            UpdateDescription();
            if (_outChannelNode is not null)
            {
                if (updateMeasurementManager) MeasurementManager.DeleteOutputChannelNode(_outChannelNode);
                _outChannelNode.DisposeAsync().LogUnhandledExceptions(_logger);
                _outChannelNode = null;
            }

            Errors = MeasurementManager.StringsService["ChannelNotFound"];
            // For locked settings the global number becomes int.MinValue; UpdateDescription shows
            // any negative number as the missing-channel text.
            if (ChannelSettings.LockedToSerialNumber)
                ChannelSettings.ChannelNumber = int.MinValue;

            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);

            return false;
        }

    }

    /// <summary>
    /// Builds the description lines from the configuration and the attached channel. Bit rates are
    /// shown in kbit/s, so 500000 becomes 500; FD and XL data rates show 0 when the mode does not
    /// use them or no rate is set.
    /// </summary>
    public override void UpdateDescription()
    {
        var descriptionParts = new List<string>();
        var arbitrationBitRate = Configuration.BusParamsBitRate / 1000d;
        var dataBitRate = Configuration.CanMode == CanMode.Can || !Configuration.HasBusParamsBitRateFd
            ? 0
            : Configuration.BusParamsBitRateFd / 1000d;
        var xlBitRate = Configuration.CanMode != CanMode.CanXl || !Configuration.HasBusParamsBitRateXl
            ? 0
            : Configuration.BusParamsBitRateXl / 1000d;
        // With explicit bus params the sample point is (Tq - Phase2) / Tq in percent, so Tq 80 and
        // Phase2 16 give 80; otherwise the stored sample point is shown, or empty text. G4 keeps
        // at most four significant digits, such as 87.5.
        var arbSamplePoint = Configuration.BusParams is not null
            ? $"{(Configuration.BusParams.Tq - (double)Configuration.BusParams.Phase2) / (double)Configuration.BusParams.Tq * 100:G4}"
            : Configuration.HasBusParamsSamplePoint
                ? $"{Configuration.BusParamsSamplePoint:G4}"
                : "";
        var dataSamplePoint = Configuration.CanMode == CanMode.Can ? ""
            : Configuration.BusParamsFd is not null
                ? $"{(Configuration.BusParamsFd.Tq - (double)Configuration.BusParamsFd.Phase2) / (double)Configuration.BusParamsFd.Tq * 100:G4}"
                : Configuration.HasBusParamsSamplePointFd
                    ? $"{Configuration.BusParamsSamplePointFd:G4}"
                    : "";
        var xlSamplePoint = Configuration.CanMode != CanMode.CanXl ? ""
            : Configuration.BusParamsXl is not null
                ? $"{(Configuration.BusParamsXl.Tq - (double)Configuration.BusParamsXl.Phase2) / (double)Configuration.BusParamsXl.Tq * 100:G4}"
                : Configuration.HasBusParamsSamplePointXl
                    ? $"{Configuration.BusParamsSamplePointXl:G4}"
                    : "";
        // A missing channel, device or serial falls back to localized placeholder strings.
        var deviceString = Channel?.Device.Name ?? MeasurementManager.StringsService["ChannelDescriptionMissingDevice"];
        var channelString = ChannelSettings.ChannelNumber < 0
            ? MeasurementManager.StringsService["ChannelDescriptionMissingChannel"]
            : ChannelSettings.ChannelNumber.ToString();
        var serialString = Channel?.Device.SerialNumber ?? MeasurementManager.StringsService["ChannelDescriptionMissingSerial"];
        var identifierString = serialString;
        // For virtual devices the card number replaces the serial number as identifier.
        if ((Channel?.Device.IsVirtual ?? false) && !string.IsNullOrEmpty(Channel?.Device.CardNumber.ToString()))
        {
            identifierString = Channel.Device.CardNumber.ToString();
        }
        // Classic and both FD variants use localized templates, while the XL lines are assembled
        // directly; a mode outside these four leaves the description empty.
        switch (Configuration.CanMode)
        {
            case CanMode.Can:
                descriptionParts.Add(MeasurementManager.StringsService["CanChannelDescriptionName", deviceString, identifierString]);
                descriptionParts.Add(MeasurementManager.StringsService["CanChannelDescriptionData", channelString, arbitrationBitRate, arbSamplePoint]);
                break;
            case CanMode.CanFd:
                descriptionParts.Add(MeasurementManager.StringsService["CanFdChannelDescriptionName", deviceString, identifierString]);
                descriptionParts.Add(MeasurementManager.StringsService["CanFdChannelDescriptionArbitration", channelString, arbitrationBitRate, arbSamplePoint]);
                descriptionParts.Add(MeasurementManager.StringsService["CanFdChannelDescriptionData", dataBitRate, dataSamplePoint]);
                break;
            case CanMode.CanFdNonIso:
                descriptionParts.Add(
                    MeasurementManager.StringsService["CanFdNonIsoChannelDescriptionName", deviceString, identifierString]);
                descriptionParts.Add(
                    MeasurementManager.StringsService["CanFdNonIsoChannelDescriptionArbitration", channelString, arbitrationBitRate, arbSamplePoint]);
                descriptionParts.Add(
                    MeasurementManager.StringsService["CanFdNonIsoChannelDescriptionData", dataBitRate, dataSamplePoint]);
                break;
            case CanMode.CanXl:
                descriptionParts.Add(deviceString + " - " + identifierString);
                descriptionParts.Add($"{channelString}: CAN XL - {arbitrationBitRate} kbit/s, {arbSamplePoint}%");
                descriptionParts.Add($"FD Data phase - {dataBitRate} kbit/s, {dataSamplePoint}%");
                descriptionParts.Add($"XL Data phase - {xlBitRate} kbit/s, {xlSamplePoint}%");
                break;
        }

        Description = descriptionParts;
    }

    /// <summary>
    /// Forwards each bus status change of the attached channel to the stream node, tagged with this
    /// node's identifier and name.
    /// </summary>
    private void Channel_BusStatusChanged(object? sender, EventArgs e)
    {
        if (sender is ICanChannel channel)
            MeasurementManager.StreamNode.SendStatus(channel.BusStatus, this.Identifier, Name);
    }

    /// <summary>
    /// Translates the stored configuration into SDK timing objects and opens the channel. Mode and
    /// access mode are converted by numeric value; callers pass the timestamp service's handle as
    /// time domain.
    /// </summary>
    private bool OpenChannel(object? timeDomain = null)
    {
        var canMode = (SdkCanMode)Configuration.CanMode;
        var accessMode = (CanAccessMode)Configuration.AccessMode;
        var busParams = Configuration.BusParams?.ToBusParamsTq();
        var busParamsFd = Configuration.BusParamsFd?.ToBusParamsTq();
        var busParamsXl = Configuration.BusParamsXl?.ToBusParamsTq();
        canMODE? canConfigModes = null;
        // Config modes are OR-ed into one flag value; an empty list passes null rather than zero.
        if (Configuration.CanConfigModes.Count > 0)
        {
            canConfigModes = (canMODE)0;
            foreach (var canConfigMode in Configuration.CanConfigModes)
                canConfigModes |= (canMODE)canConfigMode;
        }
        // Sample points are passed scaled by 10 as unsigned integers, so 87.5 becomes 875; FD and
        // XL timing are built only when both their bit rate and sample point are set.
        CanBusTimingParams arbTiming = new CanBusTimingParams(busParams, Configuration.BusParamsBitRate, (uint)(10 * Configuration.BusParamsSamplePoint));
        CanBusTimingParams? dataTiming = (Configuration.HasBusParamsBitRateFd && Configuration.HasBusParamsSamplePointFd) ? new CanBusTimingParams(busParamsFd, Configuration.BusParamsBitRateFd, (uint)(10 * Configuration.BusParamsSamplePointFd)) : null;
        CanBusTimingParams? xlTiming = (Configuration.HasBusParamsBitRateXl && Configuration.HasBusParamsSamplePointXl) ? new CanBusTimingParams(busParamsXl, Configuration.BusParamsBitRateXl, (uint)(10 * Configuration.BusParamsSamplePointXl)) : null;
        // Only the offset of each delay compensation setting is passed on.
        kvTdc? fdTdc = Configuration.FdTdc is null ? null : new kvTdc{offset = Configuration.FdTdc.Offset };
        kvTdc? xlTdc = Configuration.XlTdc is null ? null : new kvTdc{offset = Configuration.XlTdc.Offset };
        uint? fdPwm = Configuration.HasPwms ? Configuration.Pwms : null;
        uint? xlPwm = Configuration.HasPwms ? Configuration.Pwms : null;
        uint? rxPwm = Configuration.HasPwms ? Configuration.Pwms : null;
        var timingConfig = new CanBusTimingConfiguration(arbTiming, dataTiming, xlTiming, canConfigModes, fdTdc, xlTdc, rxPwm, xlPwm, fdPwm);

        return Channel?.Open(canMode, accessMode, timingConfig, Configuration.SilentMode, timeDomain) ?? false;
    }

    /// <summary>
    /// Checks and completes the configuration in place; callers depend on the updated fields, such
    /// as BusParams chosen from a bit rate. XL mode first fills a missing XL bit rate and sample
    /// point, then the FD check covers the arbitration and FD data phases; classic CAN checks only
    /// the arbitration phase.
    /// </summary>
    private bool VerifyBitTimings(CanChannelConfiguration canChannelConfiguration)
    {
        // Any mode other than classic CAN 2.0B needs data-phase checks.
        if (canChannelConfiguration.CanMode != CanMode.Can)
        {
            if (canChannelConfiguration.CanMode == CanMode.CanXl)
            {
                if (HasBitTimingParameters(canChannelConfiguration.BusParamsXl))
                {
                    // The XL bit rate is clock / Prescaler / Tq, falling back to the calculator's
                    // default clock when no channel clock is known; for example 80 MHz / 1 / 40
                    // gives 2000000.
                    if (!canChannelConfiguration.HasBusParamsBitRateXl)
                        canChannelConfiguration.BusParamsBitRateXl =
                            (int)((Channel?.ClockFrequency ?? BusSpeedCalculatorFD.DefaultClockFrequency) / canChannelConfiguration.BusParamsXl.Prescaler / canChannelConfiguration.BusParamsXl.Tq);
                    // An unset XL sample point is (1 + Prop + Phase1) / Tq in percent rounded to
                    // two decimals: Prop 15, Phase1 16 and Tq 40 give 10000 * 32 / 40 = 8000,
                    // stored as 80. Without usable XL params it defaults to 80.
                    if (canChannelConfiguration.BusParamsSamplePointXl == 0)
                        canChannelConfiguration.BusParamsSamplePointXl = (float)(Math.Round(1.0 * (10000 * (1 + canChannelConfiguration.BusParamsXl.Prop +
                                                                                                     canChannelConfiguration.BusParamsXl.Phase1)) /
                                                                                            canChannelConfiguration.BusParamsXl.Tq, MidpointRounding.AwayFromZero) /
                                                                                        100);
                }
                else if (canChannelConfiguration.BusParamsSamplePointXl == 0)
                    canChannelConfiguration.BusParamsSamplePointXl = 80;
            }

            return VerifyBitTimingsCanFd(canChannelConfiguration);
        }

        return VerifyBitTimingsClassicCan(canChannelConfiguration);
    }

    /// <summary>
    /// Without a channel there are no clock or limit data, so the configuration is accepted
    /// unchanged. Explicit bus params are tried first; if they are absent, or do not fit and the
    /// settings are not locked to a serial number, a combination is chosen from bit rate and sample
    /// point.
    /// </summary>
    private bool VerifyBitTimingsClassicCan(CanChannelConfiguration canChannelConfiguration)
    {
        if (Channel is null) return true;

        var clockFrequency = Channel.ClockFrequency ?? BusSpeedCalculator.DefaultClockFrequency;
        if (HasBitTimingParameters(canChannelConfiguration.BusParams))
        {
            // Bit rate implied by the explicit params, for example 80 MHz / Prescaler 2 / Tq 80
            // gives 500000; it must be in 1..1000000 and agree with any stored nonzero bit rate.
            int bitRate = (int) (clockFrequency / canChannelConfiguration.BusParams.Prescaler /
                                 (double) canChannelConfiguration.BusParams.Tq);
            if (bitRate is > 0 and <= 1000000)
                if (canChannelConfiguration.BusParamsBitRate == 0 || canChannelConfiguration.BusParamsBitRate ==
                    bitRate)
                {
                    var busSpeedsCombinations =
                        BusSpeedCalculator.GetBusSpeeds(new[]
                            {
                                bitRate
                            }, Channel.ClockFrequency,
                            Channel.CanBusParamLimits);
                    // A candidate must reach exactly that rate, match Prop, Phase1, Phase2 and
                    // Prescaler, and allow at least the configured Sjw; on a match the
                    // calculator's nominal bit rate and sample point are stored.
                    var matchingBusSpeedCombination =
                        busSpeedsCombinations
                            .FirstOrDefault(bs => bs.ActualBitRate == bitRate &&
                                                  BitTimingParametersEqual(canChannelConfiguration.BusParams, bs.BusParams) &&
                                                  canChannelConfiguration.BusParams.Sjw <= bs.BusParams.sjw);
                    if (matchingBusSpeedCombination != null)
                    {
                        canChannelConfiguration.BusParamsBitRate = matchingBusSpeedCombination.BitRate;
                        canChannelConfiguration.BusParamsSamplePoint =
                            (float)(matchingBusSpeedCombination.SamplePoint);
                        return true;
                    }
                }

            // Locked settings fail rather than having explicit params that do not fit this channel
            // replaced.
            if (ChannelSettings.LockedToSerialNumber)
                return false;
        }

        var busSpeeds = BusSpeedCalculator.GetBusSpeeds(new[]
        {
            canChannelConfiguration.BusParamsBitRate
        }, Channel.ClockFrequency, Channel.CanBusParamLimits);

        // Sample points outside 0 < p <= 100, including an unset 0, default to 75.
        float samplingPoint = (canChannelConfiguration.BusParamsSamplePoint > 0 &&
                               canChannelConfiguration.BusParamsSamplePoint <= 100)
            ? canChannelConfiguration.BusParamsSamplePoint
            : 75;
        // Among combinations hitting the stored bit rate within 0.1 percentage points of the
        // sample point, the smallest prescaler wins and is written back as new bus params with Sjw
        // set to 1.
        var defaultMatchingBusSpeedCombination =
            busSpeeds.Where(bs => bs.ActualBitRate == canChannelConfiguration.BusParamsBitRate &&
                                  Math.Abs(bs.SamplePoint - samplingPoint) < 0.1)
                .OrderBy(x => x.BusParams.prescaler)
                .FirstOrDefault();
        if (defaultMatchingBusSpeedCombination != null)
        {
            canChannelConfiguration.BusParamsSamplePoint =
                (float)(defaultMatchingBusSpeedCombination.SamplePoint);
            canChannelConfiguration.BusParams = new CanBusParams
            {
                Tq = defaultMatchingBusSpeedCombination.BusParams.tq,
                Prop = defaultMatchingBusSpeedCombination.BusParams.prop,
                Phase1 = defaultMatchingBusSpeedCombination.BusParams.phase1,
                Phase2 = defaultMatchingBusSpeedCombination.BusParams.phase2,
                Sjw = 1,
                Prescaler = defaultMatchingBusSpeedCombination.BusParams.prescaler
            };
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same two-step approach as the classic check, extended to the data phase. The data bit rate
    /// comes from the stored FD rate, else from FD params as clock / Prescaler / Tq; with neither,
    /// the configuration is rejected. After an arbitration match, FindMatchingDataPhaseBusSpeed
    /// picks the data timing from that same combination.
    /// </summary>
    private bool VerifyBitTimingsCanFd(CanChannelConfiguration canChannelConfiguration)
    {
        if (Channel is null) return true;

        var clockFrequency = Channel.ClockFrequency ?? BusSpeedCalculatorFD.DefaultClockFrequency;
        if (HasBitTimingParameters(canChannelConfiguration.BusParams))
        {
            // Arbitration bit rate implied by the explicit params, computed as in the classic
            // check.
            int arbBitRateTq = (int)(clockFrequency / canChannelConfiguration.BusParams.Prescaler / (double)canChannelConfiguration.BusParams.Tq);

            int dataBitRate = canChannelConfiguration.HasBusParamsBitRateFd
                ? canChannelConfiguration.BusParamsBitRateFd
                : HasBitTimingParameters(canChannelConfiguration.BusParamsFd)
                    ? (int)(clockFrequency / canChannelConfiguration.BusParamsFd.Prescaler / (double)canChannelConfiguration.BusParamsFd.Tq)
                    : 0;
            if (dataBitRate == 0)
                return false;

            if (arbBitRateTq is > 0 and <= 1000000)
                if (canChannelConfiguration.BusParamsBitRate == 0 ||
                    canChannelConfiguration.BusParamsBitRate ==
                    arbBitRateTq)
                {
                    // Combinations are requested for exactly these two rates; the first whose
                    // arbitration part matches the explicit params supplies the stored nominal
                    // rate and sample point.
                    var canBusSpeedCombinations = BusSpeedCalculatorFD.GetBusSpeedCombinations(new[]
                    {
                        arbBitRateTq
                    }, new []
                    {
                        dataBitRate
                    }, Channel.ClockFrequency, (2*Channel.ClockAccuracy), null, Channel.CanBusParamLimits, true);
                    var matchingBusSpeedCombination =
                        canBusSpeedCombinations
                            .FirstOrDefault(bs => 
                                bs.ArbitrationBusSpeed.BitRate == arbBitRateTq &&
                                BitTimingParametersEqual(canChannelConfiguration.BusParams, bs.ArbitrationBusSpeed.BusParams) &&
                                canChannelConfiguration.BusParams.Sjw <= bs.ArbitrationBusSpeed.BusParams.sjw);
                    if (matchingBusSpeedCombination != null)
                    {
                        canChannelConfiguration.BusParamsBitRate =
                            matchingBusSpeedCombination.ArbitrationBusSpeed.BitRate;
                        canChannelConfiguration.BusParamsSamplePoint =
                            (float)(matchingBusSpeedCombination.ArbitrationBusSpeed.SamplePoint);
                        return FindMatchingDataPhaseBusSpeed(canChannelConfiguration, matchingBusSpeedCombination, dataBitRate);
                    }

                    
                }

            // Locked settings fail rather than having explicit params replaced.
            if (ChannelSettings.LockedToSerialNumber)
                return false;
        }

        var arbitrationBitRate = canChannelConfiguration.BusParamsBitRate;
        // The fallback path derives the data bit rate the same way and rejects zero.
        int dataPhaseBitRate = canChannelConfiguration.HasBusParamsBitRateFd
            ? canChannelConfiguration.BusParamsBitRateFd
            : HasBitTimingParameters(canChannelConfiguration.BusParamsFd)
                ? (int)(clockFrequency / canChannelConfiguration.BusParamsFd.Prescaler / (double)canChannelConfiguration.BusParamsFd.Tq)
                : 0;
        if (dataPhaseBitRate == 0)
            return false;

        var busSpeedCombinations =
            BusSpeedCalculatorFD.GetBusSpeedCombinations(new[] {arbitrationBitRate}, new[] {dataPhaseBitRate}, Channel.ClockFrequency,
                (2 * Channel.ClockAccuracy), null, Channel.CanBusParamLimits, false);

        // The arbitration sample point defaults to 80 when not positive; the chosen combination's
        // own Sjw is kept, unlike the classic fallback, which sets 1.
        float arbitrationSamplingPoint = canChannelConfiguration.BusParamsSamplePoint > 0
            ? canChannelConfiguration.BusParamsSamplePoint
            : 80;
        var defaultMatchingBusSpeedCombination =
            busSpeedCombinations.Where(bs => bs.ArbitrationBusSpeed.BitRate == arbitrationBitRate &&
                                             Math.Abs(bs.ArbitrationBusSpeed.SamplePoint - arbitrationSamplingPoint) < 0.1)
                .OrderBy(x => x.ArbitrationBusSpeed.BusParams.prescaler).FirstOrDefault();
        if (defaultMatchingBusSpeedCombination != null)
        {
            canChannelConfiguration.BusParamsSamplePoint =
                (float)(defaultMatchingBusSpeedCombination.ArbitrationBusSpeed.SamplePoint);
            canChannelConfiguration.BusParams = new CanBusParams
            {
                Tq = defaultMatchingBusSpeedCombination.ArbitrationBusSpeed.BusParams.tq,
                Prop = defaultMatchingBusSpeedCombination.ArbitrationBusSpeed.BusParams.prop,
                Phase1 = defaultMatchingBusSpeedCombination.ArbitrationBusSpeed.BusParams.phase1,
                Phase2 = defaultMatchingBusSpeedCombination.ArbitrationBusSpeed.BusParams.phase2,
                Sjw = defaultMatchingBusSpeedCombination.ArbitrationBusSpeed.BusParams.sjw,
                Prescaler = defaultMatchingBusSpeedCombination.ArbitrationBusSpeed.BusParams.prescaler
            };

            return FindMatchingDataPhaseBusSpeed(canChannelConfiguration, defaultMatchingBusSpeedCombination, dataPhaseBitRate);
        }

        return false;
    }

    /// <summary>
    /// Chooses data-phase timing inside an already chosen arbitration combination. Explicit FD
    /// params are kept if an entry has the same bit rate, matching params and a large enough Sjw;
    /// otherwise the entry within 0.1 of the stored FD sample point, default 80, with the smallest
    /// prescaler replaces BusParamsFd. Returns false when neither exists.
    /// </summary>
    private static bool FindMatchingDataPhaseBusSpeed(CanChannelConfiguration canChannelConfiguration, CanFDBusSpeedCombination matchingBusSpeedCombination, int dataBitRate)
    {
        if (HasBitTimingParameters(canChannelConfiguration.BusParamsFd))
        {
            var matchingDataBusSpeed =
                matchingBusSpeedCombination.DataBusSpeeds.FirstOrDefault(ds =>
                    ds.BitRate == dataBitRate && BitTimingParametersEqual(canChannelConfiguration.BusParamsFd, ds.BusParams) &&
                    canChannelConfiguration.BusParamsFd.Sjw <= ds.BusParams.sjw);
            if (matchingDataBusSpeed != null)
            {
                canChannelConfiguration.BusParamsBitRateFd = matchingDataBusSpeed.BitRate;
                canChannelConfiguration.BusParamsSamplePointFd = (float)(matchingDataBusSpeed.SamplePoint);
                return true;
            }
        }

        float dataSamplingPoint = canChannelConfiguration.BusParamsSamplePointFd > 0
            ? canChannelConfiguration.BusParamsSamplePointFd
            : 80;
        var defaultMatchingDataSpeed =
            matchingBusSpeedCombination.DataBusSpeeds.Where(bs => bs.BitRate == dataBitRate &&
                                                                     Math.Abs(bs.SamplePoint -
                                                                              dataSamplingPoint) < 0.1)
                .OrderBy(x => x.BusParams.prescaler)
                .FirstOrDefault();
        if (defaultMatchingDataSpeed != null)
        {
            canChannelConfiguration.BusParamsSamplePointFd = (float)(defaultMatchingDataSpeed.SamplePoint);
            canChannelConfiguration.BusParamsFd = new CanBusParams
            {
                Tq = defaultMatchingDataSpeed.BusParams.tq,
                Prop = defaultMatchingDataSpeed.BusParams.prop,
                Phase1 = defaultMatchingDataSpeed.BusParams.phase1,
                Phase2 = defaultMatchingDataSpeed.BusParams.phase2,
                Sjw = defaultMatchingDataSpeed.BusParams.sjw,
                Prescaler = defaultMatchingDataSpeed.BusParams.prescaler
            };
            return true;
        }

        return false;
    }

    /// <summary>
    /// Params count as usable only if Phase1, Phase2, Sjw and Prescaler are positive; Tq and Prop
    /// are not checked.
    /// </summary>
    private static bool HasBitTimingParameters(CanBusParams? busParams)
    {
        return busParams is not null && busParams.Phase1 > 0 && busParams.Phase2 > 0 && busParams.Sjw > 0 && busParams.Prescaler > 0;
    }

    /// <summary>
    /// Compares Prop, Phase1, Phase2 and Prescaler only; Tq and Sjw are left out, and callers check
    /// Sjw separately against the candidate's limit. Two nulls count as equal, a single null as
    /// unequal.
    /// </summary>
    private static bool BitTimingParametersEqual(CanBusParams? params1, Canlib.kvBusParamsTq? params2)
    {
        if (params1 is null && params2 is null)
            return true;
        if (params1 is null || params2 is null)
            return false;

        return params1.Prop == params2.Value.prop && params1.Phase1 == params2.Value.phase1 && params1.Phase2 == params2.Value.phase2 &&
               params1.Prescaler == params2.Value.prescaler;

    }
}
