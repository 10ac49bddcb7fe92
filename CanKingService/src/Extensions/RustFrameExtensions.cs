using CanKingService.Data;
using Kvaser.Sdk.Can;
using Kvaser.Sdk.Lin;
using System.Runtime.InteropServices;

namespace CanKingService.Extensions;

// Container managing the lifetime of the pinned data byte array and the Rust Frame
internal sealed class RustFrameContainer : IDisposable
{
    readonly GCHandle _dataHandle;
    bool _disposedValue;

    public RustFrame RustFrame;
    /// <summary>
    /// The container must outlive every native use of RustFrame, since data_ptr points into the
    /// pinned managed array.
    /// </summary>
    public unsafe RustFrameContainer(Frame frame)
    {
        // Pinning keeps the GC from moving frame.Data while the native side holds data_ptr; the
        // pointer stays valid only until Dispose frees this handle.
        _dataHandle = GCHandle.Alloc(frame.Data, GCHandleType.Pinned);
        RustFrame = new RustFrame()
        {
            channel_number = frame.ChannelNumber,
            id = frame.Id,
            hash_code = frame.GetHashCode(),
            data_ptr = (byte*)_dataHandle.AddrOfPinnedObject(),
            data_length = frame.Data.Length,
            dlc = frame.Dlc,
            can_flags = (int)(frame.CanFrameFlags ?? 0),
            lin_flags = (int)(frame.LinFrameFlags ?? 0),
            time = frame.Time
        };
    }

    private void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                // Freed only on explicit Dispose; there is no finalizer, so an undisposed
                // container leaves the array pinned.
                _dataHandle.Free();
            }
            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}

internal static class RustFrameExtensions
{
    /// <summary>
    /// Copies the native bytes into a new managed array, so the result does not depend on data_ptr
    /// after return.
    /// </summary>
    public static unsafe Frame ToServiceFrame(this RustFrame rustFrame, string sourceId, string sourceName, double timestamp)
    {
        // A null pointer is rejected even when data_length is 0.
        if ((IntPtr)rustFrame.data_ptr == IntPtr.Zero)
        {
            throw new ArgumentException("Invalid Data pointer in RustFrame.");
        }

        var data = new byte[rustFrame.data_length];
        Marshal.Copy((IntPtr)rustFrame.data_ptr, data, 0, data.Length);

        return new(
            sourceId,
            sourceName,
            rustFrame.channel_number,
            rustFrame.id,
            data,
            rustFrame.data_length,
            rustFrame.dlc,
            rustFrame.can_flags == 0 ? null : (CanFrameFlags?)rustFrame.can_flags,
            rustFrame.lin_flags == 0 ? null : (LinFrameFlags?)rustFrame.lin_flags,
            timestamp);
    }
}

/// <summary>
/// Field order and types form the layout the native component reads.
/// </summary>
public struct RustFrame
{
    // The message identifier.
    public int id;
    // The hash code of the originating frame
    public int hash_code;
    // The channel number
    public int channel_number;
    // A pointer to the byte data of the message. Converted from byte[]
    public unsafe byte* data_ptr;
    // The length of the message data array.
    public int data_length;
    // The dlc for the message
    public int dlc;
    // The time of the frame
    public double time;
    // The CAN frame flags, 0 if none
    public int can_flags;
    // The LIN frame flags, 0 if none
    public int lin_flags;
}

public enum FilterType : uint
{
    Pass = 0,
    Block = 1
}
public enum FrameIdType : uint
{
    All = 0,
    CanStandard = 1,
    CanExtended = 2,
    CanFdStandard = 3,
    CanFdExtended = 4,
    Lin = 5,
}

public enum FilterOption : uint
{
    PassAll = 0,
    BlockAll = 1,
    FrameFilter = 2,
}
