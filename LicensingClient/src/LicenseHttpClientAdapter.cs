/*
 * Talks to the license server with HTTPS GET requests and turns its JSON replies into LicenseFile
 * objects or a boolean. Each operation builds a query string with BuildRequestUri, adds version
 * and instance name where needed, and sends it through one HttpClient shared by all instances. It
 * maps the reply fields, including Unix-second timestamps, onto a new LicenseFile. Bad status
 * codes, unsuccessful replies and exceptions are all reported through the optional logger and
 * returned as null or false, never thrown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Text.Encodings.Web;

namespace LicensingClient;

public sealed class LicenseHttpClientAdapter : ILicenseClientAdapter
{
    #region Public Methods

    public LicenseHttpClientAdapter(string baseUrl)
    {
        // Only https URLs are accepted; a missing trailing slash is added so the query string
        // follows the path directly, e.g. a base ending in "api" becomes "api/".
        if (!baseUrl.StartsWith("https://"))
        {
            throw new ArgumentException($"The base URL must start with https://, current value: '{baseUrl}'", nameof(baseUrl));
        }
        _baseUrl = baseUrl;
        if (!_baseUrl.EndsWith("/"))
        {
            _baseUrl += "/";
        }
    }

    public async Task<LicenseFile?> ActivateAsync(
        string licenseKey,
        string productEan,
        string version,
        string instanceId,
        string instanceName,
        Action<string>? errorLogger = null)
    {
        try
        {
            // BuildRequestUri already opens the query, so extra parameters are joined with "&";
            // each value is URL-encoded so keys or machine names with spaces or "&" cannot break
            // the query.
            var requestUri = $"{BuildRequestUri("activate", licenseKey, productEan, instanceId)}" +
                $"&version={UrlEncoder.Default.Encode(version)}" +
                $"&object={UrlEncoder.Default.Encode(instanceName)}";
            var response = await _client.GetAsync(requestUri);
            if (!response.IsSuccessStatusCode)
            {
                errorLogger?.Invoke("License server error: " + response.ReasonPhrase);
                return null;
            }
            var activateResponse = await response.Content.ReadFromJsonAsync<ActivateResponse>();
            // A license is built only when the reply reports both success and activated; a
            // successful reply with activated false logs the server's error text instead.
            if (activateResponse != null && activateResponse.success)
            {
                if (activateResponse.activated)
                {
                    // Dates come from the first resource's Unix-second fields, reduced to the UTC
                    // date. A missing resource, unparseable text or 0 falls back to today for
                    // activation and DateTime.MaxValue.Date for expiry, so e.g. access_expires "0"
                    // yields a license that IsValid never treats as expired. A missing product
                    // title gives an empty name, which fails IsValid. A number outside the range
                    // FromUnixTimeSeconds accepts throws and ends in the catch below as null.
                    return new LicenseFile
                    {
                        Active = activateResponse.activated,
                        LicenseKey = licenseKey,
                        ProductEan = productEan,
                        ProductName = activateResponse.data?.resources?.Length > 0 ? activateResponse.data.resources[0].product_title ?? string.Empty : string.Empty,
                        ProductVersion = version,
                        InstanceId = instanceId,
                        InstanceName = instanceName,
                        ActivationDate = activateResponse.data?.resources?.Length > 0 && long.TryParse(activateResponse.data.resources[0].access_granted, out long activationDate) && activationDate != 0 ? DateTimeOffset.FromUnixTimeSeconds(activationDate).Date : DateTime.UtcNow.Date,
                        ExpirationDate = activateResponse.data?.resources?.Length > 0 && long.TryParse(activateResponse.data.resources[0].access_expires, out long expirationDate) && expirationDate != 0 ? DateTimeOffset.FromUnixTimeSeconds(expirationDate).Date : DateTime.MaxValue.Date,
                        LastStatusCheckDate = DateTime.UtcNow.Date
                    };
                }
                else
                {
                    errorLogger?.Invoke(activateResponse.error ?? "Unknown license server error");
                }
            }
            else
            {
                errorLogger?.Invoke(activateResponse?.error ?? "Unknown license server error");
            }
            return null;
        }
        catch (Exception ex)
        {
            errorLogger?.Invoke("License activation failed with exception: " + ex.Message);
            return null;
        }
    }

    public async Task<bool> DeactivateAsync(string licenseKey, string productEan, string instanceId, Action<string>? errorLogger = null)
    {
        try
        {
            var requestUri = BuildRequestUri("deactivate", licenseKey, productEan, instanceId)!;
            var response = await _client.GetAsync(requestUri);
            if (!response.IsSuccessStatusCode)
            {
                errorLogger?.Invoke("License server error: " + response.ReasonPhrase);
                return false;
            }
            var deactivateResponse = await response.Content.ReadFromJsonAsync<DeactivateResponse>();
            // Only a successful reply passes on the server's deactivated flag; any other reply is
            // logged and counts as not deactivated, so the caller keeps its local file.
            if (deactivateResponse != null && deactivateResponse.success)
            {
                return deactivateResponse.deactivated;
            }
            else
            {
                errorLogger?.Invoke(deactivateResponse?.error ?? "Unknown license server error");
                return false;
            }
        }
        catch (Exception ex)
        {
            errorLogger?.Invoke("License deactivation failed with exception: " + ex.Message);
            return false;
        }
    }

    public async Task<LicenseFile?> StatusCheckAsync(
        string licenseKey,
        string productEan,
        string version,
        string instanceId,
        string instanceName,
        Action<string>? errorLogger = null)
    {
        try
        {
            var requestUri = $"{BuildRequestUri("status", licenseKey, productEan, instanceId)}&version={UrlEncoder.Default.Encode(version)}";
            var response = await _client.GetAsync(requestUri);
            if (!response.IsSuccessStatusCode)
            {
                errorLogger?.Invoke("License server error: " + response.ReasonPhrase);
                return null;
            }
            var statusResponse = await response.Content.ReadFromJsonAsync<StatusCheckResponse>();
            // Unlike activation, a successful reply yields a license; Active is true only when
            // status_check equals "active", so an inactive license still comes back non-null.
            if (statusResponse != null && statusResponse.success)
            {
                return new LicenseFile
                {
                    Active = statusResponse.status_check == "active",
                    LicenseKey = licenseKey,
                    ProductEan = productEan,
                    ProductName = statusResponse.data?.resources?.Length > 0 ? statusResponse.data.resources[0].product_title ?? string.Empty : string.Empty,
                    ProductVersion = version,
                    InstanceId = instanceId,
                    InstanceName = instanceName,
                    ActivationDate = statusResponse.data?.resources?.Length > 0 && long.TryParse(statusResponse.data.resources[0].access_granted, out long activationDate) && activationDate != 0 ? DateTimeOffset.FromUnixTimeSeconds(activationDate).Date : DateTime.UtcNow.Date,
                    ExpirationDate = statusResponse.data?.resources?.Length > 0 && long.TryParse(statusResponse.data.resources[0].access_expires, out long expirationDate) && expirationDate != 0 ? DateTimeOffset.FromUnixTimeSeconds(expirationDate).Date : DateTime.MaxValue.Date,
                    LastStatusCheckDate = DateTime.UtcNow.Date
                };
            }
            else
            {
                errorLogger?.Invoke(statusResponse?.error ?? "Unknown license server error");
                return null;
            }
        }
        catch (Exception ex)
        {
            errorLogger?.Invoke("License status check failed with exception: " + ex.Message);
            return null;
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Builds the shared prefix: base URL, the fixed API selector, the action name and the
    /// URL-encoded key, product and instance. Callers append further parameters with "&amp;".
    /// </summary>
    private string? BuildRequestUri(string action, string licenseKey, string productEan, string instanceId)
    {
        return $"{_baseUrl}" +
            $"?wc-api=wc-am-api" +
            $"&wc_am_action={action}" +
            $"&license_key={UrlEncoder.Default.Encode(licenseKey)}" +
            $"&product_id={UrlEncoder.Default.Encode(productEan)}" +
            $"&instance={UrlEncoder.Default.Encode(instanceId)}";
    }

    #endregion

    #region Private Fields

    private readonly string _baseUrl;
    /// <summary>
    /// One static client serves all adapter instances, so connections are pooled across calls
    /// rather than opened per request.
    /// </summary>
    static readonly HttpClient _client = new();

    #endregion
}
