/*
 * Copies a list of frames into one pinned array of ServiceFrame structs, each built by its own
 * ServiceFrameContainer. It then exposes the array's address and a ServiceFrameBatch header for
 * native code. The caller must keep this object alive and undisposed for as long as native code
 * uses the pointer. Dispose releases the containers, unpins the array and returns it to the shared
 * pool.
 */
using CanKingService.Data;
using Kvaser.CanKing.ServiceExtensionsHost;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CanKingService.Extensions
{
    internal sealed class ServiceFrameBatchContainer : IDisposable
    {
        private readonly ServiceFrameContainer[] _containers;
        private readonly ServiceFrame[] _serviceFrameArray;
        private readonly GCHandle _arrayHandle;
        private bool _disposedValue;

        public ServiceFrameBatchContainer(IList<Frame> frames)
        {
            ArgumentNullException.ThrowIfNull(frames);

            int frameCount = frames.Count;
            if (frameCount == 0)
            {
                _containers = Array.Empty<ServiceFrameContainer>();
                _serviceFrameArray = Array.Empty<ServiceFrame>();
                _arrayHandle = default;
                Count = 0;
                return;
            }

            _containers = new ServiceFrameContainer[frameCount];
            // Rent may return an array longer than frameCount, so Count, not the array's Length,
            // bounds the valid frames.
            _serviceFrameArray = System.Buffers.ArrayPool<ServiceFrame>.Shared.Rent(frameCount);
            try
            {
                for (int i = 0; i < frameCount; i++)
                {
                    _containers[i] = new ServiceFrameContainer(frames[i], i);
                    _serviceFrameArray[i] = _containers[i].ServiceFrame;
                }
                // The array is pinned only after it is filled; its address then stays fixed until
                // the handle is freed in Dispose.
                _arrayHandle = GCHandle.Alloc(_serviceFrameArray, GCHandleType.Pinned);
                Count = (uint)frameCount;
            }
            catch
            {
                // If construction fails partway, Dispose releases the containers created so far
                // and skips the null slots. It frees the handle only if pinning succeeded.
                Dispose();
                throw;
            }
        }

        public uint Count { get; }

        public unsafe ServiceFrame* ServiceFramePtr
        {
            get
            {
                // An empty batch never allocates a handle, so it yields a null pointer.
                if (Count <= 0)
                    return null;
                return (ServiceFrame*)_arrayHandle.AddrOfPinnedObject();
            }
        }

        public unsafe ServiceFrameBatch ToServiceFrameBatch()
        {
            return new ServiceFrameBatch()
            {
                struct_version = CkServiceExtensionsHost.SERVICE_FRAMEBATCH_VERSION,
                struct_size = (ushort)Marshal.SizeOf<ServiceFrameBatch>(),
                frames_ptr = ServiceFramePtr,
                frames_count = Count,
                _reserved = 0
            };
        }

        private void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    if (_containers is not null)
                    {
                        foreach (ServiceFrameContainer? c in _containers)
                        {
                            c?.Dispose();
                        }
                    }
                    if (_arrayHandle.IsAllocated)
                    {
                        _arrayHandle.Free();
                    }
                    // The Length check keeps the empty array from being returned to the pool, and
                    // clearing zeroes the frames before the array is reused.
                    if (_serviceFrameArray is not null && _serviceFrameArray.Length > 0)
                    {
                        System.Buffers.ArrayPool<ServiceFrame>.Shared.Return(_serviceFrameArray, true);
                    }
                }
                // The flag makes a second Dispose call a no-op.
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
