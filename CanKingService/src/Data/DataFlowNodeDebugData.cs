/*
 * Tracks per-node debug data for a data flow: an error count and execution-time statistics that
 * are converted into a `NodeStatus` status message. Each write to `LastExecutionTime` updates the
 * running minimum and maximum and stores the sample in a 500-slot ring, from which the mean is
 * computed. `Reset` restores the extremes to sentinels but leaves the ring and the error counter
 * untouched.
 */
using Kvaser.CanKing.Protos.Status;

using System.Linq;

namespace CanKingService.Data;

public sealed class DataFlowNodeDebugData
{
    /// <summary>
    /// Ring of the latest samples; the write index wraps, so after slot 499 the next sample
    /// overwrites slot 0, the oldest one.
    /// </summary>
    private readonly long[] _accExecutionTime = new long[500];
    private int _accExecutionTimeIndex;
    private long _maxExecutionTime;
    private long _minExecutionTime;
    private long _lastExecutionTime;

    public DataFlowNodeDebugData(string nodeId, string nodeName)
    {
        NodeId = nodeId;
        NodeName = nodeName;
    }

    public string NodeId { get; set; }
    public string NodeName { get; set; }
    public int ErrorCounter { get; set; }

    public long LastExecutionTime
    {
        get => _lastExecutionTime;
        set
        {
            _lastExecutionTime = value;
            // With the sentinels set by `Reset`, the first sample after a reset becomes both the
            // new maximum and the new minimum.
            _maxExecutionTime = Math.Max(_maxExecutionTime, value);
            _minExecutionTime = Math.Min(_minExecutionTime, value);

            _accExecutionTime[_accExecutionTimeIndex] = value;
            _accExecutionTimeIndex = (_accExecutionTimeIndex + 1) % _accExecutionTime.Length;
        }
    }

    public long MaxExecutionTime => _maxExecutionTime;

    public long MinExecutionTime => _minExecutionTime;

    /// <summary>
    /// Averages all 500 slots of the ring, not only the slots written since the last reset.
    /// </summary>
    public double MeanExecutionTime => _accExecutionTime.Average();

    public void Reset()
    {
        // `long.MinValue` for the maximum and `long.MaxValue` for the minimum make any later
        // sample replace both.
        _lastExecutionTime = long.MinValue;
        _maxExecutionTime = long.MinValue;
        _minExecutionTime = long.MaxValue;
    }

    public NodeStatus ToNodeStatus(string streamId)
    {
        return new NodeStatus
        {
            NodeId = NodeId,
            NodeName = NodeName,
            StreamId = streamId,
            DataProcessingStatus = new DataProcessingStatus
            {
                ErrorCounter = ErrorCounter,
                LastExecutionTime = LastExecutionTime,
                MinExecutionTime = MinExecutionTime,
                MaxExecutionTime = MaxExecutionTime
            }
        };
    }
}
