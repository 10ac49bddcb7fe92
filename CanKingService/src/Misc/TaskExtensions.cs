using Microsoft.Extensions.Logging;

namespace CanKingService.Misc;

/// <summary>
/// Logs the failure of a task that nobody awaits.
/// </summary>
internal static class TaskExtensions
{
    public static void LogUnhandledExceptions(this Task task, ILogger logger)
    {
        // Only a faulted task is logged; a cancelled or completed task produces nothing. The log
        // call runs on the thread that completed the task.
        task.ContinueWith(
            t => logger.LogError(AppLogEvents.Error, t.Exception, "Unhandled exception in a background task: {message}", t.Exception?.GetBaseException().Message),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    public static void LogUnhandledExceptions(this ValueTask task, ILogger logger) => task.AsTask().LogUnhandledExceptions(logger);
}
