/*
 * Gives the service a private, watched copy of a file that a caller asked for. The constructor
 * copies the file, reading it as the resolved caller, into a fresh directory under the temp path,
 * and callers use FilePath from then on. The one exception is a privileged caller whose file
 * already lies under the temp path: that file is used in place. While watching, a background
 * watcher relays changes and deletions of the original: a change is copied over FilePath and
 * raises FileChanged, and a deletion removes the copy and raises FileDeleted. Stopping records a
 * snapshot. On restart, a one-off reconciliation compares that snapshot against the original to
 * catch anything missed while no watcher ran.
 */
namespace CanKingService.Misc;

using Microsoft.Extensions.Logging;

public sealed class FileHandle : IDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// A unique directory for each handle, so two handles for files with the same name never share
    /// a copy. It is only created when a copy is actually made.
    /// </summary>
    private readonly string _tempDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly string _originalFilePath;
    private readonly FileAccessCaller _caller;
    private readonly string? _tempFilePath;
    /// <summary>
    /// Guards _watchCts and _stateWhenWatchingStopped, which are touched by StartWatching,
    /// StopWatching and the reconciliation task.
    /// </summary>
    private readonly Lock _watchLock = new();

    private CancellationTokenSource? _watchCts;
    /// <summary>
    /// Set when watching stops, or at construction without watching. The next reconciliation reads
    /// it once and then clears it.
    /// </summary>
    private FileStateSnapshot? _stateWhenWatchingStopped;
    private bool _disposedValue;

    /// <param name="filePath">
    /// <see cref="FileInfo.FullName"/>.
    /// </param>
    public FileHandle(string filePath, ILogger logger, bool watchFile = true, CancellationToken cancellationToken = default, IProgress<FileCopyProgress>? copyProgress = null)
    {
        _logger = logger;
        _originalFilePath = filePath;
        _caller = FileSystemHelper.ResolveCaller(null);
        _tempFilePath = null;

        // The prefix test is ordinal even on Windows. A plain local user or a remote caller always
        // gets a copy, even for a file under the temp path.
        var alreadyInTemp = _caller.Kind == FileAccessCallerKind.LocalPrivileged
            && Path.GetFullPath(filePath).StartsWith(Path.GetTempPath(), StringComparison.Ordinal);

        if (!alreadyInTemp)
        {
            Directory.CreateDirectory(_tempDirectory);
            _tempFilePath = Path.Combine(_tempDirectory, Path.GetFileName(filePath));

            try
            {
                // Read as the caller: this is also the access check for the file.
                FileSystemHelper.CopyFileUserToSystem(_originalFilePath, _tempFilePath,
                    cancellationToken, copyProgress, _caller);
            }
            catch (SystemException ex)
            {
                // Cancellation is expected rather than an error, so it is rethrown without being
                // logged.
                if (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Error while reading file: {FilePath}", _originalFilePath);
                }

                // Removes the partly written copy and the directory, so a failed constructor
                // leaves nothing behind.
                DeleteTempDirectory(); // Clean up partial read on failure

                throw; // Re-throw so caller knows it failed
            }
        }

        if (watchFile)
        {
            StartWatching();
        }
        else
        {
            // Remember the current state so that a later start of watching can
            // detect changes made in the meantime.
            _stateWhenWatchingStopped = CaptureState(FilePath);
        }
    }

    /// <summary>
    /// Occurs when the file's content at <see cref="OriginalFilePath"/> may have changed.
    /// </summary>
    public event EventHandler? FileChanged;

    /// <summary>
    /// Occurs when the original file at <see cref="OriginalFilePath"/> is deleted.
    /// </summary>
    public event EventHandler? FileDeleted;

    /// <summary>
    /// The temp copy when one was made, otherwise the original path.
    /// </summary>
    public string FilePath =>
        _tempFilePath ?? _originalFilePath;

    /// <summary>
    /// <see cref="FileInfo.FullName"/>.
    /// </summary>
    public string OriginalFilePath => _originalFilePath;

    public bool IsWatching
    {
        get
        {
            using var scope = _watchLock.EnterScope();
            return _watchCts != null;
        }
    }

    public void StartWatching()
    {
        ObjectDisposedException.ThrowIf(_disposedValue, this);

        using var scope = _watchLock.EnterScope();
        // Calling this while already watching does nothing, so repeated calls never start a second
        // watcher.
        if (_watchCts != null)
        {
            return;
        }

        _watchCts = new CancellationTokenSource();
        StartFileWatcher(_watchCts.Token);
        StartStateReconciliation(_watchCts.Token);
    }

    /// <summary>
    /// Cancels running watchers and releases the cancellation source.
    /// The file copy in <see cref="FilePath"/> remains available.
    /// Watching can be started again with <see cref="StartWatching"/>.
    /// </summary>
    public void StopWatching()
    {
        CancellationTokenSource? watchCts;

        using (_watchLock.EnterScope())
        {
            // The snapshot is taken even when no watch is running.
            _stateWhenWatchingStopped = CaptureState(FilePath);
            watchCts = _watchCts;
            _watchCts = null;
        }

        if (watchCts == null)
        {
            return;
        }

        // Cancelling outside the lock means watcher callbacks that need the lock cannot hold up
        // the stop.
        watchCts.Cancel();
        watchCts.Dispose();
    }

    private void StartFileWatcher(CancellationToken token)
    {
        // Fire-and-forget: a fault is logged by the continuation, and cancelling the token ends
        // the watcher.
        _ = Task.Run(
            () => FileSystemHelper.WatchFileAsync(
                _originalFilePath,
                HandleOriginalFileChanged,
                HandleOriginalFileDeleted,
                token,
                _caller),
            token)
            .ContinueWith(
                t => _logger.LogError(t.Exception, "File watcher task faulted for {FilePath}", _originalFilePath),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
    }

    private void StartStateReconciliation(CancellationToken token)
    {
        _ = Task.Run(
            () => ReconcileStateAfterWatchDowntime(token),
            token)
            .ContinueWith(
                t => _logger.LogError(t.Exception, "File watcher reconciliation task faulted for {FilePath}", _originalFilePath),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
    }

    /// <summary>
    /// When the constructor started watching directly, no snapshot exists, so this returns at once.
    /// </summary>
    private void ReconcileStateAfterWatchDowntime(CancellationToken token)
    {
        FileStateSnapshot? previousState;
        using (_watchLock.EnterScope())
        {
            previousState = _stateWhenWatchingStopped;
            _stateWhenWatchingStopped = null;
        }

        if (previousState == null || token.IsCancellationRequested)
        {
            return;
        }

        if (!FileSystemHelper.FileExists(_originalFilePath, _logger, _caller))
        {
            HandleOriginalFileDeleted();
            return;
        }

        // Without a copy, only length and last-write time can be compared, because there is no
        // earlier content to read. Two snapshots are equal only when all three fields match.
        if (_tempFilePath == null)
        {
            var currentState = CaptureState(_originalFilePath);
            if (currentState != previousState.Value)
            {
                HandleOriginalFileChanged();
            }

            return;
        }

        // Reads into a separate file so that the copy at FilePath stays as it was for the
        // comparison.
        var tempReadPath = Path.Combine(
            _tempDirectory,
            $"watch-reconcile-{Guid.NewGuid():N}.tmp");

        try
        {
            FileSystemHelper.CopyFileUserToSystem(_originalFilePath, tempReadPath, caller: _caller);

            // Skips raising FileChanged if watching was stopped during the copy.
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (!AreFilesEqual(tempReadPath, FilePath))
            {
                HandleOriginalFileChanged();
            }
        }
        catch (SystemException ex)
        {
            _logger.LogError(ex, "Error while reconciling file state: {FilePath}", _originalFilePath);
        }
        finally
        {
            try
            {
                if (File.Exists(tempReadPath))
                {
                    File.Delete(tempReadPath);
                }
            }
            catch (SystemException ex)
            {
                _logger.LogError(ex, "Error while deleting reconciliation temp file: {TempFilePath}", tempReadPath);
            }
        }
    }

    private void HandleOriginalFileChanged()
    {
        try
        {
            // Copy the new version to the temp file if there is one, otherwise to this file
            FileSystemHelper.CopyFileUserToSystem(_originalFilePath, FilePath, caller: _caller);
        }
        catch (SystemException ex)
        {
            _logger.LogError(ex, "Error while updating temp file: {TempFilePath}", FilePath);
        }

        // Raised even when the copy failed and was logged, so subscribers still learn the original
        // changed.
        FileChanged?.Invoke(this, EventArgs.Empty);
    }

    private void HandleOriginalFileDeleted()
    {
        try
        {
            // When no copy exists, _tempFilePath is null, File.Exists returns false, and only the
            // event is raised.
            if (File.Exists(_tempFilePath))
            {
                File.Delete(_tempFilePath);
            }
        }
        catch (SystemException ex)
        {
            _logger.LogError(ex, "Error while deleting temp file: {TempFilePath}", _tempFilePath);
        }

        FileDeleted?.Invoke(this, EventArgs.Empty);
    }

    private static FileStateSnapshot CaptureState(string filePath)
    {
        // A missing file becomes the all-false, all-zero snapshot, so a file that later appears
        // compares as changed.
        if (!File.Exists(filePath))
        {
            return new FileStateSnapshot(
                Exists: false,
                Length: 0,
                LastWriteTimeUtcTicks: 0);
        }

        var info = new FileInfo(filePath);
        return new FileStateSnapshot(
            Exists: true,
            Length: info.Length,
            LastWriteTimeUtcTicks: info.LastWriteTimeUtc.Ticks);
    }

    private static bool AreFilesEqual(string firstPath, string secondPath)
    {
        var first = new FileInfo(firstPath);
        var second = new FileInfo(secondPath);
        // A length mismatch decides the result without reading any content.
        if (!first.Exists || !second.Exists || first.Length != second.Length)
        {
            return false;
        }

        const int bufferSize = 81920;
        var firstBuffer = new byte[bufferSize];
        var secondBuffer = new byte[bufferSize];

        using var firstStream = File.OpenRead(firstPath);
        using var secondStream = File.OpenRead(secondPath);

        // For example, two files of 100000 bytes are read as 81920 bytes and then 18080. A read of
        // 0 from both means every byte matched. Unequal read counts are treated as different.
        while (true)
        {
            var firstRead = firstStream.Read(firstBuffer, 0, firstBuffer.Length);
            var secondRead = secondStream.Read(secondBuffer, 0, secondBuffer.Length);

            if (firstRead != secondRead)
            {
                return false;
            }

            if (firstRead == 0)
            {
                return true;
            }

            for (var i = 0; i < firstRead; i++)
            {
                if (firstBuffer[i] != secondBuffer[i])
                {
                    return false;
                }
            }
        }
    }

    #region IDisposable

    public void Dispose()
    {
        if (!_disposedValue)
        {
            // Stops the background tasks before deleting, so the watcher is no longer set to write
            // into the directory.
            StopWatching();
            DeleteTempDirectory();

            // Later calls skip the cleanup.
            _disposedValue = true;
        }
        GC.SuppressFinalize(this);
    }

    private void DeleteTempDirectory()
    {
        try
        {
            if (File.Exists(_tempFilePath))
            {
                File.Delete(_tempFilePath);
            }

            // When the file was used in place, this directory was never created and the original
            // is left untouched.
            if (Directory.Exists(_tempDirectory))
            {
                Directory.Delete(_tempDirectory, true);
            }
        }
        catch (SystemException ex)
        {
            _logger.LogError(ex, "Error while deleting temp file: {TempFilePath}", _tempFilePath);
        }
    }

    #endregion

    /// <summary>
    /// Length plus last-write ticks, used only as a cheap change indicator when there is no copy to
    /// compare bytes against.
    /// </summary>
    private readonly record struct FileStateSnapshot(bool Exists, long Length, long LastWriteTimeUtcTicks);
}

/// <param name="BytesCopied">
/// How many bytes have been read from the source file.
/// </param>
/// <param name="TotalBytes">
/// The size of the source file in bytes.
/// </param>
public readonly record struct FileCopyProgress(long BytesCopied, long TotalBytes);
