/*
 * Holds the server's JSON reply to an activation request, read by the HTTP adapter.
 */
namespace LicensingClient;

internal sealed class ActivateResponse
{
    public bool activated { get; set; }
    public bool success { get; set; }
    public Data data { get; set; }
    public string code { get; set; }
    public string error { get; set; }
}
