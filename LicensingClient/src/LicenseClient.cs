/*
 * Activates, deactivates and re-checks product licenses by pairing a server adapter with encrypted
 * license files stored locally under the product EAN. The constructor picks the adapter once, and
 * each operation wraps one adapter call with a local read or write. A status check merges the
 * server's fields into the local file. When the server gives no answer, it falls back to the local
 * copy for a limited time.
 */
using DeviceId;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LicensingClient;

public sealed partial class LicenseClient
{
    #region Public Methods

    public LicenseClient(string baseUrl)
    {
        // Only the exact string "simulator" selects the in-memory adapter; any other value must be
        // an https URL or the HTTP adapter constructor throws.
        if (baseUrl == "simulator")
        {
            _adapter = new LicenseSimClientAdapter();
        }
        else
        {
            _adapter = new LicenseHttpClientAdapter(baseUrl);
        }
    }

    public static IList<LicenseFile> GetAllLicenseFiles()
    {
        return LicenseFile.ReadAll();
    }

    public async Task<LicenseFile?> ActivateAsync(string licenseKey, string productEan, string version, Action<string>? errorLogger = null)
    {
        var instanceId = GetInstanceId();
        var instanceName = Environment.MachineName;

        var licenseFile = await _adapter.ActivateAsync(licenseKey, productEan, version, instanceId, instanceName, errorLogger);
        if (licenseFile != null)
        {
            // The server has already activated at this point, but a license that cannot be saved
            // is reported as failure, so the caller gets null rather than a license with no local
            // file.
            if (!licenseFile.Write())
            {
                errorLogger?.Invoke("Failed to save local license file");
                return null;
            }
        }
        return licenseFile;
    }

    public async Task<bool> DeactivateAsync(string productEan, Action<string>? errorLogger = null)
    {
        // A decryption failure in LicenseFile.Read is rethrown, so it escapes this method instead
        // of returning false.
        var licenseFile = LicenseFile.Read(productEan);
        if (licenseFile == null)
        {
            errorLogger?.Invoke("Failed to read local license file");
            return false;
        }

        var deactivated = await _adapter.DeactivateAsync(licenseFile.LicenseKey, licenseFile.ProductEan, licenseFile.InstanceId, errorLogger);
        if (deactivated)
        {
            LicenseFile.Delete(productEan);
        }

        return deactivated;
    }

    public async Task<LicenseFile?> StatusCheckAsync(string productEan, string version, Action<string>? errorLogger = null)
    {
        var localLicenseFile = LicenseFile.Read(productEan);
        if (localLicenseFile == null)
        {
            errorLogger?.Invoke("Failed to read local license file");
            return null;
        }

        var licenseFile = await _adapter.StatusCheckAsync(
            localLicenseFile.LicenseKey,
            localLicenseFile.ProductEan,
            version,
            localLicenseFile.InstanceId,
            localLicenseFile.InstanceName,
            errorLogger);
        if (licenseFile == null)
        {
            // A null result covers network failures and server-reported errors alike; the stored
            // license is still accepted if it passes IsValid and was last confirmed fewer than 90
            // days ago, e.g. a last check on day D is accepted through day D+89 and rejected from
            // D+90.
            if (localLicenseFile.IsValid && localLicenseFile.LastStatusCheckDate.AddDays(90) > DateTime.UtcNow.Date)
            {
                return localLicenseFile;
            }
            
            return null;
        }

        // A server result is merged even when it reports the license inactive, so callers must
        // check Active or IsValid on what comes back.
        localLicenseFile.Active = licenseFile.Active;
        localLicenseFile.ProductName = licenseFile.ProductName;
        localLicenseFile.ProductVersion = licenseFile.ProductVersion;
        localLicenseFile.ActivationDate = licenseFile.ActivationDate;
        localLicenseFile.ExpirationDate = licenseFile.ExpirationDate;
        localLicenseFile.LastStatusCheckDate = DateTime.UtcNow.Date;

        var valid = localLicenseFile.Write();
        if (!valid)
        {
            errorLogger?.Invoke("Failed to update local license file");
            return null;
        }
        return localLicenseFile;
    }

    #endregion

    #region Private Fields

    private readonly ILicenseClientAdapter _adapter;

    #endregion
}
