/*
 * Builds one contiguous, pinned array of SignalInfo structs from signal definition entries, which
 * native code reads through SignalInfoPtr for Count entries. Each entry gets its own
 * SignalInfoContainer that owns the buffers its struct points at. The array holds copies of those
 * structs, so the containers and the array must live and be released together.
 */
using Kvaser.CanKing.ServiceExtensionsHost;
using System.Buffers;
using System.Runtime.InteropServices;

namespace CanKingService.Extensions;

/// <summary>
/// Manages binding lifetime for a collection of SignalInfo structs.
/// </summary>
internal sealed class SignalInfoContainerCollection : IDisposable
{
    private readonly SignalInfoContainer[] _containers;
    private readonly SignalInfo[] _signalInfoArray;
    private readonly GCHandle _arrayHandle;

    private bool _disposedValue;

    public SignalInfoContainerCollection(ReadOnlySpan<SignalDefinitionCollection.SignalDefinitionEntry> signalDefinitions)
    {
        int definitionCount = signalDefinitions.Length;
        // An empty span rents and pins nothing; SignalInfoPtr then yields null and Dispose has
        // nothing to free.
        if (definitionCount == 0)
        {
            _containers = [];
            _signalInfoArray = [];
            _arrayHandle = default; // zero/null handle; never freed if not allocated.
            Count = 0;
            return;
        }

        _containers = new SignalInfoContainer[definitionCount];
        // Rent can return a longer array, so Count rather than the array length marks the valid
        // slots; for example three definitions give Count 3 whatever size was rented.
        _signalInfoArray = ArrayPool<SignalInfo>.Shared.Rent(definitionCount);

        try
        {
            for (int definitionIndex = 0; definitionIndex < definitionCount; definitionIndex++)
            {
                _containers[definitionIndex] = new(signalDefinitions[definitionIndex]);
                _signalInfoArray[definitionIndex] = _containers[definitionIndex].SignalInfo;
            }

            // Pinned only after all slots are filled, so the address SignalInfoPtr returns never
            // moves while this collection lives.
            _arrayHandle = GCHandle.Alloc(_signalInfoArray, GCHandleType.Pinned);
            Count = (uint)definitionCount;
        }
        catch
        {
            // If a container constructor throws, Dispose releases the containers built so far and
            // the rented array; the failing slot is still null and is skipped.
            Dispose();
            throw;
        }
    }

    public uint Count { get; }

    public unsafe SignalInfo* SignalInfoPtr => Count > 0 ? (SignalInfo*)_arrayHandle.AddrOfPinnedObject() : null;

    private void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            // disposing exists for pattern conventions; called exclusively from Dispose()
            if (disposing)
            {
                if (_containers != null)
                {
                    foreach (SignalInfoContainer container in _containers)
                    {
                        container?.Dispose();
                    }
                }

                // Containers are disposed first, then the array is unpinned and returned cleared,
                // so no pointers into freed buffers stay behind in the pool.
                if (_arrayHandle.IsAllocated)
                {
                    _arrayHandle.Free();
                }

                if (_signalInfoArray is { Length: > 0 })
                {
                    ArrayPool<SignalInfo>.Shared.Return(_signalInfoArray, clearArray: true);
                }
            }
            // Caller-owned resources not released here; this is a container.
            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
