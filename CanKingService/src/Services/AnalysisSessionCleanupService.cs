/*
 * Runs a hosted background loop that asks the data analysis manager to close sessions idle longer
 * than a configured number of minutes, once a minute. Cancellation ends the loop quietly; any
 * other failure is logged and ends the whole process with exit code 1.
 */
using CanKingService.Misc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CanKingService.Services
{
    /// <summary>
    /// Background service that periodically closes idle analysis sessions.
    /// </summary>
    public sealed class AnalysisSessionCleanupService : BackgroundService
    {
        private readonly ILogger<AnalysisSessionCleanupService> _logger;
        private readonly IOptions<CanKingServiceOptions> _options;
        private readonly DataAnalysisManager _dataAnalysisManager;

        /// <summary>
        /// Sweep period, separate from the idle timeout, so a session can stay open for about one
        /// interval past its timeout.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(60);

        public AnalysisSessionCleanupService(
            ILoggerFactory loggerFactory,
            IOptions<CanKingServiceOptions> options,
            DataAnalysisManager dataAnalysisManager)
        {
            _logger = loggerFactory.CreateLogger<AnalysisSessionCleanupService>();
            _options = options;
            _dataAnalysisManager = dataAnalysisManager;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    // Converts the configured minutes on each pass; for example, 30 gives a
                    // 30-minute idle limit.
                    TimeSpan timeout = TimeSpan.FromMinutes(_options.Value.IdleAnalysisSessionTimeoutMinutes);
                    // The sweep runs before the first delay, so idle sessions are checked as soon
                    // as the service starts.
                    await _dataAnalysisManager.CloseIdleSessionsAsync(timeout).ConfigureAwait(false);
                    // Passing stoppingToken lets shutdown cut the wait short by throwing
                    // OperationCanceledException, which the handlers below treat as a normal stop.
                    await Task.Delay(CheckInterval, stoppingToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Service is shutting down normally.
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is OperationCanceledException))
            {
                // Service is shutting down normally.
            }
            catch (Exception ex)
            {
                _logger.LogError(AppLogEvents.Error, ex, "{Message}", ex.Message);
                // Ending the process with a non-zero code stops the host from running on without
                // idle-session cleanup.
                Environment.Exit(1);
            }
        }
    }
}
