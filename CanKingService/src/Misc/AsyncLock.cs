using System.Runtime.CompilerServices;

namespace CanKingService.Misc;

/// <summary>
/// A reentrant lock: the same async flow may take it again without deadlocking, and only the
/// outermost release frees the semaphore.
/// </summary>
public sealed class AsyncLock
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly AsyncLocal<int> _recursionDepth = new();
    // A flow started while the lock was held inherits its depth, so the depth counts only while
    // the flow's token is still the holder's.
    private readonly AsyncLocal<object?> _flowToken = new();
    private volatile object? _holderToken;

    private bool HeldByThisFlow => _recursionDepth.Value > 0 && _flowToken.Value == _holderToken;

    public IDisposable Lock()
    {
        // The depth lives in an AsyncLocal, so only the flow that took the lock (and flows started
        // from it while it is held) sees a nonzero depth here.
        if (HeldByThisFlow)
        {
            _recursionDepth.Value++;
            return new Releaser(this, ownsSemaphore: false);
        }

        // Blocks the calling thread; mixing this with LockAsync works because both share the one
        // semaphore.
        _semaphore.Wait();
        _recursionDepth.Value = 1;
        _flowToken.Value = _holderToken = new object();
        return new Releaser(this, ownsSemaphore: true);
    }

    /// <summary>
    /// Acquires the lock asynchronously. Reentrancy is tracked per async flow through
    /// an <see cref="AsyncLocal{T}"/>, so the lock may be held across awaits.
    /// </summary>
    public LockAwaitable LockAsync()
    {
        return new LockAwaitable(this);
    }

    public readonly struct LockAwaitable
    {
        private readonly AsyncLock _asyncLock;

        internal LockAwaitable(AsyncLock asyncLock)
        {
            _asyncLock = asyncLock;
        }

        public LockAwaiter GetAwaiter()
        {
            return new LockAwaiter(_asyncLock);
        }
    }

    public readonly struct LockAwaiter : ICriticalNotifyCompletion
    {
        private readonly AsyncLock _asyncLock;
        private readonly bool _reentrant;
        private readonly ConfiguredTaskAwaitable.ConfiguredTaskAwaiter _semaphoreAwaiter;

        internal LockAwaiter(AsyncLock asyncLock)
        {
            _asyncLock = asyncLock;
            // Reentrancy is decided when the awaiter is created, not when it completes.
            _reentrant = asyncLock.HeldByThisFlow;
            // ConfigureAwait(false) lets the continuation run on any thread; the lock is tied to
            // the async flow, not to a thread.
            _semaphoreAwaiter = _reentrant ? default : asyncLock._semaphore.WaitAsync().ConfigureAwait(false).GetAwaiter();
        }

        public bool IsCompleted => _reentrant || _semaphoreAwaiter.IsCompleted;

        /// <summary>
        /// Never called for a reentrant acquire, because IsCompleted is already true and the
        /// default awaiter is skipped.
        /// </summary>
        public void OnCompleted(Action continuation) => _semaphoreAwaiter.OnCompleted(continuation);
        public void UnsafeOnCompleted(Action continuation) => _semaphoreAwaiter.UnsafeOnCompleted(continuation);

        public IDisposable GetResult()
        {
            if (_reentrant)
            {
                _asyncLock._recursionDepth.Value++;
                return new Releaser(_asyncLock, ownsSemaphore: false);
            }

            _semaphoreAwaiter.GetResult();
            // Set after the wait completes, inside the awaiting flow, so the AsyncLocal change is
            // visible to the code after the await.
            _asyncLock._recursionDepth.Value = 1;
            _asyncLock._flowToken.Value = _asyncLock._holderToken = new object();
            return new Releaser(_asyncLock, ownsSemaphore: true);
        }
    }

    private sealed class Releaser(AsyncLock lockToRelease, bool ownsSemaphore) : IDisposable
    {
        private readonly AsyncLock _lockToRelease = lockToRelease;
        private readonly bool _ownsSemaphore = ownsSemaphore;
        private bool _disposed;

        public void Dispose()
        {
            // A second Dispose of the same releaser is ignored, so the depth and the semaphore
            // count cannot be released twice.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_ownsSemaphore)
            {
                // The outermost releaser sets the depth back to zero, whatever it was, before
                // freeing the semaphore for other flows.
                _lockToRelease._recursionDepth.Value = 0;
                _lockToRelease._holderToken = null;
                _lockToRelease._semaphore.Release();
            }
            else
            {
                _lockToRelease._recursionDepth.Value--;
            }
        }
    }
}
