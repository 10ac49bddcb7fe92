/*
 * Wraps one SDK Frame as a ServiceFrame struct for the extension host, copying id, time, channel
 * and direction and deriving protocol and flags from whichever CAN or LIN flag set the frame
 * carries. The frame's data array is pinned for the container's lifetime, so data_ptr stays valid
 * only until Dispose frees the handle.
 */
using CanKingService.Data;
using Kvaser.CanKing.ServiceExtensionsHost;
using Kvaser.Sdk.Can;
using System.Runtime.InteropServices;

namespace CanKingService.Extensions;

/// <summary>
/// Pins a Frame's data buffer and exposes a marshal-safe ServiceFrame.
/// </summary>
internal sealed class ServiceFrameContainer : IDisposable
{
    private readonly GCHandle _dataHandle;
    private bool _disposedValue;

    public unsafe ServiceFrameContainer(Frame frame, int frameHandle)
    {
        // Pinning stops the GC from moving frame.Data, so the raw address stored in data_ptr keeps
        // pointing at the frame's bytes.
        _dataHandle = GCHandle.Alloc(frame.Data, GCHandleType.Pinned);

        ServiceFrame = new ServiceFrame
        {
            struct_version = CkServiceExtensionsHost.SERVICE_FRAME_VERSION,
            struct_size = (ushort)Marshal.SizeOf<ServiceFrame>(),

            protocol = (byte)DetermineProtocol(frame),
            direction = (byte)(frame.Tx ? FrameDirection.Tx : FrameDirection.Rx),

            // we store flags as uint, since they can be either CAN or LIN flags
            flags = GetFrameFlags(frame),

            frame_handle = frameHandle,
            time_us = frame.TimeUs,
            id = (uint)frame.Id,
            channel_number = frame.ChannelNumber,

            data_ptr = (byte*)_dataHandle.AddrOfPinnedObject(),
            data_len = (ushort)frame.Data.Length,
            data_cap = (ushort)frame.Data.Length,

            _reserved0 = 0,
            _reserved1 = 0
        };
    }

    public ServiceFrame ServiceFrame { get; }

    internal static FrameProtocol DetermineProtocol(Frame frame)
    {
        // LIN flags are checked first, so a frame carrying both flag sets reports Lin; a CAN frame
        // with the FdFdf bit reports Canfd, and a frame with neither reports Unknown.
        if (frame.LinFrameFlags != null)
        {
            return FrameProtocol.Lin;
        }
        else if (frame.CanFrameFlags != null)
        {
            if (frame.CanFrameFlags.Value.HasFlag(CanFrameFlags.FdFdf))
            {
                return FrameProtocol.Canfd;
            }
            else
            {
                return FrameProtocol.Can;
            }
        }
        return FrameProtocol.Unknown;
    }

    internal static uint GetFrameFlags(Frame frame)
    {
        // CAN flags are checked first here, and a frame with neither flag set gets flags 0.
        if (frame.CanFrameFlags != null)
        {
            return (uint)frame.CanFrameFlags;
        }
        else if (frame.LinFrameFlags != null)
        {
            return (uint)frame.LinFrameFlags;
        }
        return 0;
    }

    private void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                // The IsAllocated check makes a second Dispose call harmless.
                if (_dataHandle.IsAllocated)
                {
                    _dataHandle.Free();
                }
            }
            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
