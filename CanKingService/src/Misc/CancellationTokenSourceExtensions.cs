using System.Threading;

namespace CanKingService.Misc;

/// <summary>
/// Convenience helpers for dealing with <see cref="CancellationTokenSource"/> instances.
/// </summary>
internal static class CancellationTokenSourceExtensions
{
    /// <summary>
    /// Calls <see cref="CancellationTokenSource.Cancel()"/> if the source has not been
    /// disposed. A source may be disposed concurrently, so the method guards against
    /// the corresponding <see cref="ObjectDisposedException"/> when triggering.
    /// </summary>
    /// <param name="cancellationTokenSource">The source to cancel.</param>
    public static void TryCancel(this CancellationTokenSource cancellationTokenSource)
    {
        // The only failure swallowed is a source already disposed, in which case nothing is
        // cancelled; exceptions thrown by callbacks registered on the token still propagate.
        try
        {
            cancellationTokenSource.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
