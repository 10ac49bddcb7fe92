/*
 * Wraps one CANlib CAN channel: it keeps the channel's number, name, capacity and hardware
 * settings, and hands the open and bus-on work to an input channel that always exists and an
 * output channel that may be null. Open and BusOn act on the input first and then on the output. A
 * failing input aborts the call, while a failing output is only dropped, so the channel can stay
 * open as receive-only. IsOpen and IsBusOn read only the input channel. Assigning new Settings
 * tears the channel down and restores its earlier open and bus-on state. Static helpers convert
 * CANlib bitrate constants to and from bit/s.
 */
using Kvaser.CanKing.Protos.Device;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanLib;
using Microsoft.Extensions.Logging;
using CanKingService.DataFlows;
using CanKingService.Misc;
using CanKingService.Services;

namespace CanKingService.Devices;

/// <summary>
/// The CAN channel for the CANlib device.
/// </summary>
public sealed class CanlibCanChannel : PropertyChangedNotifier, ICanChannel
{
    /// <summary>
    /// Kept so that Settings can create a logger for a new output channel long after construction.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<CanlibCanChannel> _logger;
    private readonly ITimestampService _timestampService;
    private readonly DeviceManager _deviceManager;
    private int _number = 0;
    private string _name;
    private CanChannelHardwareSettings _settings;
    private CanChannelCapacity _capacity;
    private CanlibCanInputChannel _inputChannel;
    /// <summary>
    /// Null while silent mode is set, or after the output failed to open or go bus on;
    /// OutputChannel then returns null.
    /// </summary>
    private CanlibCanOutputChannel? _outputChannel;
    private string _sourceNodeIdentifier = string.Empty;
    private string _sourceNodeName = string.Empty;

    /// <summary>
    /// Creates a new CANlib CAN channel object is specified device.
    /// </summary>
    /// <param name="loggerFactory">The logger factory object.</param>
    /// <param name="timestampService">The timestamp service object.</param>
    /// <param name="deviceManager">The device manager object.</param>
    /// <param name="number">The virtual channel number.</param>
    /// <param name="numberOnDevice">The channel number on the device.</param>
    /// <param name="name">The channel name.</param>
    /// <param name="capacity">The channel's capacity.</param>
    /// <param name="device">The device the channel belongs to.</param>
    public CanlibCanChannel(ILoggerFactory loggerFactory, ITimestampService timestampService, DeviceManager deviceManager, int number, int numberOnDevice, string name, CanChannelCapacity capacity, IDevice device)
    {
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<CanlibCanChannel>();
        Number = number;
        NumberOnDevice = numberOnDevice;
        _name = name;
        _capacity = capacity;
        Device = device;
        _timestampService = timestampService;
        _deviceManager = deviceManager;
        // Defaults are CAN 2.0, exclusive access, not silent, and 250 kbit/s for both the
        // arbitration and data phases, with all timing fields left at zero.
        _settings = new CanChannelHardwareSettings 
        { 
            CanMode = CanMode.Can20, 
            AccessMode = AccessMode.Exclusive, 
            SilentMode = false, 
            BusSpeed = new CanBusSpeed 
            { 
                BitRate = Canlib.canBITRATE_250K, 
                TimeSegment1 = 0, 
                TimeSegment2 = 0, 
                SyncJumpWidth = 0, 
                NumberOfSamplePoints = 0 
            },
            BusSpeedDataPhase = new CanBusSpeed
            {
                BitRate = Canlib.canBITRATE_250K,
                TimeSegment1 = 0,
                TimeSegment2 = 0,
                SyncJumpWidth = 0,
                NumberOfSamplePoints = 0
            }
        };
        // Both channels receive this object as their owner; only the input channel is given the
        // device manager.
        _inputChannel = new(this, _loggerFactory.CreateLogger<CanlibCanInputChannel>(), _timestampService, _deviceManager);
        _outputChannel = new(this, _loggerFactory.CreateLogger<CanlibCanOutputChannel>(), _timestampService);
    }

    /// <inheritdoc/>
    public int Number
    {
        get => _number;
        set => SetProperty(ref _number, value);
    }

    /// <inheritdoc/>
    public int NumberOnDevice { get; }

    /// <inheritdoc/>
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    /// <inheritdoc/>
    public bool IsVirtual => Device.IsVirtual;

    /// <inheritdoc/>
    public IDataFlowNode? DataFlowNode { get; set; }

    /// <inheritdoc/>
    public IDevice Device { get; }

    /// <inheritdoc/>
    public IInputChannel InputChannel => _inputChannel;

