/*
 * Keeps a sliding time window of min/max summaries for one signal and turns it into envelopes
 * sized to a drawing width. Append drops each sample into a ring of fixed-width base bins, sliding
 * the window forward when a sample falls past its end and resetting it when a sample lands far
 * before it. GetEnvelopeForView derives a coarser width from the view span and canvas width,
 * merges base bins into bins of that width, and caches the result for a repeat of the same
 * request. Append clears that cache when a batch overlaps the cached view or the ring was reset.
 */
namespace CanKingService.Misc;

/// <summary>
/// Ring storage for one bin width: Cursor is the array index of the bin starting at StartTimeUs,
/// later bins follow with wrap-around, and an empty bin holds +infinity in Min and -infinity in
/// Max.
/// </summary>
public class EnvelopeLevel
{
    public EnvelopeLevel(ulong binSizeUs, double[] min, double[] max, ulong startTimeUs, int cursor)
    {
        BinSizeUs = binSizeUs;
        Min = min;
        Max = max;
        StartTimeUs = startTimeUs;
        Cursor = cursor;
    }


    public ulong BinSizeUs { get; }

    public double[] Min { get; }

    public double[] Max { get; }

    public ulong StartTimeUs { get; set; }

    public int Cursor { get; set; }
}

public class SignalDataEnvelopeCache : IDisposable
{
    private readonly string _qualifiedName; // just for debugging
    private readonly ulong _baseBinSizeUs;
    private readonly ulong _capacityUs;
    private readonly float _levelFactor;
    private readonly EnvelopeLevel _baseLevel;
    private ulong _anchorTimeUs; // rolls forward when base-level origin is advanced during eviction
    /// <summary>
    /// Guards the base ring: Append writes it and GetEnvelopeForView reads it.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new(LockRecursionPolicy.NoRecursion);
    /// <summary>
    /// Guards only the cached view, so a cache hit doesn't take _lock.
    /// </summary>
    private readonly ReaderWriterLockSlim _cacheLock = new(LockRecursionPolicy.NoRecursion);
    private bool _disposed;

    // Cache for most recently computed envelope
    private (ulong, ulong, uint)? _lastRequestedView;
    private (ulong[], double[], double[])? _lastComputedEnvelope;

    public SignalDataEnvelopeCache(string qualifiedName, ulong baseBinSizeUs = 10000,
        ulong capacityUs = 60000000, float levelFactor = 4, ulong startTimeUs = 0)
    {
        if (baseBinSizeUs <= 0)
        {
            throw new ArgumentException("baseBinSizeUs must be positive");
        }

        if (capacityUs <= 0)
        {
            throw new ArgumentException("capacityUs must be positive");
        }

        if (levelFactor <= 1)
        {
            throw new ArgumentException("levelFactor must be greater than 1");
        }

        _qualifiedName = qualifiedName;
        _baseBinSizeUs = baseBinSizeUs;
        _capacityUs = capacityUs;
        _levelFactor = levelFactor;
        _anchorTimeUs = startTimeUs;
        // E.g. the default 60,000,000 µs capacity over 10,000 µs bins gives 6000 bins; a capacity
        // that isn't a multiple of the bin width rounds up.
        int baseCount = (int)Math.Ceiling((double)capacityUs / baseBinSizeUs);

        _baseLevel = new EnvelopeLevel(baseBinSizeUs,
            Enumerable.Range(0, baseCount).Select(_ => double.PositiveInfinity).ToArray(),
            Enumerable.Range(0, baseCount).Select(_ => double.NegativeInfinity).ToArray(),
            startTimeUs, 0);
    }

    public (ulong[], double[], double[]) GetEnvelopeForView(ulong viewStartUs, ulong viewEndUs, uint canvasWidth)
    {
        // Quick cache read first
        _cacheLock.EnterReadLock();
        try
        {
            // A hit needs all three values to match exactly; the same arrays are returned to every
            // such caller.
            if (_lastRequestedView.HasValue &&
                _lastRequestedView.Value.Item1 == viewStartUs &&
                _lastRequestedView.Value.Item2 == viewEndUs &&
                _lastRequestedView.Value.Item3 == canvasWidth &&
                _lastComputedEnvelope.HasValue)
            {
                return _lastComputedEnvelope.Value;
            }
        }
        finally
        {
            _cacheLock.ExitReadLock();
        }

        // Cache miss – compute with data lock
        _lock.EnterReadLock();
        try
        {
            var binSizeUs = SelectBinSize(viewStartUs, viewEndUs, canvasWidth);
            var result = ComputeAggregatedLevel(binSizeUs, viewStartUs, viewEndUs);

            // Update cache
            _cacheLock.EnterWriteLock();
            try
            {
                _lastRequestedView = (viewStartUs, viewEndUs, canvasWidth);
                _lastComputedEnvelope = result;
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }

            return result;
        }
        finally
        {
            _lock.ExitReadLock();
        }
    }

