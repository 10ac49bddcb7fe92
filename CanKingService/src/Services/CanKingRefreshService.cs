/*
 * Keeps the device list and the service info file current from a hosted background loop. When
 * DetectDevicesByPolling is set, devices are refreshed on every loop pass. Otherwise USB connect
 * and disconnect events re-arm a one-shot 500 ms timer, so a burst of events produces a single
 * refresh. Device refreshes are skipped while a measurement is started; this state is tracked
 * through the measurement manager's IsStarted property change. Every 30 seconds the loop reads the
 * service info file and saves it back, and an unexpected loop error is logged and ends the
 * process.
 */
using CanKingService.Misc;
using Kvaser.CanKing.GrpcServer;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace CanKingService.Services;

public sealed class CanKingRefreshService : BackgroundService
{
    private readonly ILogger<CanKingRefreshService> _logger;
    private readonly IOptions<CanKingServiceOptions> _options;
    private readonly DeviceManager _deviceManager;
    private readonly MeasurementManager _measurementManager;
    private readonly ILicensingService _licensingService;
    private readonly UsbMonitor? _usbMonitor;
    /// <summary>
    /// Both due time and period start as infinite, so the timer never fires until ScheduleRefresh
    /// arms it. It is null in polling mode.
    /// </summary>
    private readonly Timer? _debounceTimer;
    private const int DebounceDelayMs = 500;
    /// <summary>
    /// Mirrors the measurement manager's IsStarted flag. While it is true, RefreshDevices leaves
    /// the device manager alone on both the timer path and the polling path.
    /// </summary>
    private bool _disabled;

    public CanKingRefreshService(
        ILoggerFactory loggerFactory,
        IOptions<CanKingServiceOptions> options,
        DeviceManager deviceManager,
        MeasurementManager measurementManager,
        ILicensingService licensingService)
    {
        _logger = loggerFactory.CreateLogger<CanKingRefreshService>();
        _options = options;
        _deviceManager = deviceManager;
        _measurementManager = measurementManager;
        _licensingService = licensingService;

        if (!_options.Value.DetectDevicesByPolling)
        {
            _logger.LogDebug("Creating USB Monitor");
            _usbMonitor = new UsbMonitor(loggerFactory.CreateLogger<UsbMonitor>());
            // The callback runs on a thread-pool thread, separate from the ExecuteAsync loop.
            _debounceTimer = new Timer(_ => RefreshDevices(), null, Timeout.Infinite, Timeout.Infinite);
            _usbMonitor.DeviceConnected += UsbMonitor_DeviceConnected;
            _usbMonitor.DeviceDisconnected += UsbMonitor_DeviceDisconnected;
            _usbMonitor.Start();
        }
    }

    private void UsbMonitor_DeviceDisconnected(object? sender, UsbDeviceEventArgs e)
    {
        ScheduleRefresh();
    }

    private void UsbMonitor_DeviceConnected(object? sender, UsbDeviceEventArgs e)
    {
        ScheduleRefresh();
    }

    private void ScheduleRefresh()
    {
        // Each call pushes the single firing 500 ms past the latest event. For example, events at
        // 0 ms and 300 ms give one refresh at about 800 ms. In polling mode the timer is null and
        // nothing happens.
        _debounceTimer?.Change(DebounceDelayMs, Timeout.Infinite);
    }

    private void MeasurementManager_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsStarted")
        {
            _disabled = _measurementManager.IsStarted;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            Stopwatch serviceInfoRefreshTime = Stopwatch.StartNew();
            // Subscribed here rather than in the constructor, and removed in the finally block
            // once the loop ends for any reason.
            _measurementManager.PropertyChanged += MeasurementManager_PropertyChanged;
            while (!stoppingToken.IsCancellationRequested)
            {
                if (_options.Value.DetectDevicesByPolling)
                {
                    RefreshDevices();
                }

                // This fixed 30 s interval is independent of RefreshRate, so the first rewrite
                // happens only after 30 s of running.
                if (serviceInfoRefreshTime.ElapsedMilliseconds >= 30000)
                {
                    RefreshServiceInfoFile();
                    serviceInfoRefreshTime.Restart();
                }

                // Cancellation during the delay throws OperationCanceledException, which the first
                // catch swallows so shutdown is quiet.
                await Task.Delay(_options.Value.RefreshRate, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is OperationCanceledException))
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(AppLogEvents.Error, ex, "{Message}", ex.Message);
            // Unlike refresh errors, which are only logged, a failure of the loop itself
            // terminates the whole process with exit code 1.
            Environment.Exit(1);
        }
        finally
        {
            _measurementManager.PropertyChanged -= MeasurementManager_PropertyChanged;
        }
    }

    private void RefreshDevices()
    {
        try
        {
            if (!_disabled)
            {
                _deviceManager.Refresh();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(AppLogEvents.Error, ex, "{Message}", ex.Message);
        }
    }

    private void RefreshServiceInfoFile()
    {
        try
        {
            if (File.Exists(CanKingServiceInfo.FileName))
            {
                // A JSON literal null gives a null object and nothing is saved. Malformed JSON
                // throws and is only logged.
                string json = File.ReadAllText(CanKingServiceInfo.FileName) ?? string.Empty;
                CanKingServiceInfo? serviceInfo = JsonSerializer.Deserialize<CanKingServiceInfo>(json);
                serviceInfo?.Save();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(AppLogEvents.Error, ex, "{Message}", ex.Message);
        }
    }

    public override void Dispose()
    {
        // The debounce timer and monitor are disposed after the base class, and only when they
        // were created in non-polling mode.
        base.Dispose();
        _debounceTimer?.Dispose();
        _usbMonitor?.Dispose();
    }
}
