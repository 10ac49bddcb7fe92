/*
 * Turns a DllNotFoundException into a localized log entry. It sorts the failure into either the
 * database, conversion and memorator libraries group or the CANlib group by matching the
 * exception's Source text. The first report in each group within a five-minute window is raised as
 * critical, and repeats are raised as errors.
 */
namespace CanKingService.Services;

using System;
using Microsoft.Extensions.Logging;

/// <summary>
/// Logs a failure to load the Kvaser SDK DLLs.
/// </summary>
public sealed class KvaserSdkDllLoadExceptionService {
    private readonly ILogger<KvaserSdkDllLoadExceptionService> _logger;
    private readonly StringsService _stringsService;
    /// <summary>
    /// The two groups have separate timestamps, so their throttling is independent. Starting at
    /// MinValue makes the first failure in each group critical.
    /// </summary>
    private DateTime _lastCanlibWarning = DateTime.MinValue;
    private DateTime _lastSdkWarning = DateTime.MinValue;

    public KvaserSdkDllLoadExceptionService(ILogger<KvaserSdkDllLoadExceptionService> logger, StringsService stringsService)
    {
        _logger = logger;
        _stringsService = stringsService;
    }

    /// <summary>
    /// Logs a missing SDK DLL as critical at most once per five minutes and
    /// as an error otherwise; always returns false.
    /// </summary>
    public bool LogDllNotFoundException(DllNotFoundException e)
    {
        // If Source is null, or matches none of the names, nothing is logged.
        if (e.Source?.Contains("kvadblib", StringComparison.OrdinalIgnoreCase) == true ||
            e.Source?.Contains("kvlclib", StringComparison.OrdinalIgnoreCase) == true ||
            e.Source?.Contains("kvmlib", StringComparison.OrdinalIgnoreCase) == true)
        {
            // For example, a critical entry at 10:00 makes a failure at 10:03 an error, and one at
            // 10:06 critical again. The timestamp only moves when a critical entry is written.
            if (DateTime.Now - _lastSdkWarning > TimeSpan.FromMinutes(5))
            {
                _logger.LogCritical("{message}", _stringsService["FailedLoadKvaserSdk"]);
                _lastSdkWarning = DateTime.Now;
            }
            else
            {
                _logger.LogError("{message}", _stringsService["FailedLoadKvaserSdk"]);
            }
        }
        else if (e.Source?.Contains("canlib", StringComparison.OrdinalIgnoreCase) == true)
        {
            if (DateTime.Now - _lastCanlibWarning > TimeSpan.FromMinutes(5))
            {
                _logger.LogCritical("{message}", _stringsService["FailedLoadCanlib"]);
                _lastCanlibWarning = DateTime.Now;
            }
            else
            {
                _logger.LogError("{message}", _stringsService["FailedLoadCanlib"]);
            }
        }

        return false;
    }
}
