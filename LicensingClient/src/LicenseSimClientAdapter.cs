/*
 * Simulates the license server in memory: activation always succeeds with a one-year license,
 * deactivation removes it, and a status check returns what is stored. State lives in a
 * per-instance dictionary keyed by product EAN, so it is lost with the adapter, and a status check
 * for an EAN not activated through this instance returns null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LicensingClient;

public sealed class LicenseSimClientAdapter : ILicenseClientAdapter
{
    public Task<LicenseFile?> ActivateAsync(string licenseKey, string productEan, string version, string instanceId, string instanceName, Action<string>? errorLogger = null)
    {
        var licenseFile = new LicenseFile
        {
            Active = true,
            LicenseKey = licenseKey,
            ProductEan = productEan,
            ProductName = $"Simulated Product {productEan}",
            ProductVersion = version,
            InstanceId = instanceId,
            InstanceName = instanceName,
            ActivationDate = DateTime.UtcNow.Date,
            ExpirationDate = DateTime.UtcNow.Date.AddYears(1),
            LastStatusCheckDate = DateTime.UtcNow.Date
        };

        _licenses[productEan] = licenseFile;
        return Task.FromResult<LicenseFile?>(licenseFile);
    }

    public Task<bool> DeactivateAsync(string licenseKey, string productEan, string instanceId, Action<string>? errorLogger = null)
    {
        var result = _licenses.Remove(productEan);
        return Task.FromResult(result);
    }

    public Task<LicenseFile?> StatusCheckAsync(string licenseKey, string productEan, string version, string instanceId, string instanceName, Action<string>? errorLogger = null)
    {
        // Returns the stored object itself; LicenseClient copies its fields into the local file,
        // and a missing EAN yields null.
        _licenses.TryGetValue(productEan, out var licenseFile);
        return Task.FromResult<LicenseFile?>(licenseFile);
    }

    #region Private Fields

    private readonly Dictionary<string, LicenseFile> _licenses = [];

    #endregion
}
