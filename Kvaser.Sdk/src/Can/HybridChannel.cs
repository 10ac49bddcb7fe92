/*
 * Adds LIN to a CAN channel through an inner LinInputOutputChannel it owns. CAN calls go to the
 * base CanChannel, and LIN calls are forwarded to the inner channel. IsOpen and IsBusOn are true
 * when either side is. Close and BusOff act on the CAN side when it is open or on, and on the LIN
 * side only otherwise.
 */
using System.Threading;
using System.Threading.Tasks;
using Kvaser.CanLib;
using Kvaser.Sdk.Database;
using Kvaser.Sdk.Lin;
using Microsoft.Extensions.Logging;

namespace Kvaser.Sdk.Can
{
    internal sealed class HybridChannel : CanChannel, ILinChannel
    {
        private readonly ILogger<HybridChannel> _logger;
        private readonly LinInputOutputChannel _inputOutputChannel;
        /// <summary>
        /// The time domain given to the LIN Open, kept so that Close can pass the same instance to
        /// the inner Close.
        /// </summary>
        private object? _timeDomain;

        internal HybridChannel(int number, int numberOnDevice, string name, IDevice device, int maxBitRate, int? clockAccuracy, double? clockFrequency, Canlib.kvBusParamLimits? canBusParamLimits, uint canChannelCapabilities, ulong[] canChannelCapabilitiesEx)
            : base(number, numberOnDevice, name, device, maxBitRate, clockAccuracy, clockFrequency, canBusParamLimits, canChannelCapabilities, canChannelCapabilitiesEx)
        {
            _logger = Logging.LoggerFactory.CreateLogger<HybridChannel>();
            _inputOutputChannel = new LinInputOutputChannel(this);
            // Starts as false; nothing else in the code shown reads or changes it.
            SaveMsgInfo = false;
        }

        public override Protocols Protocols => base.Protocols | Protocols.LIN;

        public override bool IsOpen => _inputOutputChannel.IsOpen || base.IsOpen;

        public override bool IsBusOn => _inputOutputChannel.IsBusOn || base.IsBusOn;

        public bool SaveMsgInfo { get; set; }

        /// <summary>
        /// Returns true at once when either side is open. So if the CAN side is open, the LIN side
        /// is not opened and the call still reports success. The time domain is kept only after the
        /// inner Open succeeds.
        /// </summary>
        public bool Open(LinMode linMode, int bitRate, object? timeDomain = null, ScheduleTable? scheduleTable = null)
        {
            if (IsOpen)
            {
                return true;
            }

            if (!_inputOutputChannel.Open(linMode, bitRate, timeDomain, scheduleTable))
            {
                Logging.LogErrorMsg(_logger, "Failed to open input/output channel");
                return false;
            }

            _timeDomain = timeDomain;

            return true;
        }

        /// <summary>
        /// The CAN side is closed first when it is open; otherwise the LIN side is turned bus off,
        /// closed with the saved time domain, and the saved time domain is cleared.
        /// </summary>
        public override void Close()
        {
            if (base.IsOpen)
            {
                base.Close();
            }
            else if (_inputOutputChannel.IsOpen)
            {
                BusOff();

                _inputOutputChannel.Close(_timeDomain);
                _timeDomain = null;
            }
        }

        /// <summary>
        /// Returns true at once if either side is on, and it needs the LIN side to be open. The
        /// result is read again from IsBusOn after the inner BusOn.
        /// </summary>
        public bool BusOn(bool enhancedChecksum, bool variableDlc)
        {
            if (IsBusOn)
            {
                return true;
            }

            if (!_inputOutputChannel.IsOpen)
            {
                Logging.LogErrorMsg(_logger, "The channel must be opened before going bus on!");
                return false;
            }

            if (!_inputOutputChannel.BusOn(enhancedChecksum, variableDlc))
            {
                Logging.LogErrorMsg(_logger, "Failed to set input/output channel bus on");
                return false;
            }
            return IsBusOn;
        }

        public override void BusOff()
        {
            if (base.IsBusOn)
            {
                base.BusOff();
            }
            else if (_inputOutputChannel.IsBusOn)
            {
                _inputOutputChannel.BusOff();
            }
        }

        /// <summary>
        /// Implemented explicitly so this LIN read, which returns LinFrame[], does not clash with
        /// the CAN ReadWaitAsync of the same signature.
        /// </summary>
        ValueTask<LinFrame[]> ILinChannel.ReadWaitAsync(CancellationToken cancellationToken)
            => _inputOutputChannel.ReadWaitAsync(cancellationToken);

        public bool Write(int id, byte[] data, int dataLength)
            => _inputOutputChannel.Write(id, data, dataLength);

        public bool WriteWakeup(int count, int interval)
            => _inputOutputChannel.WriteWakeup(count, interval);

        public bool RequestMessage(int id)
            => _inputOutputChannel.RequestMessage(id);

        public bool UpdateMessage(int id, byte[] data, int dataLength)
            => _inputOutputChannel.UpdateMessage(id, data, dataLength);

        public bool ClearMessage(int id)
            => _inputOutputChannel.ClearMessage(id);
    }
}
