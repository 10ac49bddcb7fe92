/*
 * Runs once at host startup in the background. It walks the installed extensions, requests each
 * one's information, and logs how many were processed and how long it took. Any failure is logged
 * as a warning instead of ending the service.
 */
namespace CanKingService.Services;

using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public sealed class ExtensionVerificationWarmupService : BackgroundService {
    private ILogger<ExtensionVerificationWarmupService> _logger;
    private ExtensionService _extensionService;

    public ExtensionVerificationWarmupService(ILogger<ExtensionVerificationWarmupService> logger, ExtensionService extensionService) {
        _logger = logger;
        _extensionService = extensionService;
    }

    /// <summary>
    /// Task.Run moves the synchronous loop off the startup path so ExecuteAsync returns at once.
    /// Passing CancellationToken.None means the task still starts if a stop is already pending; the
    /// loop checks stoppingToken itself.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.Run(() => WarmUp(stoppingToken), CancellationToken.None);

    private void WarmUp(CancellationToken stoppingToken) {
        try {
            Stopwatch stopwatch = Stopwatch.StartNew();
            int count = 0;
            foreach (string extensionName in this._extensionService.GetInstalledExtensions()) {
                // Returning here skips the summary log, so a stopped warm-up leaves no count.
                if (stoppingToken.IsCancellationRequested) {
                    return;
                }
                this._extensionService.GetExtensionInformation(extensionName, false, true, true);
                count++;
            }
            _logger.LogInformation("Verified {Count} installed extensions in {ElapsedMs} ms", count, stopwatch.ElapsedMilliseconds);
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Verifying the installed extensions at startup failed");
        }
    }
}
