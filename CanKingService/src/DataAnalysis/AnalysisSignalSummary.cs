/*
 * Builds a fixed-size, time-bucketed min/max summary of numeric signal values as frames stream in,
 * so later range queries can be answered without rereading frames. `Observe` anchors bucket 0 at
 * the first frame's time and doubles the bucket width, merging neighbouring buckets, whenever a
 * frame falls past the last bucket. Each (qualified name, source id) pair gets its own `Series`,
 * up to a limit; pairs refused at the limit are remembered so that `TryEnumerate` can decline
 * selections whose data would be incomplete. `TryEnumerate` then maps the stored buckets that
 * overlap a requested range onto view pixel indexes through a callback.
 */
using System.Numerics;

namespace CanKingService.DataAnalysis;

internal sealed class AnalysisSignalSummary
{
    private const ulong InitialBucketWidthUs = 100;
    /// <summary>
    /// Cap on remembered rejected keys; once it is hit, `_rejectionTrackingOverflowed` makes every
    /// selection count as not summarized.
    /// </summary>
    private const int MaxTrackedRejections = 4096;
    private readonly int _bucketCount;
    private readonly int _maxSeries;
    private readonly Dictionary<(string QualifiedName, string SourceId), Series> _series = new();
    /// <summary>
    /// Secondary index from qualified name to all of its per-source series, used when a selection
    /// asks for a name merged across sources.
    /// </summary>
    private readonly Dictionary<string, List<(string SourceId, Series Series)>> _seriesByName = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys refused because `_maxSeries` was reached; `_rejectedNames` holds their names so that
    /// merged-name selections can be checked as well.
    /// </summary>
    private readonly HashSet<(string QualifiedName, string SourceId)> _rejectedKeys = [];
    private readonly HashSet<string> _rejectedNames = new(StringComparer.Ordinal);
    private bool _rejectionTrackingOverflowed;
    private ulong _bucketWidthUs = InitialBucketWidthUs;
    /// <summary>
    /// Time of the first observed frame; bucket i covers `[_baseTimeUs + i*_bucketWidthUs,
    /// _baseTimeUs + (i+1)*_bucketWidthUs)`.
    /// </summary>
    private ulong _baseTimeUs;
    private bool _hasBaseTime;
    private ulong _highestTimeUs;

    public AnalysisSignalSummary(int bucketCount, int maxSeries)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(bucketCount, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSeries, 1);

