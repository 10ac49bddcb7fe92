/*
 * Turns a sequence of (signalHandle, timeUs, value) tuples into a pinned SignalValue array that
 * native code reads through SignalValuePtr for Count entries. The input is enumerated once, each
 * tuple becomes a SignalValue through a SignalValueContainer, and that struct is copied into a
 * pooled array. The array stays pinned until Dispose, which only unpins it and returns it, because
 * the containers hold nothing that needs releasing.
 */
using Kvaser.CanKing.ServiceExtensionsHost;
using System.Buffers;
using System.Runtime.InteropServices;

namespace CanKingService.Extensions;

/// <summary>
/// Manages binding lifetime for a collection of SignalValue structs.
/// </summary>
internal sealed class SignalValueContainerCollection : IDisposable
{
    private readonly SignalValueContainer[] _containers;
    private readonly SignalValue[] _signalValueArray;
    private readonly GCHandle _arrayHandle;
    private bool _disposedValue;

    public SignalValueContainerCollection(IEnumerable<(int signalHandle, ulong timeUs, double value)> signalValues)
    {
        ArgumentNullException.ThrowIfNull(signalValues);

        // Copying into a list enumerates the source once and gives the count needed to size both
        // arrays.
        List<(int signalHandle, ulong timeUs, double value)> values = [.. signalValues];
        int valueCount = values.Count;

        // No input means nothing is rented or pinned; SignalValuePtr then yields null.
        if (valueCount == 0)
        {
            _containers = [];
            _signalValueArray = [];
            _arrayHandle = default; // zero/null handle; never freed if not allocated.
            Count = 0;
            return;
        }
        _containers = new SignalValueContainer[valueCount];

        // The rented array may be longer than valueCount; for example five tuples give Count 5
        // whatever size is rented, and only those five leading slots are filled.
        _signalValueArray = ArrayPool<SignalValue>.Shared.Rent(valueCount);

        try
        {
            for (int valueIndex = 0; valueIndex < valueCount; valueIndex++)
            {
                (int signalHandle, ulong timeUs, double value) = values[valueIndex];
                _containers[valueIndex] = new SignalValueContainer(signalHandle, timeUs, value);
                _signalValueArray[valueIndex] = _containers[valueIndex].SignalValue;
            }

            // Pinned only after every slot is filled, so SignalValuePtr points at complete data.
            _arrayHandle = GCHandle.Alloc(_signalValueArray, GCHandleType.Pinned);
            Count = (uint)valueCount;
        }
        catch
        {
            // On failure Dispose returns the rented array; the array handle is not yet allocated
            // and is skipped.
            Dispose();
            throw;
        }
    }

    public uint Count { get; }

    public unsafe SignalValue* SignalValuePtr => Count > 0 ? (SignalValue*)_arrayHandle.AddrOfPinnedObject() : null;

    private void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            // disposing exists for pattern conventions; called exclusively from Dispose()
            if (disposing)
            {
                // Free pinned signal value array and return SignalValue[] to pool
                if (_arrayHandle.IsAllocated)
                {
                    _arrayHandle.Free();
                }

                // The Length check skips the empty array from the no-input branch, which was never
                // rented.
                if (_signalValueArray is { Length: > 0 })
                {
                    ArrayPool<SignalValue>.Shared.Return(_signalValueArray, clearArray: true);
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
