using CanKingService.DataAnalysis;

namespace CanKingService;

/// <summary>
/// Service settings, bound from the <c>CanKingServiceOptions</c> configuration section.
/// </summary>
public sealed class CanKingServiceOptions
{
    /// <summary>The configuration section the options bind from.</summary>
    public const string SectionName = "CanKingServiceOptions";

    /// <summary>Unix socket path of the local endpoint (Linux).</summary>
    public string SocketPath { get; set; } = "/tmp/canking/canking.sock";

    /// <summary>Named pipe of the local endpoint (Windows).</summary>
    public string PipeName { get; set; } = "canking";

    /// <summary>API key remote callers must send; <c>CANKING_REMOTE_API_KEY</c> wins when set.</summary>
    public string? RemoteApiKey { get; set; }

    /// <summary>Delay between device refreshes in milliseconds.</summary>
    public int RefreshRate { get; set; } = 1000;

    /// <summary>Refresh devices by polling instead of USB notifications.</summary>
    public bool DetectDevicesByPolling { get; set; } = true;

    /// <summary>Minutes after which an idle analysis session is closed.</summary>
    public double IdleAnalysisSessionTimeoutMinutes { get; set; } = 30;

    /// <summary>Root folder for file access; null uses the default shared-files folder.</summary>
    public string? FileAccessRootPath { get; set; }

    /// <summary>Base URL of the licence server (https).</summary>
    public string LicenseServerUrl { get; set; } = "https://localhost:1/";

    /// <summary>Maximum number of frames an analysis session keeps in memory.</summary>
    public int AnalysisCacheMaxFrames { get; set; } = AnalysisCacheOptions.DefaultMaxFrames;

    /// <summary>Prefetch frames in the background for analysis sessions.</summary>
    public bool EnableAnalysisCachePrefetch { get; set; } = true;

    /// <summary>Build the signal summary index for analysis sessions.</summary>
    public bool EnableAnalysisSignalSummary { get; set; } = true;

    /// <summary>Number of summary buckets per signal series.</summary>
    public int AnalysisSignalSummaryBuckets { get; set; } = AnalysisCacheOptions.DefaultSignalSummaryBuckets;

    /// <summary>Maximum number of signal series in the summary; 0 derives it from memory.</summary>
    public int MaxAnalysisSignalSummarySeries { get; set; }

    /// <summary>Rescan the log file when building signal envelopes.</summary>
    public bool EnableAnalysisEnvelopeFileRescan { get; set; }
}
