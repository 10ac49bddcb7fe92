/*
 * Builds a ChannelInfo array for native code from channel nodes. It pins the array and a
 * null-terminated UTF-8 copy of each node's name and identifier, so the raw pointers in the
 * structs stay valid. Native callers read ChannelInfoPtr and Count; Dispose frees every pinned
 * handle.
 */
using CanKingService.DataFlows.Sources;
using Kvaser.CanKing.ServiceExtensionsHost;
using System.Runtime.InteropServices;
using System.Text;

namespace CanKingService.Extensions;

/// <summary>
/// Manages binding lifetime for an array of ChannelInfo structs, one per channel node, with
/// their pinned UTF-8 names and identifiers.
/// </summary>
internal sealed class ChannelInfoContainerCollection : IDisposable
{
    private readonly List<GCHandle> _handles = [];
    private readonly GCHandle _arrayHandle;

    public unsafe ChannelInfoContainerCollection(IEnumerable<IChannelNode> channelNodes)
    {
        // Materialised once so the array length and Count agree.
        var nodes = channelNodes.ToArray();
        var channelInfos = new ChannelInfo[nodes.Length];
        for (int i = 0; i < nodes.Length; i++)
        {
            var node = nodes[i];
            // channel_number is -1 for a node without a channel, and is_silent is 1 only for a CAN
            // node in silent mode. protocol is Can for a CAN node in classic mode, Canfd for any
            // other CAN mode, and Lin for every non-CAN node.
            channelInfos[i] = new ChannelInfo
            {
                name = Pin(node.Name),
                id = Pin(node.Identifier),
                channel_number = node.Channel?.Number ?? -1,
                is_silent = (byte)(node is ICanChannelNode { Configuration.SilentMode: true } ? 1 : 0),
                protocol = (byte)(node switch
                {
                    ICanChannelNode can => can.Configuration.CanMode == Kvaser.CanKing.Protos.Measurement.CanMode.Can ? FrameProtocol.Can : FrameProtocol.Canfd,
                    _ => FrameProtocol.Lin,
                }),
            };
        }
        _arrayHandle = GCHandle.Alloc(channelInfos, GCHandleType.Pinned);
        Count = (uint)nodes.Length;
    }

    public uint Count { get; }

    /// <summary>
    /// The pointer is valid only until Dispose, and null when there are no channels.
    /// </summary>
    public unsafe ChannelInfo* ChannelInfoPtr => Count > 0 ? (ChannelInfo*)_arrayHandle.AddrOfPinnedObject() : null;

    public void Dispose()
    {
        foreach (var handle in _handles)
        {
            handle.Free();
        }
        _handles.Clear();
        if (_arrayHandle.IsAllocated)
        {
            _arrayHandle.Free();
        }
    }

    private unsafe byte* Pin(string text)
    {
        // The terminator is appended before encoding, so "ch1" becomes four bytes; the handle is
        // kept for Dispose to free.
        var handle = GCHandle.Alloc(Encoding.UTF8.GetBytes(text + '\0'), GCHandleType.Pinned);
        _handles.Add(handle);
        return (byte*)handle.AddrOfPinnedObject();
    }
}
