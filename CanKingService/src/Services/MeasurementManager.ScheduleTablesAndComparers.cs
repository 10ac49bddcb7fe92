/*
 * Supplies the measurement manager's listings of channel source names and identifiers, converts
 * the schedule tables found in a set of database files into protocol messages, and defines the
 * orderings used to sort source, data processor and target nodes. The schedule table conversion is
 * an iterator, so the database files are loaded only when enumeration starts. The three comparers
 * share one pattern: nulls sort first, nodes of the same type are ordered among themselves, and
 * preferred node types are placed ahead of all others.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CanKingService.DataFlows;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Misc;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanLib;
using Kvaser.Sdk.Database;
using LicensingClient;
using ScheduleTable = Kvaser.CanKing.Protos.Frame.ScheduleTable;
using ScheduleTableEntry = Kvaser.CanKing.Protos.Frame.ScheduleTableEntry;

namespace CanKingService.Services;

// The measurement manager is the master of all measurements!
public sealed partial class MeasurementManager : PropertyChangedNotifier
{
    /// <summary>
    /// Only sources that are channel nodes are listed; other source kinds are skipped.
    /// </summary>
    public IEnumerable<string> GetAllChannelSourceNames() =>
        Sources.OfType<IChannelNode>().Select(n => n.Name);

    public IEnumerable<string> GetAllChannelSourceIds() =>
        Sources.OfType<IChannelNode>().Select(n => n.Identifier);

    public IEnumerable<ScheduleTable> GetScheduleTablesFromDatabaseFiles(IEnumerable<string> databaseFiles)
    {
        // Because this is an iterator, the cluster stays open across every yield and is disposed
        // only when enumeration finishes or the enumerator is disposed.
        using var cluster = new DatabaseCluster();
        foreach (var file in databaseFiles)
        {
            using var databaseFileHandle = new FileHandle(file, _logger);
            cluster.AddDatabase(databaseFileHandle.FilePath);
        }
        // Each entry keeps its delay and refers to its message by qualified name, so the result no
        // longer depends on the disposed cluster.
        foreach (var st in cluster.GetScheduleTables())
        {
            yield return new ScheduleTable
            {
                Name = st.Name,
                QualifiedName = st.QualifiedName,
                Entries =
                {
                    st.Entries.Select(e => new ScheduleTableEntry
                    {
                        MessageQualifiedName = e.Message.QualifiedName,
                        Delay = e.Delay,
                    }),
                },
            };
        }
    }
}

// A source node sorting method that prioritises the following ordering:
//   1. physical channels ordered by channel number
//   2. any other type of source node, sorted by name
internal sealed class SourceNodeComparer : IComparer<ISourceNode>
{
    public int Compare(ISourceNode? x, ISourceNode? y)
    {
        // Nulls sort before any node, and two nulls are equal.
        if (x == null)
        {
            return y == null ? 0 : -1;
        }
        if (y == null)
        {
            return 1;
        }
        // Two CAN channels are ordered by channel number, for example channel 0 before channel 1,
        // whatever their names are.
        if (x.GetType() == y.GetType())
        {
            if (x is CanChannelNode xCan && y is CanChannelNode yCan)
            {
                return xCan.ChannelSettings.ChannelNumber.CompareTo(yCan.ChannelSettings.ChannelNumber);
            }
            return x.Name.CompareTo(y.Name);
        }
        // When the types differ, a CAN channel always comes first. Two other types fall through to
        // a name comparison.
        if (x is CanChannelNode)
        {
            return -1;
        }
        if (y is CanChannelNode)
        {
            return 1;
        }
        return x.Name.CompareTo(y.Name);
    }
}

// A dataprocessor sorting method that prioritizes the following ordering:
//   1. the max length of the data flow chain to a source (lower first)
//   2. name
internal sealed class DataProcessorNodeComparer : IComparer<IDataProcessorNode>
{
    public int Compare(IDataProcessorNode? x, IDataProcessorNode? y)
    {
        if (x == null)
        {
            return y == null ? 0 : -1;
        }
        if (y == null)
        {
            return 1;
        }
        // A processor with no sources gets depth 0. Otherwise its depth is the longest chain
        // through its sources, with each direct source counting as 1.
        var xCount = x.DataSources.Count > 0
            ? x.DataSources.Max(n => CountConnectionsToSource(n, 1))
            : 0;
        var yCount = y.DataSources.Count > 0
            ? y.DataSources.Max(n => CountConnectionsToSource(n, 1))
            : 0;
        if (xCount != yCount)
        {
            return xCount.CompareTo(yCount);
        }
        return x.Name.CompareTo(y.Name);
    }

    /// <summary>
    /// Recurses through subscriber nodes and adds one for each level. For example, take processor P
    /// fed by processor Q, where Q is fed by a channel. P's call on Q returns the call on the
    /// channel with count 2, which is 2. Q's own depth is 1, so Q sorts before P.
    /// </summary>
    private static int CountConnectionsToSource(IDataFlowNode node, int currentCount)
    {
        if (node is IDataFlowSubscriberNode subscriberNode)
        {
            // A subscriber with no sources ends the chain at the current depth, just as a
            // non-subscriber node does.
            if (subscriberNode.DataSources.Count <= 0)
            {
                return currentCount;
            }
            return subscriberNode.DataSources
                .Max(n => CountConnectionsToSource(n, currentCount + 1));
        }
        return currentCount;
    }
}

// A target node sorting method that prioritizes the following ordering:
//   1. stream
//   2. physical channels ordered by channel number
//   3. any other type of target node, sorted by name
internal sealed class TargetNodeComparer : IComparer<ITargetNode>
{
    public int Compare(ITargetNode? x, ITargetNode? y)
    {
        if (x == null)
        {
            return y == null ? 0 : -1;
        }
        if (y == null)
        {
            return 1;
        }
        // Output channels are ordered by the channel number of the channel node they wrap. Other
        // same-type targets are ordered by name.
        if (x.GetType() == y.GetType())
        {
            if (x is OutChannelNode xOut && y is OutChannelNode yOut)
            {
                return xOut.ChannelNode.ChannelSettings.ChannelNumber.CompareTo(yOut.ChannelNode.ChannelSettings.ChannelNumber);
            }
            return x.Name.CompareTo(y.Name);
        }
        // A stream target precedes everything else. The output channel checks are reached only
        // when neither node is a stream.
        if (x is StreamNode)
        {
            return -1;
        }
        if (y is StreamNode)
        {
            return 1;
        }
        if (x is OutChannelNode)
        {
            return -1;
        }
        if (y is OutChannelNode)
        {
            return 1;
        }
        return x.Name.CompareTo(y.Name);
    }
}
