using System.Diagnostics;

namespace CanKingService.Misc;

/// <summary>
/// Timers that run their callback on a dedicated thread, sleeping until shortly before the due
/// time and spinning the rest, so callbacks fire with sub-millisecond precision.
/// </summary>
public static class HighPerformanceTimer
{
    private static readonly TimeSpan SpinThreshold = TimeSpan.FromMilliseconds(2);

    /// <summary>
    /// Calls <paramref name="callback"/> once after <paramref name="delay"/>. Disposing the
    /// result before then cancels it.
    /// </summary>
    public static IDisposable StartOneShotTimer(Action callback, TimeSpan delay) =>
        StartVariableTimer(() =>
        {
            callback();
            return Timeout.InfiniteTimeSpan;
        }, delay);

    /// <summary>
    /// Calls <paramref name="callback"/> after <paramref name="firstDelay"/>, then again after
    /// each delay it returns, counted from its return, until the result is disposed or a
    /// negative delay is returned.
    /// </summary>
    public static IDisposable StartVariableTimer(Func<TimeSpan> callback, TimeSpan firstDelay)
    {
        var cts = new CancellationTokenSource();
        var thread = new Thread(() => Run(callback, firstDelay, cts.Token))
        {
            IsBackground = true,
            Priority = ThreadPriority.AboveNormal,
            Name = nameof(HighPerformanceTimer),
        };
        thread.Start();
        return new Stopper(cts);
    }

    /// <summary>
    /// Blocks until <paramref name="stopwatch"/> reaches <paramref name="dueSinceStart"/> or the
    /// token is cancelled.
    /// </summary>
    public static void WaitUntil(Stopwatch stopwatch, TimeSpan dueSinceStart, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var remaining = dueSinceStart - stopwatch.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                return;
            }
            if (remaining > SpinThreshold)
            {
                cancellationToken.WaitHandle.WaitOne(remaining - SpinThreshold);
            }
            else
            {
                Thread.SpinWait(100);
            }
        }
    }

    private static void Run(Func<TimeSpan> callback, TimeSpan firstDelay, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var due = firstDelay;
        while (true)
        {
            WaitUntil(stopwatch, due, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            TimeSpan next;
            try
            {
                next = callback();
            }
            catch (Exception e)
            {
                // An exception on this thread would end the process; the timer stops instead.
                Trace.TraceError($"{nameof(HighPerformanceTimer)} callback failed: {e}");
                return;
            }
            if (next < TimeSpan.Zero)
            {
                return;
            }
            due = stopwatch.Elapsed + next;
        }
    }

    private sealed class Stopper(CancellationTokenSource cts) : IDisposable
    {
        public void Dispose() => cts.Cancel();
    }
}