    public void Append(ulong[] times, double[] values)
    {
        if (times.Length != values.Length)
        {
            throw new ArgumentException("Mismatched array lengths");
        }

        if (times.Length == 0)
        {
            return;
        }

        _lock.EnterWriteLock();
        try
        {
            // Calculate the time range of incoming data for later cache check
            var batchMin = times[0];
            var batchMax = times[0];
            // The batch range is found by scanning, since times need not be sorted; it is used
            // only for the cache check.
            for (int i = 1; i < times.Length; i++)
            {
                if (times[i] < batchMin)
                {
                    batchMin = times[i];
                }

                if (times[i] > batchMax)
                {
                    batchMax = times[i];
                }
            }

            bool reanchored = false;
            foreach (var sample in times.Zip(values, (t, v) => new { T = t, V = v }))
            {
                // Each sample is tested on its own, so the ring resets at the first sample that
                // jumped back and the rest of the batch fills the new window.
                if (IsBeforeClockDiscontinuity(sample.T))
                {
                    ReAnchor(sample.T);
                    reanchored = true;
                }
                InsertIntoBaseLevel(sample.T, sample.V);
            }

            // The upgradeable read lets the cached key be checked and cleared with no other writer
            // in between.
            _cacheLock.EnterUpgradeableReadLock();
            try
            {
                if (_lastRequestedView.HasValue)
                {
                    var (cachedStart, cachedEnd, _) = _lastRequestedView.Value;
                    // E.g. with a cached view of 1000 to 5000 µs, a batch spanning 4800 to 9000
                    // clears the cache and one spanning 6000 to 9000 keeps it.
                    if (reanchored || (batchMax >= cachedStart && batchMin <= cachedEnd))
                    {
                        _cacheLock.EnterWriteLock();
                        try
                        {
                            _lastRequestedView = null;
                            _lastComputedEnvelope = null;
                        }
                        finally
                        {
                            _cacheLock.ExitWriteLock();
                        }
                    }
                }

            }
            finally
            {
                _cacheLock.ExitUpgradeableReadLock();
            }
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    // True if a timestamp is more than capacityUs before the current base-level origin,
    // i.e. outside the active window. A confirmed backward-leap indicator.
    private bool IsBeforeClockDiscontinuity(ulong t)
    {
        // The first two checks need the window to have slid past its anchor and to start more than
        // capacityUs after zero, so the subtraction can't wrap. E.g. capacity 60 s, start 200 s,
        // anchor 0: a sample at 100 s resets the ring, while one at 150 s doesn't and is dropped
        // by InsertIntoBaseLevel.
        return _baseLevel.StartTimeUs > _anchorTimeUs &&
               _baseLevel.StartTimeUs > _capacityUs &&
               t < _baseLevel.StartTimeUs - _capacityUs;
    }

    // Discards all buckets and re-anchors the base-level origin to startTimeUs.
    private void ReAnchor(ulong startTimeUs)
    {
        Array.Fill(_baseLevel.Min, double.PositiveInfinity);
        Array.Fill(_baseLevel.Max, double.NegativeInfinity);
        _baseLevel.StartTimeUs = startTimeUs;
        _baseLevel.Cursor = 0;
        _anchorTimeUs = startTimeUs;
    }

    private void InsertIntoBaseLevel(ulong t, double v)
    {
        var baseLevel = _baseLevel;
        var binSize = baseLevel.BinSizeUs;
        var minArr = baseLevel.Min;
        var maxArr = baseLevel.Max;
        int arrayLength = minArr.Length;
        // For t before StartTimeUs the ulong difference wraps and the cast to long makes it
        // negative, so such samples are dropped.
        long offset = (long)(t - baseLevel.StartTimeUs);
        if (offset < 0)
        {
            return;
        }

        if (offset >= (long)_capacityUs) // time for deallocation  
        {
            // Drop the oldest chunk to make room for the new data
            int discardBins = (int)(Math.Floor((double)(offset - (long)_capacityUs) / (double)binSize) + 1);
            ulong discardedSpan = (ulong)discardBins * binSize;

            // Reset the buckets that are about to be discarded
            for (int i = 0; i < Math.Min(discardBins, arrayLength); i++)
            {
                int idx = (baseLevel.Cursor + i) % arrayLength;
                minArr[idx] = double.PositiveInfinity;
                maxArr[idx] = double.NegativeInfinity;
            }

            baseLevel.StartTimeUs += discardedSpan;
            // The cursor moves by the same count, so it points at the slot of the new first bin.
            baseLevel.Cursor = (baseLevel.Cursor + discardBins) % arrayLength;
            offset = (long)(t - baseLevel.StartTimeUs); // must be recalculated with the new startTime

            // Must re-check validity after adjusting startTime, otherwise index underflow may occur
            if (offset < 0 || offset >= (long)_capacityUs)
            {
                return;
            }
        }

        int rel = (int)Math.Floor((double)(t - baseLevel.StartTimeUs) / binSize);
        // rel counts bins from StartTimeUs; adding Cursor maps that count onto the ring.
        int binIndex = (baseLevel.Cursor + rel) % arrayLength;
        minArr[binIndex] = Math.Min(minArr[binIndex], v);
        maxArr[binIndex] = Math.Max(maxArr[binIndex], v);
    }

    private ulong SelectBinSize(ulong viewStartUs, ulong viewEndUs, uint canvasWidth)
    {
        // ideal is one bin per pixel (gives decent resolution, not too slow)
        ulong idealBinSize = (viewEndUs - viewStartUs) / canvasWidth;
        ulong binSize = _baseBinSizeUs;


        while (true)
        {
            // Grows the width by levelFactor while it stays within the ideal, giving the largest
            // base times a power of the factor not above it, or the base width if the first step
            // is already too wide. E.g. base 10,000 µs, factor 4, a 100 s view over 500 px: the
            // ideal is 200,000, so 40,000 and 160,000 pass, 640,000 stops, and the result is
            // 160,000.
            ulong nextBinSize = (ulong)(binSize * _levelFactor);
            if (nextBinSize > idealBinSize)
            {
                break;
            }

            binSize = nextBinSize;
            if (binSize > 3600000000) // Safety: 1 hour bin size limit
            {
                break;
            }
        }

        return binSize;
    }

    private (ulong[] times, double[] mins, double[] maxs) ComputeAggregatedLevel(ulong binSizeUs, ulong viewStartUs,
        ulong viewEndUs)
    {
        var times = new List<ulong>();
        var mins = new List<double>();
        var maxs = new List<double>();

        // At base width the ring is walked in time order from Cursor, and each filled bin
        // overlapping the view is emitted at its midpoint.
        if (binSizeUs == _baseBinSizeUs)
        {
            int len = _baseLevel.Min.Length;
            for (int i = 0; i < len; i++)
            {
                int idx = (_baseLevel.Cursor + i) % len;
                var binTimeStart = _baseLevel.StartTimeUs + (ulong)i * _baseLevel.BinSizeUs;
                var binTimeEnd = binTimeStart + _baseLevel.BinSizeUs;

                if (binTimeEnd < viewStartUs || binTimeStart > viewEndUs ||
                    !double.IsFinite(_baseLevel.Min[idx]) || !double.IsFinite(_baseLevel.Max[idx]))
                {
                    continue;
                }

                times.Add(binTimeStart + _baseLevel.BinSizeUs / 2);
                mins.Add(_baseLevel.Min[idx]);
                maxs.Add(_baseLevel.Max[idx]);
            }

            return (times.ToArray(), mins.ToArray(), maxs.ToArray());
        }

        // Hierarchical aggregation: read from the base level to compute an approximate envelope for this bin width
        // Cloning a view of the base-level data could improve performance, though it's unlikely to be very slow
        ulong alignedStart = (viewStartUs / binSizeUs) * binSizeUs;
        ulong alignedEnd = ((viewEndUs + binSizeUs - 1) / binSizeUs) * binSizeUs;
        for (ulong binStart = alignedStart; binStart <= alignedEnd; binStart += binSizeUs)
        {
            var binEnd = binStart + binSizeUs; // exclusive

            if (binEnd >= viewStartUs && binStart <= viewEndUs)
            {
                double minVal = double.PositiveInfinity;
                double maxVal = double.NegativeInfinity;
                bool found = false;

                // direct indexing — no intermediate bucket lists for child buckets
                long binStartRel = (long)(binStart - _baseLevel.StartTimeUs);
                long binEndRel = (long)(binEnd - _baseLevel.StartTimeUs);
                int arrLen = _baseLevel.Min.Length;

                // clamp child indexes by boundaries
                long idxStart = Math.Max(0L, binStartRel / (long)_baseBinSizeUs);
                // idxEnd includes the child starting exactly at binEnd; the overlap test skips it.
                long idxEnd = Math.Min(arrLen - 1L, binEndRel / (long)_baseBinSizeUs);

                for (long idx = idxStart; idx <= idxEnd; idx++)
                {
                    int arrIdx = (_baseLevel.Cursor + (int)idx) % arrLen;
                    if (!double.IsFinite(_baseLevel.Min[arrIdx]) || !double.IsFinite(_baseLevel.Max[arrIdx]))
                    {
                        continue;
                    }

                    var childTimeStart = _baseLevel.StartTimeUs + (ulong)idx * _baseBinSizeUs;
                    var childTimeEnd = childTimeStart + _baseBinSizeUs;

                    // Overlap test
                    if (childTimeEnd <= binStart || childTimeStart >= binEnd)
                    {
                        continue;
                    }

                    minVal = Math.Min(minVal, _baseLevel.Min[arrIdx]);
                    maxVal = Math.Max(maxVal, _baseLevel.Max[arrIdx]);
                    found = true;
                }

                // Bins with no filled child are omitted, so the output can have gaps in time.
                if (found)
                {
                    times.Add(binStart + binSizeUs / 2);
                    mins.Add(minVal);
                    maxs.Add(maxVal);
                }
            }
        }

        return (times.ToArray(), mins.ToArray(), maxs.ToArray());
    }

    #region IDisposable Support

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        if (disposing)
        {
            // Free managed resources
            _lock?.Dispose();
            _cacheLock?.Dispose();
            _lastRequestedView = null;
            _lastComputedEnvelope = null;
        }

        _disposed = true;
    }

    #endregion
}
