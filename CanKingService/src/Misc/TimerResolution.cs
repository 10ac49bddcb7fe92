using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace CanKingService.Misc;

/// <summary>
/// Raises the system timer resolution to 1 ms while a measurement runs. Only Windows has a
/// coarse default; elsewhere both calls do nothing.
/// </summary>
internal static class TimerResolution
{
    private const uint PeriodMs = 1;
    private static int _raised;

    public static void Raise(ILogger logger)
    {
        if (!OperatingSystem.IsWindows() || Interlocked.Exchange(ref _raised, 1) == 1)
        {
            return;
        }
        if (timeBeginPeriod(PeriodMs) != 0)
        {
            _raised = 0;
            logger.LogWarning(AppLogEvents.Warning, "Could not raise the timer resolution to {period} ms", PeriodMs);
        }
    }

    public static void Restore()
    {
        if (OperatingSystem.IsWindows() && Interlocked.Exchange(ref _raised, 0) == 1)
        {
            timeEndPeriod(PeriodMs);
        }
    }

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint period);

    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint period);
}
