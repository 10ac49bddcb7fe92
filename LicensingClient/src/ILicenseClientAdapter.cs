using System;
using System.Threading.Tasks;

namespace LicensingClient;

/// <summary>
/// Abstraction over the three user-facing client actions:
/// activate, deactivate, and status_check.
/// </summary>
public interface ILicenseClientAdapter
{
    /// <summary>
    /// Activate a license key on this instance and return the license file.
    /// </summary>
    /// <param name="licenseKey">The license key string.</param>
    /// <param name="productEan">Product EAN.</param>
    /// <param name="version">Consumer product version string.</param>
    /// <param name="instanceId">Unique machine code.</param>
    /// <param name="instanceName">Human-readable instance label.</param>
    /// <param name="errorLogger">Optional sink for non-fatal errors.</param>
    /// <returns>
    /// The activated <see cref="LicenseFile"/>, or <c>null</c> if activation failed.
    /// </returns>
    Task<LicenseFile?> ActivateAsync(
        string licenseKey,
        string productEan,
        string version,
        string instanceId,
        string instanceName,
        Action<string>? errorLogger = null);

    /// <summary>
    /// Deactivate this instance.
    /// </summary>
    /// <param name="licenseKey">The license key string.</param>
    /// <param name="productEan">Product EAN.</param>
    /// <param name="instanceId">Unique machine code.</param>
    /// <param name="errorLogger">Optional sink for non-fatal errors.</param>
    /// <returns><c>true</c> if the server confirmed deactivation.</returns>
    Task<bool> DeactivateAsync(
        string licenseKey,
        string productEan,
        string instanceId,
        Action<string>? errorLogger = null);

    /// <summary>
    /// Refresh the license file with fresh server data.
    /// </summary>
    /// <param name="licenseKey">The license key string.</param>
    /// <param name="productEan">Product EAN.</param>
    /// <param name="version">Consumer product version string.</param>
    /// <param name="instanceId">Unique machine code.</param>
    /// <param name="instanceName">Human-readable instance label.</param>
    /// <param name="errorLogger">Optional sink for non-fatal errors.</param>
    /// <returns>
    /// The refreshed <see cref="LicenseFile"/>, or <c>null</c> if the status check failed.
    /// </returns>
    Task<LicenseFile?> StatusCheckAsync(
        string licenseKey,
        string productEan,
        string version,
        string instanceId,
        string instanceName,
        Action<string>? errorLogger = null);
}
