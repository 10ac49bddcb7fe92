using DeviceId;

namespace LicensingClient;

public sealed partial class LicenseClient
{
    #region Private Methods

    /// <summary>
    /// Builds the id that identifies this machine to the licence service from the machine's own
    /// identity, so the same machine always gives the same id.
    /// </summary>
    private static string GetInstanceId()
    {
        return new DeviceIdBuilder()
            .AddMachineName()
            .AddOsVersion()
            .AddMacAddress(excludeWireless: true)
            .ToString();
    }

    #endregion
}