    /// <inheritdoc/>
    public IOutputChannel? OutputChannel => _outputChannel;

    /// <inheritdoc/>
    public CanChannelHardwareSettings Settings
    {
        get => _settings;
        set
        {
            // Assigning settings equal to the current ones does nothing, so the channel is not
            // cycled needlessly.
            if (!object.Equals(_settings, value))
            {
                // The current states are recorded before the teardown so they can be restored
                // after the swap.
                bool isBusOn = IsBusOn;
                if (isBusOn)
                {
                    BusOff();
                }
                bool isOpen = IsOpen;
                if (isOpen)
                {
                    Close();
                }
                // The new settings are stored while the channel is closed, so the reopen below
                // uses them.
                _settings = value;
                OnPropertyChanged(nameof(Settings));
                // Silent mode discards the output channel. Leaving silent mode recreates one only
                // if it is missing, which also brings back an output dropped after an earlier
                // failure.
                if (_settings.SilentMode)
                {
                    _outputChannel = null;
                }
                else if (_outputChannel == null)
                {
                    _outputChannel = new(this, _loggerFactory.CreateLogger<CanlibCanOutputChannel>(), _timestampService);
                }
                // Short-circuit order: reopen only if the channel was open, and go bus on only if
                // that reopen succeeded and the channel was bus on before. A channel that was
                // closed stays closed.
                if (isOpen && Open() && isBusOn)
                {
                    BusOn();
                }
            }
        }
    }

    /// <inheritdoc/>
    public bool IsOpen => _inputChannel.IsOpen;

    /// <inheritdoc/>
    public bool IsBusOn => _inputChannel.IsBusOn;

    /// <inheritdoc/>
    public string SourceNodeIdentifier
    {
        get => _sourceNodeIdentifier;
        set => SetProperty(ref _sourceNodeIdentifier, value);
    }

    /// <inheritdoc/>
    public string SourceNodeName
    {
        get => _sourceNodeName;
        set => SetProperty(ref _sourceNodeName, value);
    }

    /// <inheritdoc/>
    public CanChannelCapacity Capacity
    {
        get => _capacity;
        set => SetProperty(ref _capacity, value);
    }

    /// <inheritdoc/>
    public bool UpdateFrom(IChannel updatedChannel)
    {
        // Reports whether any property changed. Each assignment goes through the property setter
        // and raises its change notification.
        bool updated = false;

        if (this.Name != updatedChannel.Name)
        {
            this.Name = updatedChannel.Name;
            updated = true;
        }

        if (this.Number != updatedChannel.Number)
        {
            this.Number = updatedChannel.Number;
            updated = true;
        }

        // Capacity is compared only when the source is an ICanChannel; any other channel type
        // updates just the name and number.
        if (updatedChannel is ICanChannel canChannel)
        {
            if (!this.Capacity.Equals(canChannel.Capacity))
            {
                this.Capacity = canChannel.Capacity;
                updated = true;
            }
        }

        if (updated)
        {
            _logger.LogDebug("Properties have been updated");
        }

        return updated;
    }

    /// <inheritdoc/>
    public bool Open()
    {
        // Opening an open channel succeeds at once without touching the hardware.
        if (IsOpen)
        {
            return true;
        }

        // If the input fails to open, the output is never attempted and the channel stays closed.
        if (!_inputChannel.Open())
        {
            _logger.LogError("Failed to open input channel");
            return false;
        }

        // The comparison is true only when an output exists and its Open returned false. A null
        // output gives null, which is not false, so it is skipped. A failed output is dropped and
        // the call still succeeds as input-only.
        if (false == _outputChannel?.Open())
        {
            _outputChannel = null;
        }

        OnPropertyChanged(nameof(IsOpen));
        _logger.LogDebug("Channel has been opened");
        return true;
    }

    /// <inheritdoc/>
    public void Close()
    {
        if (IsOpen)
        {
            // The bus is taken off before the handles are closed.
            BusOff();
            _inputChannel.Close();
            _outputChannel?.Close();
            OnPropertyChanged(nameof(IsOpen));
            _logger.LogDebug("Channel has been closed");
        }
    }

    /// <inheritdoc/>
    public bool BusOn()
    {
        if (IsBusOn)
        {
            return true;
        }

        // Bus on requires an open channel; the call fails instead of opening implicitly.
        if (!IsOpen)
        {
            _logger.LogError("The channel must be opened before going bus on!");
            return false;
        }

        if (!_inputChannel.BusOn())
        {
            _logger.LogError("Failed to set input channel bus on");
            return false;
        }

        // Same pattern as in Open, but here the failed output is closed before it is dropped.
        if (false == _outputChannel?.BusOn())
        {
            _outputChannel?.Close();
            _outputChannel = null;
        }

        OnPropertyChanged(nameof(IsBusOn));
        _logger.LogDebug("Channel has been set to bus on");
        // The result comes from the input channel's state, not from the output channel.
        return IsBusOn;
    }

