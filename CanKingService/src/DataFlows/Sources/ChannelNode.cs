/*
 * Binds a measurement source node to one CAN channel obtained from the DeviceManager, reads frames
 * from it and forwards each frame to the node's subscribers. RefreshChannel picks the channel
 * either by device product code, serial number and channel number on that device, or by global
 * channel number. It claims the channel by setting its DataFlowNode, writes the resolved device
 * identity back into the settings, and creates or removes a paired OutChannelNode depending on
 * whether the channel has an output side. The open/start/stop/close calls and the DoWorkAsync read
 * loop share _channelLock and the _manuallyStop flag, so a stop request keeps the loop from
 * reopening the channel. UpdateDescription turns the mode, bit rates and device data into two
 * localized description lines.
 */
using CanKingService.Data;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Targets;
using CanKingService.Devices;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CanKingService.DataFlows.Sources;

public sealed class ChannelNode : SourceNode, IChannelNode {
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ChannelNode> _logger;
    private readonly DeviceManager _deviceManager;

    /// <summary>
    /// The channel currently claimed by this node; null when no channel matches the settings or
    /// after disposal.
    /// </summary>
    private IChannel _channel = null;
    /// <summary>
    /// Exists only while the claimed channel has an OutputChannel; RefreshChannel creates, updates
    /// and disposes it.
    /// </summary>
    private OutChannelNode _outChannelNode = null;
    /// <summary>
    /// Set at the start of Dispose so a later RefreshChannel returns false instead of claiming a
    /// channel again.
    /// </summary>
    private bool _disposed = false;
    /// <summary>
    /// Guards Channel, _outChannelNode and _manuallyStop between the read loop and calls arriving
    /// from other threads.
    /// </summary>
    private readonly object _channelLock = new object();
    /// <summary>
    /// Set only by StopChannel; while true the read loop neither reopens the channel nor reads from
    /// it. StartChannel, Open and Close clear it.
    /// </summary>
    private bool _manuallyStop = false;

