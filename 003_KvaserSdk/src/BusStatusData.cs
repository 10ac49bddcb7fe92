using CanKingService.Misc;
using Kvaser.CanKing.Protos.Status;
using ProtoStatusLevel = Kvaser.CanKing.Protos.Status.StatusLevel;

namespace CanKingService.Data
{
    /// <summary>
    /// CAN bus status data.
    /// </summary>
    public sealed class CanBusStatusData
    {
        /// <summary>
        /// Gets the sync object.
        /// </summary>
        public object SyncObject { get; } = new();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="nodeId">The NodeId.</param>
        /// <param name="nodeName">The NodeName.</param>
        public CanBusStatusData(string nodeId, string nodeName)
        {
            // The identity set here survives Clear; only counters and status levels are reset.
            NodeId = nodeId;
            NodeName = nodeName;
        }

        /// <summary>
        /// Gets or sets the node id.
        /// </summary>
        public string NodeId { get; set; }

        /// <summary>
        /// Gets or sets the node name.
        /// </summary>
        public string NodeName { get; set; }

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
            // Resets every counter and status under the lock, so a concurrent ToNodeStatus never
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

        /// <summary>
        /// Converts the object to a <see cref="NodeStatus"/> instance.
        /// </summary>
        /// <returns>The node status.</returns>
        public NodeStatus ToNodeStatus(string streamId)
        {
            // Copies every value into a new message while holding the lock. The returned snapshot
            // is therefore consistent, and later counter changes do not alter it.
            lock (SyncObject)
            {
                var nodeStatus = new NodeStatus
                {
                    NodeId = NodeId,
                    NodeName = NodeName,
                    StreamId = streamId,
                    CanBusStatus = new CanBusStatus
                    {
                        RxMessageCounter = RxMessageCounter,
                        RxMessagesPerSecond = RxMessagesPerSecond,
                        TxMessageCounter = TxMessageCounter,
                        TxMessagesPerSecond = TxMessagesPerSecond,
                        ErrorFrameCounter = ErrorFrameCounter,
                        ErrorFramesPerSecond = ErrorFramesPerSecond,
                        OverrunCounter = OverrunCounter,
                        OverrunsPerSecond = OverrunsPerSecond,
                        RxErrorCounter = RxErrorCounter,
                        TxErrorCounter = TxErrorCounter,
                        OverrunErrorCounter = OverrunErrorCounter,
                        BusOnStatus = ToProtoStatusLevel(BusOnStatus),
                        ErrorStatus = ToProtoStatusLevel(ErrorStatus),
                        OverrunStatus = ToProtoStatusLevel(OverrunStatus),
                        BusLoad = BusLoad,
                    },
                };

                return nodeStatus;
            }
        }

        /// <summary>
        /// Maps the internal level to the protocol level. Any value outside the four known ones is
        /// reported as None instead of failing.
        /// </summary>
        private static ProtoStatusLevel ToProtoStatusLevel(StatusLevel level)
        {
            return level switch
            {
                StatusLevel.None => ProtoStatusLevel.None,
                StatusLevel.Ok => ProtoStatusLevel.Ok,
                StatusLevel.Warning => ProtoStatusLevel.Warning,
                StatusLevel.Error => ProtoStatusLevel.Error,
                _ => ProtoStatusLevel.None,
            };
        }
    }
}