    /// <inheritdoc/>
    public void BusOff()
    {
        if (IsBusOn)
        {
            _inputChannel.BusOff();
            _outputChannel?.BusOff();
            OnPropertyChanged(nameof(IsBusOn));
            _logger.LogDebug("Channel has been set to bus off");
        }
    }

    /// <summary>
    /// Gets the frequency from the bitrate constant.
    /// </summary>
    /// <param name="bitRateConst">The bitrate constant.</param>
    /// <returns>Bit frequency in bit/s.</returns>
    internal static int GetFreqFromBitRateConst(int bitRateConst)
    {
        // Values that match no constant pass through unchanged, so a caller that already holds
        // bit/s gets it back as is. For example, canBITRATE_125K gives 125000.
        int frequency = bitRateConst switch
        {
            Canlib.canBITRATE_10K => 10000,
            Canlib.canBITRATE_50K => 50000,
            Canlib.canBITRATE_62K => 62000,
            Canlib.canBITRATE_83K => 83000,
            Canlib.canBITRATE_100K => 100000,
            Canlib.canBITRATE_125K => 125000,
            Canlib.canBITRATE_250K => 250000,
            Canlib.canBITRATE_500K => 500000,
            Canlib.canBITRATE_1M => 1000000,
            var freq => freq,
        };

        return frequency;
    }

    /// <summary>
    /// Gets the frequency from the bitrate constant.
    /// </summary>
    /// <param name="bitRateConst">The bitrate constant.</param>
    /// <returns>Bit frequency in bit/s.</returns>
    internal static int GetFreqFromBitRateConstFD(int bitRateConst)
    {
        // The 60% and 80% sample-point variants of 2M and 8M map to the same frequency, so the
        // sample point is lost in this direction.
        int frequency = bitRateConst switch
        {
            Canlib.canFD_BITRATE_500K_80P => 500000,
            Canlib.canFD_BITRATE_1M_80P => 1000000,
            Canlib.canFD_BITRATE_2M_80P => 2000000,
            Canlib.canFD_BITRATE_2M_60P => 2000000,
            Canlib.canFD_BITRATE_4M_80P => 4000000,
            Canlib.canFD_BITRATE_8M_60P => 8000000,
            Canlib.canFD_BITRATE_8M_80P => 8000000,
            var freq => freq,
        };

        return frequency;
    }

    /// <summary>
    /// Gets the bitrate constant from the frequency.
    /// </summary>
    /// <param name="freq">Bit frequency in bit/s.</param>
    /// <returns>The bitrate constant.</returns>
    internal static int GetBitRateConstFromFreq(int freq)
    {
        // Inverse of GetFreqFromBitRateConst for the nine listed rates, and unknown frequencies
        // are returned unchanged. For example, 83000 gives canBITRATE_83K, which converts back to
        // 83000.
        int constant = freq switch
        {
            10000 => Canlib.canBITRATE_10K,
            50000 => Canlib.canBITRATE_50K,
            62000 => Canlib.canBITRATE_62K,
            83000 => Canlib.canBITRATE_83K,
            100000 => Canlib.canBITRATE_100K,
            125000 => Canlib.canBITRATE_125K,
            250000 => Canlib.canBITRATE_250K,
            500000 => Canlib.canBITRATE_500K,
            1000000 => Canlib.canBITRATE_1M,
            var c => c,
        };

        return constant;
    }

    /// <summary>
    /// Gets the bitrate constant from the frequency.
    /// </summary>
    /// <param name="freq">Bit frequency in bit/s.</param>
    /// <returns>The bitrate constant.</returns>
    internal static int GetBitRateConstFromFreqFD(int freq)
    {
        // Always picks the 80% sample-point constants. So canFD_BITRATE_2M_60P becomes 2000000 and
        // then canFD_BITRATE_2M_80P, and a 60% setting does not survive a round trip.
        int constant = freq switch
        {
            500000 => Canlib.canFD_BITRATE_500K_80P,
            1000000 => Canlib.canFD_BITRATE_1M_80P,
            2000000 => Canlib.canFD_BITRATE_2M_80P,
            4000000 => Canlib.canFD_BITRATE_4M_80P,
            8000000 => Canlib.canFD_BITRATE_8M_80P,
            var c => c,
        };

        return constant;
    }
}
