/*
 * Win32 constants, P/Invoke signatures and structure layouts used to register for device arrival
 * and removal notifications, delivered either to a window or to a service handle.
 */
using System.Runtime.InteropServices;
namespace CanKingService.Misc;

public static class WindowsNativeMethods
{
    public const int DEVICE_NOTIFY_SERVICE_HANDLE = 0x0001;
    public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x0;

    public const int DBT_DEVTYP_DEVICEINTERFACE = 0x0005;

    public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    public const int DBT_DEVICEARRIVAL = 0x8000;


    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why registration failed, which Win32
    /// signals by returning a zero handle.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint RegisterDeviceNotification(nint hRecipient, nint notificationFilter, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool UnregisterDeviceNotification(nint handle);
    /// <summary>
    /// dbcc_name holds only the first character of a variable-length name, so the native structure
    /// runs past this size.
    /// </summary>
    public struct DEV_BROADCAST_DEVICEINTERFACE
    {
        public uint dbcc_size;
        public uint dbcc_devicetype;
        public uint dbcc_reserved;
        public Guid dbcc_classguid;
        public char dbcc_name;
    }

    public struct DEV_BROADCAST_HDR
    {
        public uint dbch_size;
        public uint dbch_devicetype;
        public uint dbch_reserved;
    }
}
