/*
 * Builds one SignalInfo struct for the extension host from a signal definition entry, pinning
 * UTF-8 copies of its name, qualified name and unit and, when enum values exist, a pooled array of
 * EnumEntry structs. The struct holds raw pointers into those pinned buffers. It stays usable only
 * while this container is undisposed, and Dispose unpins everything and returns the pooled array.
 */
using Kvaser.CanKing.ServiceExtensionsHost;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;

namespace CanKingService.Extensions;

/// <summary>
/// Manages binding lifetime for a single SignalInfo struct.
/// </summary>
internal sealed class SignalInfoContainer : IDisposable
{
    private readonly EnumEntryContainer[] _containers;
    private readonly EnumEntry[] _enumEntryArray;
    private readonly GCHandle _arrayHandle;
    private readonly GCHandle _nameHandle;
    private readonly GCHandle _qualifiedNameHandle;
    private readonly GCHandle _unitHandle;

    private bool _disposedValue;

    public unsafe SignalInfoContainer(SignalDefinitionCollection.SignalDefinitionEntry signalDefinition)
    {
        // build once now and keep allocated through to disposal.
        _nameHandle = GCHandle.Alloc(Encoding.UTF8.GetBytes(signalDefinition.Definition.Name + '\0'), GCHandleType.Pinned);
        // Each string is UTF-8 encoded with a trailing '\0' so native code can read it as a C
        // string; for example a Unit of "km/h" becomes five bytes, the last being zero.
        _qualifiedNameHandle = GCHandle.Alloc(Encoding.UTF8.GetBytes(signalDefinition.Definition.QualifiedName + '\0'), GCHandleType.Pinned);
        _unitHandle = GCHandle.Alloc(Encoding.UTF8.GetBytes(signalDefinition.Definition.Unit + '\0'), GCHandleType.Pinned);

        // A null EnumValues map counts as zero, so such a signal takes the empty branch and gets a
        // null enum_definitions_ptr.
        int enumDefinitionsCount = signalDefinition.Definition.EnumValues?.Count ?? 0;
        if (enumDefinitionsCount == 0)
        {
            _containers = [];
            _enumEntryArray = [];
            _arrayHandle = default; // zero/null handle; never freed if not allocated.
        }
        else
        {
            _containers = new EnumEntryContainer[enumDefinitionsCount];

            // Pool entry array, pin while in use, always return to pool.
            _enumEntryArray = ArrayPool<EnumEntry>.Shared.Rent(enumDefinitionsCount);
            // The rented array may be longer than enumDefinitionsCount; only the leading
            // enumDefinitionsCount slots are filled, and enum_definitions_count tells native code
            // where they end.
            try
            {
                int enumIndex = 0;
                // Entries fill consecutive slots in the map's enumeration order, so enumIndex ends
                // equal to enumDefinitionsCount.
                foreach (KeyValuePair<int, string> enumEntry in signalDefinition.Definition.EnumValues)
                {
                    // Containers are kept in _containers for deterministic disposal.
                    _containers[enumIndex] = new EnumEntryContainer(enumEntry.Value, enumEntry.Key);
                    _enumEntryArray[enumIndex] = _containers[enumIndex].EnumEntry;
                    enumIndex++;
                }

                // Pinned only after every slot is filled; this pinned address is what
                // enum_definitions_ptr exposes.
                _arrayHandle = GCHandle.Alloc(_enumEntryArray, GCHandleType.Pinned);
            }
            catch
            {
                // Dispose releases what exists so far, including the three string handles, any
                // containers built before the failure and the rented array; unfilled container
                // slots are null and are skipped.
                Dispose();
                throw;
            }
        }
        // Copies of this struct carry the same pointers, so any copy is invalid once this
        // container is disposed.
        SignalInfo = new SignalInfo
        {
            signal_handle = signalDefinition.Handle,
            channel_number = signalDefinition.ChannelNumber,
            qualified_name = (byte*)_qualifiedNameHandle.AddrOfPinnedObject(),
            name = (byte*)_nameHandle.AddrOfPinnedObject(),
            unit = (byte*)_unitHandle.AddrOfPinnedObject(),
            enum_definitions_ptr = enumDefinitionsCount > 0
                ? (EnumEntry*)_arrayHandle.AddrOfPinnedObject()
                : null,
            enum_definitions_count = (uint)enumDefinitionsCount,
            _reserved = 0,
        };
    }

    public SignalInfo SignalInfo { get; }

    private void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            // disposing exists for pattern conventions; called exclusively from Dispose()
            if (disposing)
            {
                // Free pinned name buffers, dispose of EnumEntryContainer array, free pinned EnumEntry array handle and return EnumEntry array to pool
                if (_nameHandle.IsAllocated)
                {
                    _nameHandle.Free();
                }

                if (_qualifiedNameHandle.IsAllocated)
                {
                    _qualifiedNameHandle.Free();
                }

                if (_unitHandle.IsAllocated)
                {
                    _unitHandle.Free();
                }

                if (_containers != null)
                {
                    foreach (EnumEntryContainer container in _containers)
                    {
                        container?.Dispose();
                    }
                }

                // The array is unpinned before it goes back to the pool, and clearArray wipes the
                // stale EnumEntry values so the next renter does not receive them.
                if (_arrayHandle.IsAllocated)
                {
                    _arrayHandle.Free();
                }

                // The Length check skips the empty array from the no-enum branch, which was never
                // rented.
                if (_enumEntryArray is { Length: > 0 })
                {
                    ArrayPool<EnumEntry>.Shared.Return(_enumEntryArray, clearArray: true);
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
