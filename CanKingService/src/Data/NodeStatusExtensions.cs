/*
 * Converts bus status between the SDK's BusStatusData and the protobuf NodeStatus message, and
 * wraps log replay and logger status in a NodeStatus. The bus status path copies every counter,
 * per-second rate, error counter and bus load field in both directions, and translates the three
 * status levels through two private enum mappings. In those mappings None and NotAvailable pair
 * with each other, and any unlisted value falls back to them. The bus status overload takes
 * streamId first, while the log replay and logger overloads take nodeId first, so callers must
 * match the argument order.
 */
using Kvaser.Sdk;
using Kvaser.CanKing.Protos.Status;
using StatusLevel = Kvaser.Sdk.StatusLevel;

namespace CanKingService.Data;

public static class NodeStatusExtensions
{
    public static NodeStatus ToNodeStatus(this BusStatusData thisStatus, string streamId, string nodeId, string nodeName)
    {
        // Reads all fields while holding the data's sync scope, so a writer that takes the same
        // scope cannot change counters halfway through the copy.
        using(thisStatus.SyncObject.EnterScope())
        {
            return new NodeStatus
            {
                NodeId = nodeId,
                NodeName = nodeName,
                StreamId = streamId,
                BusStatus = new BusStatus
                {
                    RxMessageCounter = thisStatus.RxMessageCounter,
                    RxMessagesPerSecond = thisStatus.RxMessagesPerSecond,
                    TxMessageCounter = thisStatus.TxMessageCounter,
                    TxMessagesPerSecond = thisStatus.TxMessagesPerSecond,
                    ErrorFrameCounter = thisStatus.ErrorFrameCounter,
                    ErrorFramesPerSecond = thisStatus.ErrorFramesPerSecond,
                    OverrunCounter = thisStatus.OverrunCounter,
                    OverrunsPerSecond = thisStatus.OverrunsPerSecond,
                    RxErrorCounter = thisStatus.RxErrorCounter,
                    TxErrorCounter = thisStatus.TxErrorCounter,
                    OverrunErrorCounter = thisStatus.OverrunErrorCounter,
                    BusOnStatus = ToProtoStatusLevel(thisStatus.BusOnStatus),
                    ErrorStatus = ToProtoStatusLevel(thisStatus.ErrorStatus),
                    OverrunStatus = ToProtoStatusLevel(thisStatus.OverrunStatus),
                    BusLoad = thisStatus.BusLoad
                }
            };
        }
    }

    /// <summary>
    /// Maps SDK levels to protobuf levels one to one, with None and any out-of-range value both
    /// becoming NotAvailable.
    /// </summary>
    private static Kvaser.CanKing.Protos.Status.StatusLevel ToProtoStatusLevel(StatusLevel level)
    {
        return level switch
        {
            StatusLevel.None => Kvaser.CanKing.Protos.Status.StatusLevel.NotAvailable,
            StatusLevel.Ok => Kvaser.CanKing.Protos.Status.StatusLevel.Ok,
            StatusLevel.Warning => Kvaser.CanKing.Protos.Status.StatusLevel.Warning,
            StatusLevel.Error => Kvaser.CanKing.Protos.Status.StatusLevel.Error,
            _ => Kvaser.CanKing.Protos.Status.StatusLevel.NotAvailable,
        };
    }

    public static BusStatusData ToBusStatusData(this NodeStatus status)
    {
        // Reads status.BusStatus without a check, so the NodeStatus must carry a bus status part;
        // an unset protobuf message field is null and would throw here.
        return new BusStatusData(-1)
        {
            RxMessageCounter = status.BusStatus.RxMessageCounter,
            RxMessagesPerSecond = status.BusStatus.RxMessagesPerSecond,
            TxMessageCounter = status.BusStatus.TxMessageCounter,
            TxMessagesPerSecond = status.BusStatus.TxMessagesPerSecond,
            ErrorFrameCounter = status.BusStatus.ErrorFrameCounter,
            ErrorFramesPerSecond = status.BusStatus.ErrorFramesPerSecond,
            OverrunCounter = status.BusStatus.OverrunCounter,
            OverrunsPerSecond = status.BusStatus.OverrunsPerSecond,
            RxErrorCounter = status.BusStatus.RxErrorCounter,
            TxErrorCounter = status.BusStatus.TxErrorCounter,
            OverrunErrorCounter = status.BusStatus.OverrunErrorCounter,
            BusOnStatus = ToStatusLevel(status.BusStatus.BusOnStatus),
            ErrorStatus = ToStatusLevel(status.BusStatus.ErrorStatus),
            OverrunStatus = ToStatusLevel(status.BusStatus.OverrunStatus),
            BusLoad = status.BusStatus.BusLoad
        };
    }

    /// <summary>
    /// Fills only the log replay part, leaving the bus, logger and error parts unset; the argument
    /// order here is nodeId, nodeName, streamId.
    /// </summary>
    public static NodeStatus ToNodeStatus(this LogReplayStatus logReplayStatus, string nodeId, string nodeName, string streamId)
    {
        return new NodeStatus
        {
            NodeId = nodeId,
            NodeName = nodeName,
            StreamId = streamId,
            LogReplayStatus = logReplayStatus
        };
    }

    /// <summary>
    /// Same shape as the log replay overload, but it fills only the logger part.
    /// </summary>
    public static NodeStatus ToNodeStatus(this LoggerStatus loggerStatus, string nodeId, string nodeName, string streamId)
    {
        return new NodeStatus
        {
            NodeId = nodeId,
            NodeName = nodeName,
            StreamId = streamId,
            LoggerStatus = loggerStatus
        };
    }

    /// <summary>
    /// Reverse of ToProtoStatusLevel: NotAvailable and any unknown protobuf value both become None.
    /// </summary>
    private static Kvaser.Sdk.StatusLevel ToStatusLevel(Kvaser.CanKing.Protos.Status.StatusLevel level)
    {
        return level switch
        {
            Kvaser.CanKing.Protos.Status.StatusLevel.NotAvailable => Kvaser.Sdk.StatusLevel.None,
            Kvaser.CanKing.Protos.Status.StatusLevel.Ok => Kvaser.Sdk.StatusLevel.Ok,
            Kvaser.CanKing.Protos.Status.StatusLevel.Warning => Kvaser.Sdk.StatusLevel.Warning,
            Kvaser.CanKing.Protos.Status.StatusLevel.Error => Kvaser.Sdk.StatusLevel.Error,
            _ => Kvaser.Sdk.StatusLevel.None,
        };
    }
}