        // Rounded up to a power of two so that each coarsening step can pair buckets exactly: a
        // request for 1000 buckets gives 1024, then 512 merged pairs.
        _bucketCount = (int)BitOperations.RoundUpToPowerOf2((uint)bucketCount);
        _maxSeries = maxSeries;
    }

    public int BucketCount => _bucketCount;
    public ulong BucketWidthUs => _bucketWidthUs;
    public int SeriesCount => _series.Count;
    /// <summary>
    /// True once any series was refused, even if the refused key could still be tracked.
    /// </summary>
    public bool IsAtSeriesLimit => _rejectedKeys.Count > 0 || _rejectionTrackingOverflowed;
    public ulong HighestTimeUs => _highestTimeUs;

    public void Reset()
    {
        _series.Clear();
        _seriesByName.Clear();
        _rejectedKeys.Clear();
        _rejectedNames.Clear();
        _rejectionTrackingOverflowed = false;
        _bucketWidthUs = InitialBucketWidthUs;
        _baseTimeUs = 0;
        _hasBaseTime = false;
        _highestTimeUs = 0;
    }

    public void Observe(IReadOnlyList<Data.Frame> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);

        foreach (var frame in frames)
        {
            // The base time comes from the first frame, even one with no numeric values, and is
            // only cleared by `Reset`.
            if (!_hasBaseTime)
            {
                _baseTimeUs = frame.TimeUs;
                _hasBaseTime = true;
            }
            if (frame.TimeUs > _highestTimeUs)
            {
                _highestTimeUs = frame.TimeUs;
            }
            if (frame.DoubleSignalValues.IsEmpty)
            {
                continue;
            }

            CoarsenUntilCovered(frame.TimeUs);
            // Frames at or before the base time land in bucket 0; after `CoarsenUntilCovered` the
            // computed index is always below `_bucketCount`.
            var bucketIndex = frame.TimeUs > _baseTimeUs
                ? (int)((frame.TimeUs - _baseTimeUs) / _bucketWidthUs)
                : 0;
            foreach (var (name, value) in frame.DoubleSignalValues)
            {
                // NaN values are skipped, so they neither create a series nor widen a bucket.
                if (double.IsNaN(value.Value))
                {
                    continue;
                }

                var series = GetOrAddSeries(name, frame.SourceId);
                if (series is null)
                {
                    continue;
                }

                // Values are stored as float to halve memory, so large doubles can lose precision
                // or become infinite.
                var numeric = (float)value.Value;
                if (numeric < series.Min[bucketIndex])
                {
                    series.Min[bucketIndex] = numeric;
                }
                if (numeric > series.Max[bucketIndex])
                {
                    series.Max[bucketIndex] = numeric;
                }
            }
        }
    }

    public bool TryEnumerate(
        ulong startTimestampUs,
        ulong endTimestampUs,
        double requestBucketWidthUs,
        uint viewWidthPx,
        bool wholeFileSummarized,
        SignalSummarySelection selection,
        bool allowCoarserBuckets,
        SignalSummaryBucketHandler onBucket,
        out SignalSummaryDecline decline)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(onBucket);

        // The end timestamp is exclusive, so a range with `end <= start` is empty.
        if (viewWidthPx == 0 || endTimestampUs <= startTimestampUs)
        {
            decline = SignalSummaryDecline.NoData;
            return false;
        }
        if (!_hasBaseTime)
        {
            decline = SignalSummaryDecline.NotYetRead;
            return false;
        }
        // Because the end is exclusive, `end = _highestTimeUs + 1` is the furthest range that is
        // fully read; anything later is declined unless the whole file is summarized.
        if (!wholeFileSummarized && endTimestampUs > _highestTimeUs + 1)
        {
            decline = SignalSummaryDecline.NotYetRead;
            return false;
        }
        if (!IsSelectionSummarized(selection))
        {
            decline = SignalSummaryDecline.NotSummarized;
            return false;
        }
        // The stored width is coarser than one view pixel; callers may accept this through
        // `allowCoarserBuckets`.
        if (requestBucketWidthUs < _bucketWidthUs && !allowCoarserBuckets)
        {
            decline = SignalSummaryDecline.TooCoarse;
            return false;
        }

        decline = SignalSummaryDecline.None;
        var firstBucket = startTimestampUs > _baseTimeUs
            ? (long)((startTimestampUs - _baseTimeUs) / _bucketWidthUs)
            : 0L;
        // Bucket span example with base 0 and width 100: start 150 and end 450 give first bucket 1
        // and, from the inclusive end 449, last bucket 4.
        var effectiveEnd = endTimestampUs - 1;
        var lastBucket = effectiveEnd > _baseTimeUs
            ? (long)((effectiveEnd - _baseTimeUs) / _bucketWidthUs)
            : 0L;
        // The range lies entirely before the data or beyond the last bucket; this counts as
        // success with no callbacks.
        if (effectiveEnd < _baseTimeUs || firstBucket >= _bucketCount)
        {
            return true;
        }
        if (lastBucket >= _bucketCount)
        {
            lastBucket = _bucketCount - 1;
        }

        foreach (var (qualifiedName, sourceId, series) in SelectSeries(selection))
        {
            for (long bucket = firstBucket; bucket <= lastBucket; bucket++)
            {
                var value = series.Min[bucket];
                // An untouched bucket still holds +∞/−∞, so `Min > Max` marks it as empty and it
                // is skipped.
                if (value > series.Max[bucket])
                {
                    continue;
                }
                var bucketStartUs = _baseTimeUs + (ulong)bucket * _bucketWidthUs;
                // A bucket that starts before the view start, because of partial overlap, is
                // clamped to pixel 0.
                var gapFromViewUs = bucketStartUs > startTimestampUs
                    ? bucketStartUs - startTimestampUs
                    : 0UL;
                // Pixel index example: a bucket starting 2500 µs after the view start, with 1250
                // µs per pixel, maps to pixel 2, clamped to the last pixel.
                var viewIndex = Math.Min(viewWidthPx - 1, (uint)(gapFromViewUs / requestBucketWidthUs));
                onBucket(qualifiedName, sourceId, viewIndex, value, series.Max[bucket]);
            }
        }

        return true;
    }

    private bool IsSelectionSummarized(SignalSummarySelection selection)
    {
        // Once rejection tracking has overflowed, the rejected sets are incomplete, so no
        // selection can be proven fully summarized.
        if (_rejectionTrackingOverflowed)
        {
            return false;
        }
        if (selection.IncludeAllSignals)
        {
            return _rejectedKeys.Count == 0;
        }
        foreach (var name in selection.MergedNames)
        {
            if (_rejectedNames.Contains(name))
            {
                return false;
            }
        }
        foreach (var key in selection.SourceScopedKeys)
        {
            if (_rejectedKeys.Contains(key))
            {
                return false;
            }
        }
        return true;
    }

    private IEnumerable<(string QualifiedName, string SourceId, Series Series)> SelectSeries(SignalSummarySelection selection)
    {
        if (selection.IncludeAllSignals)
        {
            foreach (var (key, series) in _series)
            {
                yield return (key.QualifiedName, key.SourceId, series);
            }
            yield break;
        }

        // The dedupe set is only needed when both lists are non-empty, because a scoped key may
        // already have been yielded through its merged name.
        var yielded = selection.MergedNames.Count > 0 && selection.SourceScopedKeys.Count > 0
            ? new HashSet<(string QualifiedName, string SourceId)>()
            : null;
        foreach (var qualifiedName in selection.MergedNames)
        {
            if (_seriesByName.TryGetValue(qualifiedName, out var entries))
            {
                foreach (var (sourceId, series) in entries)
                {
                    yielded?.Add((qualifiedName, sourceId));
                    yield return (qualifiedName, sourceId, series);
                }
            }
        }
        foreach (var key in selection.SourceScopedKeys)
        {
            if (yielded?.Contains(key) == true)
            {
                continue;
            }
            if (_series.TryGetValue(key, out var series))
            {
                yield return (key.QualifiedName, key.SourceId, series);
            }
        }
    }

    /// <summary>
    /// Doubles the bucket width until the time fits. With base 0, width 100, 1024 buckets and a
    /// frame at 250,000 µs, the relative index goes 2500, 1250, 625, so the width ends at 400.
    /// </summary>
    private void CoarsenUntilCovered(ulong timeUs)
    {
        if (timeUs <= _baseTimeUs)
        {
            return;
        }

        var relativeTimeUs = timeUs - _baseTimeUs;
        while (relativeTimeUs / _bucketWidthUs >= (ulong)_bucketCount)
        {
            _bucketWidthUs *= 2;
            var mergedBucketCount = _bucketCount / 2;
            foreach (var series in _series.Values)
            {
                for (var i = 0; i < mergedBucketCount; i++)
                {
                    // Buckets 2i and 2i+1 become bucket i; the empty ±∞ values take part without
                    // changing real values.
                    series.Min[i] = Math.Min(series.Min[i * 2], series.Min[i * 2 + 1]);
                    series.Max[i] = Math.Max(series.Max[i * 2], series.Max[i * 2 + 1]);
                }

                // The upper half is reset to the empty sentinels because its contents have moved
                // into the lower half.
                Array.Fill(series.Min, float.PositiveInfinity, mergedBucketCount, _bucketCount - mergedBucketCount);
                Array.Fill(series.Max, float.NegativeInfinity, mergedBucketCount, _bucketCount - mergedBucketCount);
            }
        }
    }

    private Series? GetOrAddSeries(string qualifiedName, string sourceId)
    {
        var key = (qualifiedName, sourceId);
        if (_series.TryGetValue(key, out var existing))
        {
            return existing;
        }
        if (_series.Count >= _maxSeries)
        {
            // Past the tracking cap only the overflow flag is set; the key itself is not recorded.
            if (_rejectedKeys.Count >= MaxTrackedRejections)
            {
                _rejectionTrackingOverflowed = true;
            }
            else if (_rejectedKeys.Add(key))
            {
                _rejectedNames.Add(qualifiedName);
            }
            return null;
        }

        var series = new Series(_bucketCount);
        _series[key] = series;
        if (!_seriesByName.TryGetValue(qualifiedName, out var entries))
        {
            entries = [];
            _seriesByName[qualifiedName] = entries;
        }
        entries.Add((sourceId, series));
        return series;
    }

    private sealed class Series
    {
        public Series(int bucketCount)
        {
            Min = new float[bucketCount];
            Max = new float[bucketCount];
            Array.Fill(Min, float.PositiveInfinity);
            Array.Fill(Max, float.NegativeInfinity);
        }

        public float[] Min { get; }
        public float[] Max { get; }
    }
}
