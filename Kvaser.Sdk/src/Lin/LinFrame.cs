using Kvaser.LinLib;
using System.Buffers;

namespace Kvaser.Sdk.Lin;

/// <summary>
/// Represents a LIN frame with associated data, identifier, and metadata.
/// </summary>
/// <remarks>A LIN frame encapsulates payload data, an identifier, timing information, and optional message
/// details. Use this class to construct frames for transmission on a LIN bus or to interpret frames received from the
/// bus. The class implements IDisposable to return its pooled data buffer, so wrap usage in a using
/// statement or explicitly call Dispose when finished.</remarks>
public sealed class LinFrame : IDisposable
{
    private byte[]? _rentedArray;

    private bool _disposed;

    /// <summary>
    /// Only the first dataLength bytes of data are copied. The data array must hold at least that
    /// many bytes, or Array.Copy throws.
    /// </summary>
    public LinFrame(int channelNumber, int id, byte[] data, int dataLength, LinFrameFlags flags = LinFrameFlags.None, double time = 0d, Linlib.LinMessageInfo? msgInfo = null)
    {
        ChannelNumber = channelNumber;
        Id = id;
        DataLength = dataLength;
        Flags = flags;
        Time = time;
        MsgInfo = msgInfo;

        if (dataLength > 0)
        {
            // Avoids LOH fragmentation and avoids == bad (garbage collection)!
            _rentedArray = ArrayPool<byte>.Shared.Rent(dataLength);
            Array.Copy(data, _rentedArray, dataLength);
            Data = _rentedArray;
        }
        else
        {
            // A zero or negative length rents nothing, and Data is then empty.
            Data = [];
        }
    }

    public int ChannelNumber { get; }
    public int Id { get; }
    public byte[] Data { get; }
    public int DataLength { get; }
    public LinFrameFlags Flags { get; }
    public bool ErrorFrame =>
        Flags.HasFlag(LinFrameFlags.ChecksumError) ||
        Flags.HasFlag(LinFrameFlags.ParityError) ||
        Flags.HasFlag(LinFrameFlags.SynchError) ||
        Flags.HasFlag(LinFrameFlags.BitError);
    public bool Tx => Flags.HasFlag(LinFrameFlags.Tx);
    public double Time { get; }
    public Linlib.LinMessageInfo? MsgInfo { get; set; }

    /// <summary>
    /// After Dispose, Data still points at the returned pool array, whose contents can be
    /// overwritten by other renters, so it must not be read any more.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            if (_rentedArray is not null)
            {
                ArrayPool<byte>.Shared.Return(_rentedArray);
                _rentedArray = null;
            }
            _disposed = true;
        }
    }
}
