using CanKingService.Services;

namespace CanKingService.Devices;

/// <summary>
/// Factory for making IDevice implementations
/// </summary>
public interface IDeviceFactory
{
    /// <summary>
    /// Create all devices
    /// </summary>
    /// <param name="deviceManager">Deviceagent</param>
    /// <returns>List if iDevices</returns>
    IList<IDevice> CreateDevices(DeviceManager deviceManager);
}
