using CanKingService.Data;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos;
using Kvaser.CanKing.Protos.DataAnalysis;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using static Kvaser.KvmLib.Kvmlib;
using Kvaser.Sdk.Can;
using Kvaser.Sdk.Lin;
using Microsoft.Extensions.Logging;
using Frame = CanKingService.Data.Frame;
using LinFrameFlags = Kvaser.Sdk.Lin.LinFrameFlags;

// The session reads the log file forwards in chunks and passes the frames through the pipeline.
// Each demand first looks in the frame cache, which retains a window of consecutive frames.
// A demand on frames the cache has already evicted starts the reader over from the start of
// the file, which costs the length of the file on a compressed log file.
namespace CanKingService.DataAnalysis;

internal sealed class AnalysisSession : IAsyncDisposable
{
    private const int DefaultBatchSize = 1000;

    // How long a foreground reader waits for the lock before it checks for cancellation again.
    private static readonly TimeSpan LockWaitSlice = TimeSpan.FromMilliseconds(50);

    // The background task backs off for this long while a reader is waiting for the lock.
    private static readonly TimeSpan PrefetchStandAside = TimeSpan.FromMilliseconds(1);

    // How many recent demands the cache keeps clear of the background read-ahead.
    private const int ProtectedDemandPositions = 4;

    private static readonly FrameDefinitions NoFrameDefinitions = new();

    private readonly ServiceLogFileReader _reader;
    private readonly AnalysisCacheOptions _cacheOptions;
    private readonly ILogger _logger;
    private readonly Lock _readerLock = new();
    private readonly AnalysisFrameCache _cache;
    private readonly AnalysisSignalSummary? _signalSummary;
    private readonly FrameDeltaTimeTracker _deltaTimes = new();
    private readonly int _keepBehindFrames;       // Frames kept behind a demand, so a previous batch is not reread.
    private readonly int _maxReadBatchSize;       // The largest amount read from the file in one step.
    private readonly int _prefetchReserveFrames;  // Cache space the background read-ahead never takes for itself.
    private readonly int _prefetchBatchSize;      // The amount the background read-ahead reads per hold of the lock.
    private readonly long[] _recentDemandIndices = new long[ProtectedDemandPositions]; // Cache indices of the most recent demands.
    private int _nextDemandSlot;
    private int _cacheRestartCount;               // Starts of the reader over from the start of the file.
    private bool _loggedSignalSummaryLimit;       // The full signal summary has been logged once already.
    private bool _hasReadWholeFile;               // Set on reaching the end of file.
    private bool _disposed;

    private FrameDefinitions? _observedFrameDefinitions;

    private List<AnalysisPipelineStep> _pipeline = new();
    private bool _readerAtEndOfFile;              // No frames past the reader position
    private bool _readerNeedsReset = true;        // The reader has to be repositioned to the start before it is read

    // Incremented each time the cache is discarded. A background read-ahead started on an earlier
    // generation stops, and its token is cancelled.
    private int _cacheGeneration;
    private CancellationTokenSource _prefetchCts = new();
    private Task? _prefetchTask;
    private int _prefetchGeneration = -1;         // The generation the task above was started on, so a task that has not been able to finish yet is not started twice.
    private int _waitingReaders;

    public AnalysisSession(
        string sessionId,
        string logFile,
        LogFileFormat format,
        AnalysisLogKind kind,
        ServiceLogFileReader reader,
        IReadOnlyList<int> channels,
        AnalysisCacheOptions? cacheOptions = null,
        ILogger? logger = null)
    {
        SessionId = sessionId;
        LogFile = logFile;
        Format = format;
        Kind = kind;
        _reader = reader;
        Channels = channels;
        _cacheOptions = cacheOptions ?? AnalysisCacheOptions.Default;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        // A capacity of zero or less still gives a one-frame cache, so the quarter sizes below
        // never fall under 1.
        _cache = new AnalysisFrameCache(Math.Max(1, _cacheOptions.MaxFrames));
        _signalSummary = _cacheOptions.SignalSummaryEnabled
            ? new AnalysisSignalSummary(
                Math.Max(2, _cacheOptions.SignalSummaryBuckets),
                _cacheOptions.ResolveMaxSignalSummarySeries())
            : null;
        // With a capacity of 1000 frames, 250 are kept behind a demand and at most 250 are read
        // per step; a prefetch batch size of 100 then reserves 350 frames the read-ahead never
        // takes.
        _keepBehindFrames = Math.Max(1, _cache.Capacity / 4);
        _maxReadBatchSize = Math.Max(1, _cache.Capacity / 4);
        // Clamped so one read-ahead step never reads more than a foreground step, and always at
        // least one frame.
        _prefetchBatchSize = Math.Clamp(_cacheOptions.PrefetchBatchSize, 1, _maxReadBatchSize);
        _prefetchReserveFrames = _keepBehindFrames + _prefetchBatchSize;
        // -1 marks an empty slot; ProtectedFromIndexLocked skips it because it lies before any
        // cache start index.
        Array.Fill(_recentDemandIndices, -1L);
        OpenedAtUtc = DateTimeOffset.UtcNow;
        LastAccessedUtc = OpenedAtUtc;
    }

