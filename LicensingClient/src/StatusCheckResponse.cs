/*
 * Holds the server's status-check JSON reply; only status_check "active" marks a license active.
 */
namespace LicensingClient;

internal sealed class StatusCheckResponse
{
    public bool success { get; set; }
    public Data data { get; set; }
    public string code { get; set; }
    public string error { get; set; }
    public string status_check { get; set; }
}
