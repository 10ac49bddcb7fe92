/*
 * Wraps one CAN channel of a device and delegates reading and writing to a separate input channel
 * and output channel that it creates on Open. The call order is Open, then BusOn, then
 * ReadWaitAsync or Write, then BusOff or Close; Close also goes bus off first. Open and bus-on
 * state follow only the input channel, so the channel can be open and on the bus with no output
 * channel, in which case Write returns false. The time domain passed to Open is kept and handed
 * back to both sub-channels when they close.
 */
using System.Threading;
using System.Threading.Tasks;

using static Kvaser.CanLib.Canlib;

using Microsoft.Extensions.Logging;

namespace Kvaser.Sdk.Can;

internal class CanChannel : Channel, ICanChannel
{
    private readonly ILogger<CanChannel> _logger;
    private ICanInputChannel? _inputChannel;
    private ICanOutputChannel? _outputChannel;

    private object? _timeDomain;

    internal CanChannel(int number, int numberOnDevice, string name, IDevice device, int maxBitRate, int? clockAccuracy, double? clockFrequency, kvBusParamLimits? canBusParamLimits, uint canChannelCapabilities, ulong[] canChannelCapabilitiesEx)
        : base(number, numberOnDevice, name, device)
    {
        _logger = Logging.LoggerFactory.CreateLogger<CanChannel>();

        MaxBitRate = maxBitRate;
        ClockAccuracy = clockAccuracy;
        ClockFrequency = clockFrequency;
        CanBusParamLimits = canBusParamLimits;
        CanChannelCapabilities = (CanChannelCapabilities)canChannelCapabilities;
        // The basic capabilities fill the low 32 bits and the first element of the extended array
        // is shifted into the high 32 bits; the array must hold at least one element.
        CanChannelCapabilities = (CanChannelCapabilities)((ulong)CanChannelCapabilities | (canChannelCapabilitiesEx[0] << 32));

        _inputChannel = null;
        _outputChannel = null;
    }

    public int MaxBitRate { get; }

    public int? ClockAccuracy { get; }

    public double? ClockFrequency { get; }

    public kvBusParamLimits? CanBusParamLimits { get; }

    public CanChannelCapabilities CanChannelCapabilities { get; }

    public override bool IsVirtual => CanChannelCapabilities.HasFlag(CanChannelCapabilities.Virtual);

    public override Protocols Protocols
    {
        get
        {
            return CanChannelCapabilities.HasFlag(CanChannelCapabilities.CanFd) ? Protocols.CAN | Protocols.CAN_FD : Protocols.CAN;
        }
    }

    public override bool IsOpen => _inputChannel?.IsOpen ?? false;
    public override bool IsBusOn => _inputChannel?.IsBusOn ?? false;

    public bool Open(CanMode canMode, CanAccessMode canAccessMode, CanBusTimingConfiguration busConfig, bool? silentMode = false, object? timeDomain = null)
    {
        // An already open channel returns true without applying the new mode or bus configuration;
        // Close must be called first to change them.
        if (IsOpen)
        {
            return true;
        }

        // Both CAN XL modes select the XL input and output implementations; every other mode uses
        // the classic CAN and CAN FD pair.
        if (canMode is CanMode.CanXl or CanMode.CanXlOnly)
        {
            _inputChannel = new CanXLInputChannel(this);
            _outputChannel = new CanXLOutputChannel(this);
        }
        else
        {
            _inputChannel = new CanInputChannel(this);
            _outputChannel = new CanOutputChannel(this);
        }

        if (!_inputChannel.Open(canMode, canAccessMode, busConfig, silentMode, timeDomain))
        {
            // Inform about error if input channel fails to open.
            Logging.LogErrorMsg(_logger, "Failed to open input channel");
            _inputChannel = null;
            return false;
        }

        // A failed output channel does not fail Open: it is dropped, the channel stays
        // receive-only and Write returns false.
        if (!_outputChannel.Open(canMode, timeDomain))
        {
            _outputChannel = null;
        }

        _timeDomain = timeDomain;

        return true;
    }

    public virtual void Close()
    {
        if (IsOpen)
        {
            // Goes bus off before closing so neither sub-channel is closed while still on the bus.
            BusOff();
            _inputChannel?.Close(_timeDomain);
            _outputChannel?.Close(_timeDomain);
            _inputChannel = null;
            _outputChannel = null;
            _timeDomain = null;
        }
    }

    public bool BusOn()
    {
        if (IsBusOn)
        {
            return true;
        }

        if (!IsOpen)
        {
            Logging.LogErrorMsg(_logger, "The channel must be opened before going bus on!");
            return false;
        }

        // Comparing with false means a null input channel is not treated as a failure here, but it
        // was already ruled out by the IsOpen check.
        if (_inputChannel?.BusOn() == false)
        {
            Logging.LogErrorMsg(_logger, "Failed to set input channel bus on");
            return false;
        }

        // An output channel that cannot go bus on is closed and dropped while the input side stays
        // on the bus, so the result below reflects only the input channel.
        if (_outputChannel?.BusOn() == false)
        {
            Logging.LogErrorMsg(_logger, "Failed to set output channel bus on");
            _outputChannel?.Close(_timeDomain);
            _outputChannel = null;
        }

        return IsBusOn;
    }

    public virtual void BusOff()
    {
        if (IsBusOn)
        {
            _inputChannel?.BusOff();
            _outputChannel?.BusOff();
        }
    }

    public ValueTask<CanFrame[]?> ReadWaitAsync(CancellationToken cancellationToken = default)
    {
        // When the channel is not open this completes at once with null instead of throwing.
        return _inputChannel?.ReadWaitAsync(cancellationToken) ?? ValueTask.FromResult<CanFrame[]?>(null);
    }

    public bool Write(int id, byte[] data, int dataLength, CanFrameFlags flags = CanFrameFlags.None)
    {
        return _outputChannel?.Write(id, data, dataLength, flags) ?? false;
    }
}