    public string SessionId { get; }
    public string LogFile { get; }
    public LogFileFormat Format { get; }
    public AnalysisLogKind Kind { get; }
    public IReadOnlyList<int> Channels { get; }
    public DateTimeOffset OpenedAtUtc { get; }
    public DateTimeOffset LastAccessedUtc { get; private set; }

    public IReadOnlyList<AnalysisPipelineStep> Pipeline => _pipeline;

    // Read under the reader lock, so it is consistent with the cache.
    public bool HasReadWholeFile
    {
        get
        {
            using var _ = _readerLock.EnterScope();
            return _hasReadWholeFile;
        }
    }

    // As with HasReadWholeFile.
    public int CacheRestartCount
    {
        get
        {
            using var _ = _readerLock.EnterScope();
            return _cacheRestartCount;
        }
    }

    public void Touch() => LastAccessedUtc = DateTimeOffset.UtcNow;

    // The background read-ahead currently running, if any, so a caller can wait for it to finish.
    public Task WaitForPrefetchAsync()
    {
        using var _ = _readerLock.EnterScope();
        return _prefetchTask ?? Task.CompletedTask;
    }

    // Runs a query on the pipeline under the reader lock, so no frame is passing through it meanwhile.
    public T QueryPipeline<T>(Func<IReadOnlyList<AnalysisPipelineStep>, T> query)
    {
        ArgumentNullException.ThrowIfNull(query);
        using var _ = _readerLock.EnterScope();
        return query(_pipeline);
    }

    // Whether envelope requests may be answered by rescanning the file.
    public bool AllowEnvelopeFileRescan => _cacheOptions.EnvelopeFileRescanEnabled;

    // The definitions the pipeline steps have observed, but only once the whole file has been
    // read: until then they describe only the part read so far. Built once and kept until the
    // pipeline changes.
    public FrameDefinitions GetObservedFrameDefinitions(string[] sourceIdentifiers)
    {
        ArgumentNullException.ThrowIfNull(sourceIdentifiers);

        using var _ = _readerLock.EnterScope();
        if (!_hasReadWholeFile)
        {
            return NoFrameDefinitions;
        }
        if (_observedFrameDefinitions is not null)
        {
            return _observedFrameDefinitions;
        }

        var definitions = new FrameDefinitions();
        foreach (var provider in _pipeline.OfType<IFrameDefinitionsProvider>())
        {
            definitions.Items.AddRange(provider.GetFrameDefinitions(sourceIdentifiers, true).Items
                .Where(definition => definition.SourceIdentifiers.Count > 0));
        }

        return _observedFrameDefinitions = definitions;
    }

