/*
 * Exposes a LIN channel by handing every operation to a LinInputOutputChannel it creates for
 * itself, so open and bus-on state are read from that object rather than kept here. Calls are
 * expected in the order Open, BusOn, reads and writes, BusOff, Close; Close takes the channel off
 * the bus itself before closing. The time domain given to a successful Open is kept so the same
 * object can be passed back to the inner channel when it closes.
 */
using Kvaser.LinLib;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using static Kvaser.Sdk.Lin.LinInputOutputChannel;

namespace Kvaser.Sdk.Lin;

/// <summary>
/// LIN Legacy channel implementation
/// </summary>
internal sealed class LinChannel : Channel, ILinChannel
{
    private readonly ILogger<LinChannel> _logger;
    private readonly LinInputOutputChannel _inputOutputChannel;
    /// <summary>
    /// Time domain from the last successful Open; passed to the inner channel's Close and then
    /// cleared.
    /// </summary>
    private object? _timeDomain;

    internal LinChannel(int number, int numberOnDevice, string name, IDevice device) : base(number, numberOnDevice, name, device)
    {
        _logger = Logging.LoggerFactory.CreateLogger<LinChannel>();
        _inputOutputChannel = new(this);
        SaveMsgInfo = false;
    }

    public override Protocols Protocols => Protocols.LIN;
    public override bool IsOpen => _inputOutputChannel.IsOpen;
    public override bool IsBusOn => _inputOutputChannel.IsBusOn;
    public bool SaveMsgInfo { get; set; }
    /// <summary>
    /// Returns true without reopening when already open, so a second call with different settings
    /// keeps the first ones.
    /// </summary>
    public bool Open(LinMode linMode, int bitRate, object? timeDomain = null, Database.ScheduleTable? scheduleTable = null)
    {
        if (IsOpen)
            return true;

        if (!_inputOutputChannel.Open(linMode, bitRate, timeDomain, scheduleTable))
        {
            Logging.LogErrorMsg(_logger, $"Failed to open input/output channel");
            return false;
        }

        // Stored only after the inner open succeeds, so a failed Open leaves the previous value
        // untouched.
        _timeDomain = timeDomain;

        return true;
    }
    public void Close()
    {
        if (IsOpen)
        {
            // Going bus off first ensures the inner channel is never closed while still on the
            // bus.
            BusOff();
            _inputOutputChannel.Close(_timeDomain);
            _timeDomain = null;
        }
    }
    public bool BusOn(bool enhancedChecksum, bool variableDlc)
    {
        if (IsBusOn)
            return true;

        if (!IsOpen)
        {
            Logging.LogErrorMsg(_logger, $"The channel must be opened before going bus on!");
            return false;
        }

        if (!_inputOutputChannel.BusOn(enhancedChecksum, variableDlc))
        {
            Logging.LogErrorMsg(_logger, $"Failed to set input/output channel bus on");
            return false;
        }

        // Re-reads the inner state instead of returning true, so a call that reported success but
        // left the bus off still yields false.
        return IsBusOn;
    }
    public void BusOff()
    {
        if (IsBusOn)
            _inputOutputChannel.BusOff();
    }
    public ValueTask<LinFrame[]> ReadWaitAsync(CancellationToken cancellationToken = default)
    {
        return _inputOutputChannel.ReadWaitAsync(cancellationToken);
    }

    public bool Write(int id, byte[] data, int dataLength)
    {
        return _inputOutputChannel.Write(id, data, dataLength);
    }

    public bool WriteWakeup(int count, int interval)
    {
        return _inputOutputChannel.WriteWakeup(count, interval);
    }

    public bool RequestMessage(int id)
    {
        return _inputOutputChannel.RequestMessage(id);
    }

    public bool UpdateMessage(int id, byte[] data, int dataLength)
    {
        return _inputOutputChannel.UpdateMessage(id, data, dataLength);
    }

    public bool ClearMessage(int id)
    {
        return _inputOutputChannel.ClearMessage(id);
    }
}