    public ChannelNode(
        ILoggerFactory loggerFactory,
        MeasurementManager measurementManager,
        SourceNodeProperties nodeProperties,
        DeviceManager deviceManager) : base(loggerFactory, measurementManager, nodeProperties)
    {
        // If the settings case is wrong or the first refresh throws, the node disposes itself
        // before rethrowing, which releases any channel the refresh already claimed.
        try
        {
            if (nodeProperties.SettingsCase != SourceNodeProperties.SettingsOneofCase.CanChannelSettings)
                throw measurementManager.CommandExceptionsService.InvalidSettings();

            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<ChannelNode>();
            _deviceManager = deviceManager;
            // Passing false means an OutChannelNode created here is not registered with the
            // MeasurementManager.
            RefreshChannel(false);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public override SourceNodeProperties SourceNodeProperties
    {
        get { return base.SourceNodeProperties; }
        set
        {
            // Only CAN channel settings for this same node identifier are accepted; anything else
            // throws. An equal value is ignored, so an unchanged update does not re-resolve the
            // channel.
            if (value.SettingsCase == SourceNodeProperties.SettingsOneofCase.CanChannelSettings &&
                value.BaseNode.Identifier == Identifier)
            {
                if (!Equals(SourceNodeProperties, value))
                {
                    base.SourceNodeProperties = value;
                    RefreshChannel(false);
                }
            }
            else
            {
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();
            }
        }
    }

    public IChannel? Channel
    {
        get => _channel;
        private set => SetProperty(ref _channel, value);
    }

    public OutChannelNode? OutChannelNode => _outChannelNode;

    /// <summary>
    /// Combines card type, card number, product code and serial number, so nodes configured for the
    /// same device get the same value; being a hash, different devices can still collide.
    /// </summary>
    public int DeviceId => HashCode.Combine(
        ChannelSettings.DeviceCardType,
        ChannelSettings.DeviceCardNumber,
        ChannelSettings.DeviceProductCode,
        ChannelSettings.DeviceSerialNumber
        );

    public CanChannelSettings ChannelSettings => SourceNodeProperties.CanChannelSettings;

    public override bool ValidateConfiguration(
        IReadOnlyList<ISourceNode> sources,
        IReadOnlyList<IDataProcessorNode> dataProcessors,
        IReadOnlyList<ITargetNode> targets)
    {
        // The configuration is valid exactly when a channel is bound. An existing error text is
        // kept rather than replaced by ChannelNotFound.
        if (Channel != null)
        {
            Errors = string.Empty;
            return true;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(Errors))
                Errors = MeasurementManager.StringsService["ChannelNotFound"];
            return false;
        }
    }

    /// <summary>
    /// Opens the channel and goes bus-on. A disabled node reports success without touching
    /// hardware. With no channel it returns false and leaves Errors unchanged.
    /// </summary>
    public bool StartChannel()
    {
        lock (_channelLock)
        {
            _manuallyStop = false;
            if (Disabled)
                return true;
            if (Channel != null)
            {
                Errors = string.Empty;
                if (Channel.Open())
                {
                    if (Channel.BusOn())
                        return true;
                    Errors = MeasurementManager.StringsService["FailedBusOn"];
                }
                else
                {
                    Errors = MeasurementManager.StringsService["FailedOpenChannel"];
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Unlike Close, this sets the manual-stop flag, so the running read loop stops reopening the
    /// channel and stops reading.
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
    /// Opens the channel without going bus-on; DoWorkAsync does bus-on when it starts.
    /// </summary>
    public override bool Open()
    {
        lock (_channelLock)
        {
            _manuallyStop = false;
            if (Disabled)
                return true;
            if (Channel != null)
            {
                Errors = string.Empty;
                if (Channel.Open())
                    return true;
                Errors = MeasurementManager.StringsService["FailedOpenChannel"];
            }
            return false;
        }
    }

    /// <summary>
    /// Clears the manual-stop flag, so if the read loop is still running, its next iteration may
    /// reopen the channel.
    /// </summary>
    public override void Close()
    {
        lock (_channelLock)
        {
            _manuallyStop = false;
            Channel?.Close();
        }
    }

    public override void ClearStatus()
    {
        base.ClearStatus();
        lock (_channelLock)
        {
            Channel?.InputChannel.ClearStatus();
        }
    }

    protected override async Task DoWorkAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The loop runs only if the node is disabled or the channel is already open on entry.
            // Otherwise the method returns at once, and the finally block still calls BusOff.
            if (Disabled || (Channel?.IsOpen ?? false))
            {
                // A missing channel counts as success here (?? true), so FailedBusOn is reported
                // only when a real BusOn call fails.
                if ((Disabled || (Channel?.BusOn() ?? true)) == false)
                    Errors = MeasurementManager.StringsService["FailedBusOn"];

                while (!(cancellationToken.IsCancellationRequested))
                {
                    try
                    {
                        // While errors are set, the loop reads nothing. It waits 500 ms and asks
                        // the device manager to refresh each time.
                        if (HasErrors)
                        {
                            await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                            _deviceManager.Refresh();
                        }
                        else if (Disabled)
                        {
                            await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                            continue;
                        }
                        else
                        {
                            // The channel is captured under the lock but read outside it, so a
                            // blocking ReadWait does not hold the lock. StopChannel and
                            // RefreshChannel can therefore proceed during the read, while the read
                            // keeps using the captured reference.
                            IChannel? channelReference = null;
                            lock (_channelLock)
                            {
                                if (Channel != null && !_manuallyStop)
                                {
                                    channelReference = Channel;
                                    // Each iteration reopens the channel and goes bus-on when
                                    // needed. A failure sets Errors, which moves the next
                                    // iteration into the polling branch.
                                    if (!(Channel.IsOpen || Channel.Open()))
                                        Errors = MeasurementManager.StringsService["FailedOpenChannel"];
                                    if (Channel.IsOpen && !(Channel.IsBusOn || Channel.BusOn()))
                                        Errors = MeasurementManager.StringsService["FailedBusOn"];
                                }
                            }

                            // Null when no channel is bound or a manual stop is active; nothing is
                            // written then.
                            CanFrameRecord[]? messages = channelReference?.InputChannel.ReadWait(cancellationToken);
                            if (messages != null)
                            {
                                foreach (CanFrameRecord message in messages)
                                {
                                    // Frames are forwarded one at a time and in order, each
                                    // awaited before the next.
                                    await _dataSink.WriteToSubscribersAsync(message, cancellationToken)
                                        .ConfigureAwait(false);
                                }
                            }
                        }
                    }
                    catch (TaskCanceledException) { }
                    catch (OperationCanceledException) { }
                    catch (AggregateException) { }
                    catch (Exception e)
                    {
                        // Any other exception is logged and the loop continues. The cancellation
                        // exceptions above are swallowed, and the loop condition then ends the
                        // loop.
                        _logger.LogError(AppLogEvents.Error, e, "Exception thrown while processing data: {message}", e.Message);
                    }
                }
            }
        }
        finally
        {
            // Takes whichever channel is bound at exit off the bus; the channel itself is left
            // open.
            Channel?.BusOff();
        }
    }

    protected override void Dispose(bool disposing)
    {
        _disposed = true;

        base.Dispose(disposing);

        lock (_channelLock)
        {
            if (Channel != null)
            {
                Channel?.Close();
                // Clearing DataFlowNode releases the claim, so another ChannelNode's
                // RefreshChannel can take this channel.
                Channel.DataFlowNode = null;
                Channel = null;
            }
        }
    }

    /// <summary>
    /// Returns true when a matching channel is bound. The flag decides whether OutChannelNode
    /// additions and removals are also applied to the MeasurementManager.
    /// </summary>
    public bool RefreshChannel(bool updateMeasurementManager)
    {
        lock (_channelLock)
        {
            if (_disposed)
                return false;
            // Takes a snapshot of the device list so the search works on a fixed set.
            IDevice[] devices = _deviceManager.Devices.ToArray();
            IChannel? channel = null;
            // When locked, a match needs both product code and serial number, and then the
            // channel's number on that device. Otherwise all devices' channels are flattened and
            // matched by global Number.
            if (ChannelSettings.LockedToSerialNumber)
            {
                IDevice? device = devices.FirstOrDefault((d) =>
                    d.ProductCode == ChannelSettings.DeviceProductCode && d.SerialNumber == ChannelSettings.DeviceSerialNumber);
                if (device != null)
                    channel = device.Channels.FirstOrDefault((c) => c.NumberOnDevice == ChannelSettings.ChannelNumberOnDevice);
            }
            else
            {
                List<IChannel> channels = devices.Aggregate(new List<IChannel>(), (current, device) =>
                    {
                        current.AddRange(device.Channels);
                        return current;
                    });
                channel = channels.FirstOrDefault((c) => c.Number == ChannelSettings.ChannelNumber);
            }

            // A channel already claimed by another node counts as not found; only a free channel
            // or this node's own channel is taken.
            if (channel != null && (channel.DataFlowNode == null || ReferenceEquals(this, channel.DataFlowNode)))
            {
                // Releases the previously bound channel when a different one is chosen.
                if (Channel != null && !ReferenceEquals(Channel, channel))
                {
                    Channel.Close();
                    Channel.DataFlowNode = null;
                }
                Channel = channel;
                Channel.DataFlowNode = this;
                Channel.Settings = ChannelSettings.ChannelSettings;
                Channel.SourceNodeIdentifier = Identifier;
                Channel.SourceNodeName = Name;
                // Writes the resolved identity back to the settings. A locked binding thus records
                // the channel's current global number, and an unlocked one records the device it
                // landed on.
                ChannelSettings.ChannelNumber = Channel.Number;
                ChannelSettings.ChannelNumberOnDevice = Channel.NumberOnDevice;
                ChannelSettings.DeviceCardNumber = Channel.Device.CardNumber;
                ChannelSettings.DeviceCardType = Channel.Device.CardType;
                ChannelSettings.DeviceProductCode = Channel.Device.ProductCode;
                ChannelSettings.DeviceSerialNumber = Channel.Device.SerialNumber;
                UpdateDescription();

                if (Channel.OutputChannel != null)
                {
                    if (_outChannelNode != null)
                    {
                        // An existing OutChannelNode gets fresh properties cloned from this node's
                        // base properties instead of being recreated.
                        _outChannelNode.TargetNodeProperties = new TargetNodeProperties
                        {
                            BaseNode = BaseNodeProperties.Clone()
                        };
                    }
                    else
                    {
                        _outChannelNode = new OutChannelNode(_loggerFactory, MeasurementManager, this, new TargetNodeProperties
                        {
                            BaseNode = BaseNodeProperties.Clone()
                        });
                        if (updateMeasurementManager)
                            MeasurementManager.AddOutputChannelNode(_outChannelNode, false);
                    }
                }
                else if (_outChannelNode != null)
                {
                    if (updateMeasurementManager)
                        MeasurementManager.DeleteOutputChannelNode(_outChannelNode, false);
                    // Disposal is not awaited; any exception it throws is only logged.
                    _outChannelNode.DisposeAsync().LogUnhandledExceptions(_logger);
                    _outChannelNode = null;
                }
                return true;
            }
            // No usable channel was found, so the current one is released and the node is left
            // unbound.
            if (Channel != null)
            {
                Channel.Close();
                Channel.DataFlowNode = null;
            }
            Channel = null;
            UpdateDescription();
            if (_outChannelNode != null)
            {
                if (updateMeasurementManager)
                    MeasurementManager.DeleteOutputChannelNode(_outChannelNode, false);
                _outChannelNode.DisposeAsync().LogUnhandledExceptions(_logger);
                _outChannelNode = null;
            }
            Errors = MeasurementManager.StringsService["ChannelNotFound"];
            // For a locked binding, the global number is made negative so UpdateDescription shows
            // the missing-channel text. An unlocked binding keeps its number to search for again.
            if (ChannelSettings.LockedToSerialNumber)
                ChannelSettings.ChannelNumber = int.MinValue;
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
            return false;
        }
    }

    public override void UpdateDescription()
    {
        List<string> description = new List<string>();
        // For a CanlibCanChannel the BitRate setting is converted through GetFreqFromBitRateConst
        // (or its FD form); other channels use the value directly. Dividing by 1000 gives kbit/s,
        // for example 500000 becomes 500.
        int bitRate = (ChannelSettings.ChannelSettings.CanMode == CanMode.Can20) ?
            ((Channel is CanlibCanChannel) ?
                CanlibCanChannel.GetFreqFromBitRateConst(ChannelSettings.ChannelSettings.BusSpeed.BitRate) :
                ChannelSettings.ChannelSettings.BusSpeed.BitRate) :
            ((Channel is CanlibCanChannel) ?
                CanlibCanChannel.GetFreqFromBitRateConstFD(ChannelSettings.ChannelSettings.BusSpeed.BitRate) :
                ChannelSettings.ChannelSettings.BusSpeed.BitRate);
        bitRate /= 1000;
        // Classic CAN has no data phase, so its data rate is 0.
        int bitRateData = (ChannelSettings.ChannelSettings.CanMode == CanMode.Can20) ? 0 :
            ((Channel is CanlibCanChannel) ?
                CanlibCanChannel.GetFreqFromBitRateConstFD(ChannelSettings.ChannelSettings.BusSpeedDataPhase.BitRate) :
                ChannelSettings.ChannelSettings.BusSpeedDataPhase.BitRate);
        bitRateData /= 1000;

        // Device name and serial number come from the channel only for a CanlibCanChannel; in
        // every other case, including no channel, placeholder texts are used.
        string serialNumber = Channel is CanlibCanChannel ? Channel.Device.SerialNumber :
            MeasurementManager.StringsService["ChannelDescriptionMissingSerial"];
        string deviceName = Channel is CanlibCanChannel ? Channel.Device.Name :
            MeasurementManager.StringsService["ChannelDescriptionMissingDevice"];
        string channelName = ChannelSettings.ChannelNumber < 0 ?
            ((string)MeasurementManager.StringsService["ChannelDescriptionMissingChannel"]) :
            ChannelSettings.ChannelNumber.ToString();

        // A mode other than these three leaves the description empty.
        switch (ChannelSettings.ChannelSettings.CanMode)
        {
            case CanMode.Can20:
                description.Add(MeasurementManager.StringsService["CanChannelDescriptionName", deviceName, serialNumber]);
                description.Add(MeasurementManager.StringsService["CanChannelDescriptionData", channelName, bitRate]);
                break;
            case CanMode.CanFd:
                description.Add(MeasurementManager.StringsService["CanFdChannelDescriptionName", deviceName, serialNumber]);
                description.Add(MeasurementManager.StringsService["CanFdChannelDescriptionData", channelName, bitRate, bitRateData]);
                break;
            case CanMode.CanFdNonIso:
                description.Add(MeasurementManager.StringsService["CanFdNonIsoChannelDescriptionName", deviceName, serialNumber]);
                description.Add(MeasurementManager.StringsService["CanFdNonIsoChannelDescriptionData", channelName, bitRate, bitRateData]);
                break;
        }
        Description = description;
    }
}