    public IReadOnlyList<AnalysisPipelineStep> ReplacePipeline(
        IReadOnlyList<AnalysisProcessingStep> newSteps,
        Func<int, AnalysisProcessingStep, AnalysisPipelineStep> stepFactory)
    {
        List<AnalysisPipelineStep> oldPipeline;
        List<AnalysisPipelineStep> newPipeline;
        List<AnalysisPipelineStep> removedSteps;
        // The whole swap happens under the lock so no batch passes through a half-built pipeline.
        using (var _ = _readerLock.EnterScope()) {
            ObjectDisposedException.ThrowIf(_disposed, this);

            oldPipeline = _pipeline;
            newPipeline = new List<AnalysisPipelineStep>(newSteps.Count);
            for (var i = 0; i < newSteps.Count; i++) {
                var step = newSteps[i];
                var previous = i < oldPipeline.Count ? oldPipeline[i] : null;
                // A step is reused only at the same position, with the same kind of settings and
                // unchanged settings, so its accumulated state survives; any other step is built
                // anew.
                if (previous is not null && previous.Settings.SettingsCase == step.SettingsCase && previous.IsUnchanged(step)) {
                    newPipeline.Add(previous);
                }
                else {
                    newPipeline.Add(stepFactory(i, step));
                }
            }
            // Reference comparison: a reused step is in both lists and must not be disposed.
            removedSteps = oldPipeline.Where(oldStep => !newPipeline.Contains(oldStep)).ToList();
            _pipeline = newPipeline;
            // Frames in the cache were produced by the old pipeline, so everything derived from
            // them is thrown away and the file is read again from the start.
            _hasReadWholeFile = false;
            _observedFrameDefinitions = null;
            _signalSummary?.Reset(); // Refilled as frames are read again through the new pipeline.
            // Also cancels a running read-ahead, which would otherwise append frames from the old
            // pipeline.
            DiscardCacheLocked();
            foreach (var provider in _pipeline.OfType<IFrameDefinitionsProvider>()) {
                provider.ResetObservedSources();
            }
        }

        // Removed steps are disposed outside the lock.
        foreach (var step in removedSteps) {
            step.Dispose();
        }

        return newPipeline;
    }

    // Read all frames from the start of the file, batched, honouring pipeline and channel filters.
    // 'batchSize' batches bigger amounts of frames to outputting them. 
    // Out: 'true' if read whole file, 'false' if 'onBatch' stopped the read.
    public bool ReadAllFrames(Func<IReadOnlyList<Frame>, bool> onBatch, int batchSize = DefaultBatchSize, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(onBatch);

        EnterReaderLock(cancellationToken);
        bool ok;
        try {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Without evictions the cache still holds everything from the start of the file, so no
            // restart is needed.
            if (_cache.HasEvicted) {
                RestartCacheLocked("a read from the start of the file");
            }
            RecordDemandIndexLocked(0);
            ok = ReadFramesFromIndexLocked(0, onBatch, batchSize, cancellationToken);
        }
        finally {
            _readerLock.Exit();
        }

        // Read ahead once the lock is released.
        StartPrefetch();
        return ok;
    }

    // Reads frames with timestamps strictly greater than 'timestampUs', batched. Continues
    // seamlessly with the results of a previous batch when called with the next higher timestamp.
    // 'batchSize' batches bigger amounts of frames to outputting them. 
    // Out: 'true' if read reached end of file or frames it was looking for, and false if 'onBatch' stopped the read.
    public bool ReadFramesAfter(ulong timestampUs, Func<IReadOnlyList<Frame>, bool> onBatch, int batchSize = DefaultBatchSize, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(onBatch);

        EnterReaderLock(cancellationToken);
        bool ok;
        try {
            ObjectDisposedException.ThrowIf(_disposed, this); 
            // Frames asked for may have been passed the reader but not retained by the cache any more: restart from start of file.
            if (IsBeforeCachedWindowLocked(timestampUs, inclusive: false)) {
                RestartCacheLocked("frames after the requested timestamp are no longer cached", timestampUs);
            }

            var startIndex = _cache.FindFirstIndexAfter(timestampUs);
            RecordDemandIndexLocked(startIndex);
            ok = ReadFramesFromIndexLocked(startIndex, onBatch, batchSize, cancellationToken);
        }
        finally
        {
            _readerLock.Exit();
        }

        // Read ahead once the lock is released.
        StartPrefetch();
        return ok;
    }

    public bool ReadFramesAtOrAfter(ulong timestampUs, Func<IReadOnlyList<Frame>, bool> onBatch, int batchSize = DefaultBatchSize, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(onBatch);

        EnterReaderLock(cancellationToken);
        bool ok;
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this); 

            // Frames asked for may have been passed the reader but not retained by the cache any more: restart from start of file.
            if (IsBeforeCachedWindowLocked(timestampUs, inclusive: true)) {
                RestartCacheLocked("frames at or after the requested timestamp are no longer cached", timestampUs);
            }

