using System.Text.Json;
using CanKingService.Misc;

namespace Kvaser.CanKing.GrpcServer;

/// <summary>
/// Tells local clients that the service runs and where it listens. Written at start and saved
/// again every 30 s, so <see cref="Updated"/> shows that the service is alive.
/// </summary>
public sealed class CanKingServiceInfo
{
    /// <summary>Where the file is kept.</summary>
    public static string FileName => Path.Combine(ServiceDataFolders.Root, "service-info.json");

    /// <summary>Process id of the service.</summary>
    public int ProcessId { get; set; }

    /// <summary>The local endpoint: the Unix socket path, or the pipe name on Windows.</summary>
    public string? Endpoint { get; set; }

    /// <summary>The service's version.</summary>
    public string? Version { get; set; }

    /// <summary>When the service started (UTC).</summary>
    public DateTime Started { get; set; }

    /// <summary>When the file was last saved (UTC).</summary>
    public DateTime Updated { get; set; }

    /// <summary>Stamps <see cref="Updated"/> and writes the file.</summary>
    public void Save()
    {
        Updated = DateTime.UtcNow;
        Directory.CreateDirectory(Path.GetDirectoryName(FileName)!);
        File.WriteAllText(FileName, JsonSerializer.Serialize(this));
    }
}
