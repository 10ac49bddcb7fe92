/*
 * Wraps a license client built once from the configured server URL and exposes status checks,
 * activations and deactivations that pass client error text to the logger through a callback. If
 * creating the client fails, every operation returns null or false at once, without contacting the
 * server or raising LicensesChanged. Once a call reaches the client, LicensesChanged fires
 * whatever the result, so listeners can reread LicenseFiles.
 */
using LicensingClient;
using Microsoft.Extensions.Logging;

namespace CanKingService.Services;

/// <summary>
/// Application service for license operations.
/// </summary>
public class LicensingService : ILicensingService
{
  private readonly Microsoft.Extensions.Options.IOptions<CanKingServiceOptions> _options;
  private readonly Microsoft.Extensions.Logging.ILogger<LicensingService> _logger;
  private readonly LicenseClient? _client;

  public LicensingService(
    Microsoft.Extensions.Options.IOptions<CanKingServiceOptions> options,
    Microsoft.Extensions.Logging.ILogger<LicensingService> logger)
  {
    _options = options;
    _logger = logger;
    // A failed construction is logged rather than rethrown, so the service is still created, with
    // _client left null.
    try
    {
      _client = new LicenseClient(_options.Value.LicenseServerUrl) ?? throw new InvalidOperationException("Failed to create license client.");
    }
    catch (Exception ex)
    {
      _logger.LogError("{Message}", ex.Message);
      _client = null;
    }
  }

  public event EventHandler? LicensesChanged;

  /// <summary>
  /// Read through a static call on every access, so it works even when _client is null.
  /// </summary>
  public IList<LicenseFile> LicenseFiles => LicenseClient.GetAllLicenseFiles();

  public async Task<LicenseFile?> CheckLicenseAsync(string productEan, string version)
  {
    if (_client == null || string.IsNullOrWhiteSpace(productEan) || string.IsNullOrWhiteSpace(version))
    {
      return null;
    }

    var result = await _client.StatusCheckAsync(productEan, version, (err) => _logger.LogError("{err}", err));
    // Raised even when the result is null, so subscribers must handle unchanged license state.
    LicensesChanged?.Invoke(this, EventArgs.Empty);
    return result;
  }

  public async Task<LicenseFile?> ActivateAsync(string licenseKey, string productEan, string version)
  {
    if (_client == null || string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(productEan) || string.IsNullOrWhiteSpace(version))
    {
      return null;
    }

    var result = await _client.ActivateAsync(licenseKey, productEan, version, (err) => _logger.LogError("{err}", err));
    LicensesChanged?.Invoke(this, EventArgs.Empty);
    return result;
  }

  public async Task<bool> DeactivateAsync(string productEan)
  {
    if (_client == null || string.IsNullOrWhiteSpace(productEan))
    {
      return false;
    }

    var result = await _client.DeactivateAsync(productEan, (err) => _logger.LogError("{err}", err));
    LicensesChanged?.Invoke(this, EventArgs.Empty);
    return result;
  }
}
