/*
 * Holds the server's JSON reply to a deactivation request for the HTTP adapter.
 */
namespace LicensingClient;

internal sealed class DeactivateResponse
{
    public bool deactivated { get; set; }
    public bool success { get; set; }
    public string code { get; set; }
    public string error {  get; set; }
}
