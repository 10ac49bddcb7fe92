using System.ComponentModel;
using LicensingClient;
using Microsoft.Extensions.Hosting;
namespace CanKingService.Services;

/// <summary>
/// Interface for a licensing service.
/// </summary>
public interface ILicensingService
{
    /// <summary>
    /// Gets a list of available license files.
    /// </summary>
    IList<LicenseFile> LicenseFiles { get; }

    /// <summary>
    /// Occurs when the all licences are changed.
    /// </summary>
    event EventHandler? LicensesChanged;

    /// <summary>
    /// Activates a license key for a specific product and version.
    /// </summary>
    /// <param name="licenseKey">License key to activate.</param>
    /// <param name="productEan">The product EAN.</param>
    /// <param name="version">The product version.</param>
    /// <returns>The new license file. Null on failue.</returns>
    Task<LicenseFile?> ActivateAsync(string licenseKey, string productEan, string version);

    /// <summary>
    /// Checks for a valid license file for a specific product and version.
    /// </summary>
    /// <param name="productEan">The product EAN.</param>
    /// <param name="version">The product version.</param>
    /// <returns>A valid license file or null if nothing was found.</returns>
    Task<LicenseFile?> CheckLicenseAsync(string productEan, string version);

    /// <summary>
    /// Deactivates a product license.
    /// </summary>
    /// <param name="productEan">The product EAN.</param>
    /// <returns>True on successful deactivation.</returns>
    Task<bool> DeactivateAsync(string productEan);
}
