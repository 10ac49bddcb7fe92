using CanKingService.Misc;

using Kvaser.CanLib;
using Kvaser.Sdk;

using Microsoft.Extensions.Logging;

namespace CanKingService.Services;

/// <summary>
/// Measures elapsed time with the Stopwatch clock only; there is no driver time domain, so Handle
/// is always null.
/// </summary>
public sealed class TimestampService : ITimestampService
{
    private long _startTimestamp;

    public object? Handle => null;
    /// <summary>Seconds elapsed since last call to the <see cref="Reset"/> method.</summary>
    /// <remarks>The <see cref="Reset"/> method must be called before accessing this value.</remarks>
    public double ElapsedSeconds => System.Diagnostics.Stopwatch.GetElapsedTime(_startTimestamp).TotalSeconds;


    /// <summary>Milliseconds elapsed since last call to the <see cref="Reset"/> method.</summary>
    /// <remarks>The <see cref="Reset"/> method must be called before accessing this value.</remarks>
    public double ElapsedMilliseconds => System.Diagnostics.Stopwatch.GetElapsedTime(_startTimestamp).TotalMilliseconds;


    /// <summary>Microseconds elapsed since last call to the <see cref="Reset"/> method.</summary>
    /// <remarks>The <see cref="Reset"/> method must be called before accessing this value.</remarks>
    public double ElapsedMicroseconds => System.Diagnostics.Stopwatch.GetElapsedTime(_startTimestamp).TotalMicroseconds;

    public void Reset()
    {
        // Until Reset runs, _startTimestamp is zero, so the elapsed values count from the
        // Stopwatch epoch rather than from any meaningful start.
        _startTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
    }
}

/// <summary>
/// Measures elapsed time with the Stopwatch clock and also keeps a CANlib time domain whose clock
/// Reset restarts together with the local start point.
/// </summary>
public sealed class CanlibTimestampService : ITimestampService, IDisposable
{
    private readonly ILogger<CanlibTimestampService> _logger;
    private readonly KvaserSdkDllLoadExceptionService _dllLoadExceptionService;

    private object? _timeDomain;
    private long _startTimestamp;


    public CanlibTimestampService(ILogger<CanlibTimestampService> logger, KvaserSdkDllLoadExceptionService dllLoadExceptionService)
    {
        _logger = logger;
        _dllLoadExceptionService = dllLoadExceptionService;

        // A missing CANlib DLL must not stop construction; the service then works as a plain
        // Stopwatch timer with a null Handle.
        try
        {
            Canlib.canInitializeLibrary();

            // If creation reports an error, only a warning is logged and whatever the out
            // parameter holds stays in _timeDomain.
            Canlib.canStatus status = Canlib.kvTimeDomainCreate(out _timeDomain);
            if (status.HasError(null, "kvTimeDomainCreate", null, out string? errorMessage))
            {
                _logger.LogWarning(AppLogEvents.Warning, "{error}", errorMessage);
            }
        }
        catch (DllNotFoundException ex)
        {
            // Set explicitly because the exception may come from canInitializeLibrary before the
            // out parameter was ever assigned.
            _timeDomain = null;
            _dllLoadExceptionService.LogDllNotFoundException(ex);
        }
    }

    /// <summary>
    /// Null when the DLL could not be loaded or after Dispose; callers must handle both.
    /// </summary>
    public object? Handle => _timeDomain;

    /// <summary>Seconds elapsed since last call to the <see cref="Reset"/> method.</summary>
    /// <remarks>The <see cref="Reset"/> method must be called before accessing this value.</remarks>
    public double ElapsedSeconds => System.Diagnostics.Stopwatch.GetElapsedTime(_startTimestamp).TotalSeconds;


    /// <summary>Milliseconds elapsed since last call to the <see cref="Reset"/> method.</summary>
    /// <remarks>The <see cref="Reset"/> method must be called before accessing this value.</remarks>
    public double ElapsedMilliseconds => System.Diagnostics.Stopwatch.GetElapsedTime(_startTimestamp).TotalMilliseconds;


    /// <summary>Microseconds elapsed since last call to the <see cref="Reset"/> method.</summary>
    /// <remarks>The <see cref="Reset"/> method must be called before accessing this value.</remarks>
    public double ElapsedMicroseconds => System.Diagnostics.Stopwatch.GetElapsedTime(_startTimestamp).TotalMicroseconds;

    public void Reset()
    {
        // The local start point is taken before the domain reset, so both clocks restart at nearly
        // the same moment.
        _startTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();

        if (_timeDomain is not null)
        {
            Canlib.canStatus status = Canlib.kvTimeDomainResetTime(_timeDomain);
            if (status.HasError(null, "kvTimeDomainResetTime", null, out string? errorMessage))
            {
                // A failed domain reset is only logged; the local elapsed values are still reset.
                _logger.LogError(AppLogEvents.Error, "{error}", errorMessage);
            }
        }
    }

    #region IDisposable

    private bool _disposedValue;

    /// <summary>
    /// Deleting the domain only when disposing explicitly; nulling it makes a second Dispose and
    /// later Reset calls skip the native handle.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                if (_timeDomain is not null)
                {
                    Canlib.kvTimeDomainDelete(_timeDomain);
                    _timeDomain = null;
                }
            }

            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
