namespace LicensingClient;

/// <summary>
/// Response for the <c>status_check</c> API action.
/// </summary>
internal sealed class StatusCheckResponse
{
    /// <summary>
    /// Property names are lowercase snake_case so they match the JSON keys when deserialized by
    /// name with System.Text.Json.
    /// </summary>
    public string? status_check { get; set; }
    public bool success { get; set; }
    public Data? data { get; set; }
    public string? code { get; set; }
    public string? error { get; set; }
}

/// <summary>
/// The <c>data</c> portion of the status_check response body.
/// Contains the resources array.
/// </summary>
internal sealed class Data
{
    public Resource[]? resources { get; set; }
}

/// <summary>
/// A single resource from the status_check response.
/// </summary>
internal sealed class Resource
{
    /// <summary>
    /// Expiry and grant times are kept as raw strings and left unparsed here.
    /// </summary>
    public string? access_expires { get; set; }
    public string? access_granted { get; set; }
    public string? product_title { get; set; }
}
