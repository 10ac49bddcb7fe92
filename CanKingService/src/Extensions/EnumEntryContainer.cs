/*
 * Pins a null-terminated UTF-8 copy of a name and pairs its address with a value in an EnumEntry
 * for native code; the name pointer stays valid until Dispose frees the pin.
 */
using Kvaser.CanKing.ServiceExtensionsHost;
using System.Runtime.InteropServices;
using System.Text;

namespace CanKingService.Extensions;

/// <summary>
/// Manages binding lifetime for a single EnumEntry struct (pins its UTF-8 name).
/// </summary>
internal sealed class EnumEntryContainer : IDisposable
{
    private GCHandle _nameHandle;

    public unsafe EnumEntryContainer(string name, double value)
    {
        _nameHandle = GCHandle.Alloc(Encoding.UTF8.GetBytes(name + '\0'), GCHandleType.Pinned);
        EnumEntry = new EnumEntry { name = (byte*)_nameHandle.AddrOfPinnedObject(), value = value };
    }

    public EnumEntry EnumEntry { get; }

    public void Dispose()
    {
        if (_nameHandle.IsAllocated)
        {
            _nameHandle.Free();
        }
    }
}