            var startIndex = _cache.FindFirstIndexAtOrAfter(timestampUs);
            RecordDemandIndexLocked(startIndex);
            ok = ReadFramesFromIndexLocked(startIndex, onBatch, batchSize, cancellationToken);
        }
        finally
        {
            _readerLock.Exit();
        }

        // Read ahead once the lock is released.
        StartPrefetch();
        return ok;
    }

    // Like ReadFramesAtOrAfter, but returns false instead of restarting the reader when the
    // requested frames are no longer cached.
    public bool TryReadFramesInCachedRange(
        ulong timestampUs,
        Func<IReadOnlyList<Frame>, bool> onBatch,
        int batchSize = DefaultBatchSize,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(onBatch);

        EnterReaderLock(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Returns false without restarting, so a caller can choose a cheaper answer than
            // rereading the file; the read result itself is not returned.
            if (IsBeforeCachedWindowLocked(timestampUs, inclusive: true)) {
                return false;
            }

            var startIndex = _cache.FindFirstIndexAtOrAfter(timestampUs);
            RecordDemandIndexLocked(startIndex);
            ReadFramesFromIndexLocked(startIndex, onBatch, batchSize, cancellationToken);
        }
        finally
        {
            _readerLock.Exit();
        }

        StartPrefetch();
        return true;
    }

    // The frames before the one at or after 'timestampUs', oldest first: at most 'maxCount' of them, and
    // fewer at the start of a file. Restarts the reader when the frames before are no longer cached.
    public IReadOnlyList<Frame> GetFramesBefore(ulong timestampUs, int maxCount, CancellationToken cancellationToken = default)
    {
        EnterReaderLock(cancellationToken);
        IReadOnlyList<Frame> frames;
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            frames = GetFramesBeforeLocked(timestampUs, maxCount, allowRestart: true, cancellationToken);
        }
        finally
        {
            _readerLock.Exit();
        }

        // Read ahead once the lock is released.
        StartPrefetch();
        return frames;
    }

    // Answers an envelope request from the signal summary, or declines with a reason.
    public bool TryEnumerateSignalSummary(
        ulong startTimestampUs,
        ulong endTimestampUs,
        double requestBucketWidthUs,
        uint viewWidthPx,
        SignalSummarySelection selection,
        bool allowCoarserBuckets,
        SignalSummaryBucketHandler onBucket,
        out SignalSummaryDecline decline,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(onBucket);

        EnterReaderLock(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_signalSummary is null)
            {
                decline = SignalSummaryDecline.NotSummarized;
                return false;
            }

            if (_signalSummary.IsAtSeriesLimit && !_loggedSignalSummaryLimit)
            {
                _loggedSignalSummaryLimit = true;
                _logger.LogDebug(
                    "The signal summary of analysis session {SessionId} for {LogFile} is full at {SeriesCount} signal/source pairs, so envelope requests naming a signal that missed a slot are answered by scanning frames instead. Raise MaxAnalysisSignalSummarySeries to summarize more.",
                    SessionId, LogFile, _signalSummary.SeriesCount);
            }

            return _signalSummary.TryEnumerate(startTimestampUs, endTimestampUs, requestBucketWidthUs, viewWidthPx, _hasReadWholeFile, selection, allowCoarserBuckets, onBucket, out decline);
        }
        finally
        {
            _readerLock.Exit();
        }
    }

    // The caller holds the lock. Returns up to 'maxCount' frames before the first at or after
    // 'timestampUs', restarting the cache once when they have been evicted.
    private IReadOnlyList<Frame> GetFramesBeforeLocked(ulong timestampUs, int maxCount, bool allowRestart, CancellationToken cancellationToken = default)
    {
        // Cache indices count frames from the start of the file across evictions, so 'anchor -
        // StartIndex' is the number of cached frames in front of it.
        var anchor = _cache.FindFirstIndexAtOrAfter(timestampUs);

        // The anchor frame may not have been read yet: read on until it is, or to the end of the file.
        if (anchor >= _cache.EndIndex && !_readerAtEndOfFile) {
            // Stops at the first batch holding a frame at or after the timestamp; that batch is
            // already in the cache when the callback sees it.
            ReadFramesFromIndexLocked(anchor, batch => {
                foreach (var frame in batch) {
                    if (frame.TimeUs >= timestampUs) {
                        return false;
                    }
                }
                return true;
            }, DefaultBatchSize, cancellationToken);
            anchor = _cache.FindFirstIndexAtOrAfter(timestampUs);
        }

        var available = anchor - _cache.StartIndex;
        // A cache that has evicted can run out of frames in front of the anchor before the
        // demanded number is there, which reading on forwards never closes.
        if (allowRestart && available < maxCount && _cache.HasEvicted) {
            RestartCacheLocked("frames before the requested timestamp are no longer cached", timestampUs);
            return GetFramesBeforeLocked(timestampUs, maxCount, allowRestart: false, cancellationToken);
        }

        // For example, anchor 1200 and cache start 1000 with 'maxCount' 300 give 200 frames, from
        // index 1000.
        var count = (int)Math.Min(maxCount, available);
        if (count <= 0) {
            return Array.Empty<Frame>();
        }

        var start = anchor - count;
        // Recorded so the read-ahead does not evict the frames just handed out.
        RecordDemandIndexLocked(start);
        return _cache.GetRange(start, count);
    }

    private bool IsBeforeCachedWindowLocked(ulong timestampUs, bool inclusive)
    {
        var oldest = _cache.Oldest;
        if (oldest is null || !_cache.HasEvicted) {
            return false;   // Nothing evicted yet, so everything from the start of the file is cached, or nothing is cached at all.
        }

        // An empty cache or one that never evicted cannot lack earlier frames.
        return inclusive ? oldest.TimeUs >= timestampUs : oldest.TimeUs > timestampUs;
    }

    // Waits for the lock in slices, checking for cancellation between them, and counts as a
    // waiting reader meanwhile so the background read-ahead stands aside.
    private void EnterReaderLock(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The fast path does not count as waiting, so an uncontended reader never makes the
        // read-ahead back off.
        if (_readerLock.TryEnter()) {
            return;
        }

        Interlocked.Increment(ref _waitingReaders);
        try
        {
            // The counter is raised only for the time spent waiting; the finally lowers it on
            // cancellation too, so the read-ahead is never held back by a reader that gave up.
            while (!_readerLock.TryEnter(LockWaitSlice))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        finally
        {
            Interlocked.Decrement(ref _waitingReaders);
        }
    }

    // Reads frames starting at 'startIndex' (by cache index), from cache first and then onwards from file. 
    // 'batchSize' batches bigger amounts of frames to outputting them. 
    // Out: 'true' if read reached end of file or frames it was looking for, and false if 'onBatch' cancelled.
    private bool ReadFramesFromIndexLocked(long startIndex, Func<IReadOnlyList<Frame>, bool> onBatch, int batchSize, CancellationToken cancellationToken = default)
    {
        var size = Math.Max(1, batchSize);

        // Serve the cached frames at and after startIndex, in batches.
        var idx = Math.Max(startIndex, _cache.StartIndex);
        // EndIndex is read each pass; a batch from the callback cannot change it, since the lock
        // is held.
        while (idx < _cache.EndIndex)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var batch = _cache.GetRange(idx, (int)Math.Min(size, _cache.EndIndex - idx));
            if (!onBatch(batch)) {
                return false;
            }
            // Stepping by 'size' past the last partial batch ends the loop, as 'idx' then reaches
            // or passes EndIndex.
            idx += size;
        }

        // Continue from the file for whatever the cache did not have.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var batch = AdvanceReaderLocked(size);
            if (batch is null) {
                return true;     // End of file.
            }
            if (batch.Count <= 0) {
                // The pipeline may drop every frame of a batch; the loop goes on until the reader
                // returns null at end of file.
                continue;           // Everything was filtered out.
            }
            if (!onBatch(batch)) {
                return false;
            }
        }
    }

    // Reads the next batch of frames from the file, passing the pipeline and retaining the
    // result in the cache. Null when no frames were read, in which case
    // HasReadWholeFile indicates whether the whole file has been read.
    private IReadOnlyList<Frame>? AdvanceReaderLocked(int batchSize)
    {
        if (_readerAtEndOfFile) {
            return null;
        }

        EnsureReaderPositionedLocked();

        // Bounded by the cache quarter, so one appended batch can never evict more than a quarter
        // of the cache at once.
        var size = Math.Clamp(batchSize, 1, _maxReadBatchSize);
        var batch = new List<Frame>(size);
        while (_reader.IsOpen && !_reader.IsEOF && batch.Count < size)
        {
            var frame = ReadNextFrame();
            if (frame is null)
            {
                if (!_reader.IsEOF) {
                    // A null frame before end of file is an event that is not a usable frame;
                    // reading goes on.
                    continue; // Failed to read.
                }

                break;
            }
            batch.Add(frame);
        }

        // A closed reader is treated as end of file too, so no caller loops on it.
        if (!_reader.IsOpen || _reader.IsEOF) {
            _readerAtEndOfFile = true;
            _hasReadWholeFile = true;
        }

        // Even with an empty batch the end-of-file flags above are already set, so
        // HasReadWholeFile is accurate when null is returned.
        if (batch.Count == 0) {
            return null;
        }

        var outputBatch = ApplyPipeline(batch);
        // Frames are cached and summarized after the pipeline, so both hold exactly what a demand
        // receives.
        _cache.Append(outputBatch);
        _signalSummary?.Observe(outputBatch);
        return outputBatch;
    }

    private void EnsureReaderPositionedLocked()
    {
        if (!_readerNeedsReset) {
            return;
        }
        
        // Reset reopens the file at its start; the cache was cleared at the same time, so cache
        // indices and reader position start from zero together.
        _reader.Reset();
        if (!_reader.IsOpen) {
            throw new InvalidOperationException("Could not reopen the log file for analysis: " + LogFile);
        }

        _readerNeedsReset = false;
    }

    private void RestartCacheLocked(string reason, ulong timestampUs = 0)
    {
        _logger.LogDebug("Restarting the frame cache of analysis session {SessionId} for {LogFile}: {Reason} (timestamp {TimestampUs} us). Cached window was [{StartIndex}, {EndIndex}).", SessionId, LogFile, reason, timestampUs, _cache.StartIndex, _cache.EndIndex);
        _cacheRestartCount++;
        DiscardCacheLocked();
    }

    private void DiscardCacheLocked()
    {
        _cache.Clear();
        // Delta times depend on the previous frame per source, so they must restart with the
        // reader or the first frames reread would get wrong deltas.
        _deltaTimes.Reset();
        Array.Fill(_recentDemandIndices, -1L);
        _nextDemandSlot = 0;
        _readerAtEndOfFile = false;
        _readerNeedsReset = true;
        // The generation lets a read-ahead that already holds its old token notice the change
        // inside the lock, even before it checks the token.
        _cacheGeneration++;
        _prefetchCts.Cancel();
        _prefetchCts.Dispose();
        _prefetchCts = new CancellationTokenSource();
    }

    // Starts a background read-ahead that fills the cache beyond the demands, so the frames are
    // there when the foreground asks for them. Not when one is still running on the current cache
    // generation, the file has been read to the end, or reading on would evict frames a recent
    // demand still needs.
    private void StartPrefetch()
    {
        if (!_cacheOptions.PrefetchEnabled) {
            return;
        }

        int generation;
        CancellationToken cancellationToken;
        using (var _ = _readerLock.EnterScope())
        {
            // A finished task or one from an older generation is replaced; a running one on the
            // current generation is left alone so two never read at once.
            if (_disposed || _readerAtEndOfFile || !CanPrefetchLocked() || _prefetchTask is { IsCompleted: false } && _prefetchGeneration == _cacheGeneration) {
                return;
            }
            generation = _cacheGeneration;
            cancellationToken = _prefetchCts.Token;
            _prefetchGeneration = generation;
            _prefetchTask = Task.Run(() => PrefetchAsync(generation, cancellationToken));
        }
    }

    private async Task PrefetchAsync(int generation, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                using (var _ = _readerLock.EnterScope())
                {
                    // Checked again under the lock on each step, since a restart, a pipeline
                    // change or disposal may have happened between steps.
                    if (_disposed || generation != _cacheGeneration
                                    || _readerAtEndOfFile || !CanPrefetchLocked()) {
                        return;
                    }
                    AdvanceReaderLocked(_prefetchBatchSize);
                }

                // While a foreground reader is waiting, the read-ahead sleeps briefly after
                // releasing the lock so the reader can take it; otherwise it only yields.
                if (Volatile.Read(ref _waitingReaders) > 0) {
                    await Task.Delay(PrefetchStandAside, cancellationToken).ConfigureAwait(false);  // See PrefetchStandAside.
                }
                else {
                    await Task.Yield();         // Let other queued work run before continuing here.
                }
            }
        }
        catch (Exception ex) {
            _logger.LogWarning(ex, "Background read-ahead failed for analysis session {SessionId} for {LogFile}", SessionId, LogFile);
        }
    }

    // False once reading ahead could evict frames from the oldest recent demand onwards, while
    // keeping the reserve in front of it.
    private bool CanPrefetchLocked()
    {
        // A cache not yet full evicts nothing. Once full, each append evicts from the start, so
        // the read-ahead continues only while the protected demand lies more than the reserve
        // ahead of the cache start.
        return !_cache.IsFull || ProtectedFromIndexLocked() - _cache.StartIndex > _prefetchReserveFrames;
    }

    // The oldest cached index the recent demands reach back to, or the start of the cache when
    // no recent demand is still cached.
    private long ProtectedFromIndexLocked()
    {
        long oldest = long.MaxValue;
        foreach (var index in _recentDemandIndices) {
            // Indices already evicted, and the empty -1 slots, are ignored.
            if (index >= _cache.StartIndex && index < oldest) {
                oldest = index;
            }
        }

        return oldest == long.MaxValue ? _cache.StartIndex : oldest;
    }

    private void RecordDemandIndexLocked(long index)
    {
        _recentDemandIndices[_nextDemandSlot] = index;
        // A ring of the last four demands: the fifth overwrites the oldest.
        _nextDemandSlot = (_nextDemandSlot + 1) % _recentDemandIndices.Length;
    }

    // Passes a batch through each step without an error, in order.
    private IReadOnlyList<Frame> ApplyPipeline(IReadOnlyList<Frame> batch)
    {
        var frames = batch;
        foreach (var step in _pipeline) {
            // A step with an error is skipped, so frames pass it unchanged rather than stopping
            // the pipeline.
            if (string.IsNullOrEmpty(step.Error) == true) {
                frames = step.Process(frames);
            }
        }
        return frames;
    }

    private Frame? ReadNextFrame()
    {
        while (_reader.IsOpen && !_reader.IsEOF) {
            var ev = _reader.ReadNextEvent();
            if (ev is null) {
                return null;
            }

            // Only CAN and LIN messages with non-negative channel, length and timestamp become
            // frames; other events are skipped in this loop.
            if (ev is LogMsg m && (ev is LogCanMsg || ev is LogLinMsg) && m.channel >= 0 && m.dlc >= 0 && m.timeStamp >= 0)
            {
                if ((m.id & 0x80000000L) != 0) {
                    m.id &= int.MaxValue;       // The high bit marks an extended id.
                    m.flags |= (int)Kvaser.Sdk.Can.CanFrameFlags.Ext;
                }

                var sourceIdentifier = m.channel.ToString();
                var hardwareSourceIdentifier = $"Channel {m.channel}";

                // The timestamp is divided by 1000 to give the microseconds the frames use; LIN
                // frames carry LIN flags and CAN frames CAN flags.
                return ev is LogLinMsg
                    ? new Frame(sourceIdentifier, hardwareSourceIdentifier, m.channel, m.id, m.data, m.dlc, m.dlc,
                        null, (LinFrameFlags)m.flags, null, (ulong)(m.timeStamp / 1000), _deltaTimes)
                    : new Frame(sourceIdentifier, hardwareSourceIdentifier, m.channel, m.id, m.data, m.dlc, m.dlc,
                        (Kvaser.Sdk.Can.CanFrameFlags)m.flags, null, null, (ulong)(m.timeStamp / 1000), _deltaTimes);
            }
        }
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        Task? prefetch;
        List<AnalysisPipelineStep> pipeline;
        using (var _ = _readerLock.EnterScope()) {
            if (_disposed) {
                return;
            }
            // Set first, so every public method and a starting read-ahead see it under the lock
            // and stop.
            _disposed = true;
            prefetch = _prefetchTask;
            _prefetchCts.Cancel();
        }

        // Outside the lock, so the background reader can take it, see the token and finish.
        if (prefetch is not null)
        {
            // Awaited outside the lock, since the read-ahead needs the lock to see cancellation
            // and leave.
            try {
                await prefetch.ConfigureAwait(false);
            }
            catch (Exception ex) {
                _logger.LogDebug(ex, "Background read-ahead of analysis session {SessionId} faulted while closing it", SessionId);
            }
        }
        using (var _ = _readerLock.EnterScope())
        {
            pipeline = _pipeline;
            _pipeline = new();
            _cache.Clear();
            // Disposed only after the read-ahead has finished, so it never reads a disposed token
            // source.
            _prefetchCts.Dispose();
            _reader.Dispose();
        }

        foreach (var step in pipeline) {
            step.Dispose();
        }
    }
}
