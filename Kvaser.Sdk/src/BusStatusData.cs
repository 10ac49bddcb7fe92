namespace Kvaser.Sdk
{
    /// <summary>
    /// CAN bus status data.
    /// </summary>
    public sealed class BusStatusData
    {
        /// <summary>
        /// Gets the sync object.
        /// </summary>
        public Lock SyncObject { get; } = new();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="channelNumber">The channel number, or -1 for none.</param>
        public BusStatusData(int channelNumber)
        {
            // The channel number set here survives Clear; only counters and status levels are reset.
            ChannelNumber = channelNumber;
        }

        /// <summary>
        /// Gets the channel number.
        /// </summary>
        public int ChannelNumber { get; }

        /// <summary>
        /// Gets the RX message counter.
        /// </summary>
        public int RxMessageCounter { get; set; }

        /// <summary>
        /// Gets or sets the RX messages per second.
        /// </summary>
        public int RxMessagesPerSecond { get; set; }

        /// <summary>
        /// Gets the TX message counter.
        /// </summary>
        public int TxMessageCounter { get; set; }

        /// <summary>
        /// Gets or sets the TX messages per second.
        /// </summary>
        public int TxMessagesPerSecond { get; set; }

        /// <summary>
        /// Gets the error frame counter.
        /// </summary>
        public int ErrorFrameCounter { get; set; }

        /// <summary>
        /// Gets or sets the error frames per second.
        /// </summary>
        public int ErrorFramesPerSecond { get; set; }

        /// <summary>
        /// Gets the overrun counter.
        /// </summary>
        public int OverrunCounter { get; set; }

        /// <summary>
        /// Gets or sets the overrun per second.
        /// </summary>
        public int OverrunsPerSecond { get; set; }

        /// <summary>
        /// Gets the RX error counter
        /// </summary>
        public int RxErrorCounter { get; set; }

        /// <summary>
        /// Gets the TX error counter
        /// </summary>
        public int TxErrorCounter { get; set; }

        /// <summary>
        /// Gets the overrun error counter
        /// </summary>
        public int OverrunErrorCounter { get; set; }

        /// <summary>
        /// Gets or sets the CAN bus on status.
        /// </summary>
        public StatusLevel BusOnStatus { get; set; }

        /// <summary>
        /// Gets or sets the CAN error status
        /// </summary>
        public StatusLevel ErrorStatus { get; set; }

        /// <summary>
        /// Gets or sets the CAN overrun status.
        /// </summary>
        public StatusLevel OverrunStatus { get; set; }

        /// <summary>
        /// Gets the bus load.
        /// </summary>
        public int BusLoad { get; set; }

        /// <summary>
        /// Clear the counters.
        /// </summary>
        public void Clear()
        {
            // Resets every counter and status under the lock, so a concurrent reader never
            // reports a mix of old and new values. The property setters take no lock, so writers
            // updating several fields together must also hold SyncObject for a report to be
            // consistent.
            lock (SyncObject)
            {
                RxMessageCounter = 0;
                RxMessagesPerSecond = 0;
                TxMessageCounter = 0;
                TxMessagesPerSecond = 0;
                ErrorFrameCounter = 0;
                ErrorFramesPerSecond = 0;
                OverrunCounter = 0;
                OverrunsPerSecond = 0;
                RxErrorCounter = 0;
                TxErrorCounter = 0;
                OverrunErrorCounter = 0;
                // None means no status has been determined yet. It is also what reports fall back
                // to for unknown levels.
                BusOnStatus = StatusLevel.None;
                ErrorStatus = StatusLevel.None;
                OverrunStatus = StatusLevel.None;
                BusLoad = 0;
            }
        }
    }
}
