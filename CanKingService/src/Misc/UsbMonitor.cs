using Microsoft.Extensions.Logging;

namespace CanKingService.Misc;

/// <summary>
/// A USB device that was connected or disconnected, named by its device node path.
/// </summary>
public sealed class UsbDeviceEventArgs(UsbEventType eventType, string devicePath) : EventArgs
{
    public UsbEventType EventType { get; } = eventType;

    public string DevicePath { get; } = devicePath;
}

/// <summary>
/// Reports USB device arrival and removal. On Linux it watches the device nodes under
/// /dev/bus/usb; where that folder is missing, or on other systems, it raises no events.
/// </summary>
public sealed class UsbMonitor : IDisposable
{
    private const string UsbDeviceRoot = "/dev/bus/usb";
    private readonly ILogger<UsbMonitor> _logger;
    private FileSystemWatcher? _watcher;

    public UsbMonitor(ILogger<UsbMonitor> logger)
    {
        _logger = logger;
    }

    public event EventHandler<UsbDeviceEventArgs>? DeviceConnected;

    public event EventHandler<UsbDeviceEventArgs>? DeviceDisconnected;

    public void Start()
    {
        if (_watcher is not null)
        {
            return;
        }
        if (!OperatingSystem.IsLinux() || !Directory.Exists(UsbDeviceRoot))
        {
            _logger.LogInformation(AppLogEvents.Information, "No USB device notifications on this system");
            return;
        }
        _watcher = new FileSystemWatcher(UsbDeviceRoot) { IncludeSubdirectories = true };
        _watcher.Created += (_, e) => DeviceConnected?.Invoke(this, new UsbDeviceEventArgs(UsbEventType.Connected, e.FullPath));
        _watcher.Deleted += (_, e) => DeviceDisconnected?.Invoke(this, new UsbDeviceEventArgs(UsbEventType.Disconnected, e.FullPath));
        _watcher.Error += (_, e) => _logger.LogWarning(AppLogEvents.Warning, e.GetException(), "USB device watch failed");
        _watcher.EnableRaisingEvents = true;
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _watcher = null;
    }
}
