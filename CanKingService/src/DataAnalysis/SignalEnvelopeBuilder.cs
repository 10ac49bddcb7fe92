/*
 * Produces per-signal min/max envelopes for a time range split into one bucket per view pixel. It
 * first asks the session's `AnalysisSignalSummary` for buckets at pixel resolution. If the summary
 * is too coarse, it tries cached frames, then either accepts the coarser summary or, when file
 * rescans are allowed or the summary declined for another reason, reads frames from the session.
 * Both paths feed the same `EnvelopeAccumulator` map, keyed by (name, source id); an empty source
 * id marks an envelope merged across all sources.
 */
using Kvaser.CanKing.Protos.DataAnalysis;

namespace CanKingService.DataAnalysis;

internal static class SignalEnvelopeBuilder
{
    public static GetAnalysisSignalEnvelopesResponse Build(
        AnalysisSession session,
        IReadOnlyList<string> signalQualifiedNames,
        IReadOnlyList<string> sourceIdentifiers,
        ulong startTimestampUs,
        ulong endTimestampUs,
        uint viewWidthPx,
        CancellationToken cancellationToken = default)
    {
        var response = new GetAnalysisSignalEnvelopesResponse();
        // With zero pixels or an empty exclusive range, an empty response is returned.
        if (viewWidthPx == 0 || endTimestampUs <= startTimestampUs)
        {
            return response;
        }

        var selection = SignalSummarySelection.Create(signalQualifiedNames, sourceIdentifiers);
        var includeAllSignals = selection.IncludeAllSignals;
        var mergedSignals = selection.MergedNames;
        var sourceScopedSignals = selection.SourceScopedKeys;
        // Pixel width in µs with a floor of 1. For example, 0 to 1,000,000 µs over 800 px gives
        // 1250 µs per bucket.
        var bucketWidthUs = Math.Max(1.0, (endTimestampUs - startTimestampUs) / (double)viewWidthPx);
        var buckets = new Dictionary<(string, string), EnvelopeAccumulator>();
        if (session.TryEnumerateSignalSummary(
            startTimestampUs,
            endTimestampUs,
            bucketWidthUs,
            viewWidthPx,
            selection,
            false,
            ObserveBucket,
            out var decline,
            cancellationToken))
        {
            return BuildResponse(response, buckets, startTimestampUs, bucketWidthUs);
        }

        if (decline == SignalSummaryDecline.TooCoarse)
        {
            // When the summary is too coarse, frames already cached from the start time are tried
            // before touching the file.
            if (session.TryReadFramesInCachedRange(startTimestampUs, ObserveFrames, cancellationToken: cancellationToken))
            {
                return BuildResponse(response, buckets, startTimestampUs, bucketWidthUs);
            }
            // Without permission to rescan the file, the coarser summary is accepted by passing
            // `allowCoarserBuckets` as true.
            if (!session.AllowEnvelopeFileRescan)
            {
                session.TryEnumerateSignalSummary(
                    startTimestampUs,
                    endTimestampUs,
                    bucketWidthUs,
                    viewWidthPx,
                    selection,
                    true,
                    ObserveBucket,
                    out _,
                    cancellationToken);
                return BuildResponse(response, buckets, startTimestampUs, bucketWidthUs);
            }
        }
        // Reached for every decline other than the handled TooCoarse cases, and when rescans are
        // allowed; this path reads frames at or after the start.
        session.ReadFramesAtOrAfter(startTimestampUs, ObserveFrames, cancellationToken: cancellationToken);
        return BuildResponse(response, buckets, startTimestampUs, bucketWidthUs);

        void ObserveBucket(string qualifiedName, string sourceId, uint bucketIndex, double minValue, double maxValue)
        {
            // A signal can feed both its merged envelope, keyed with an empty source id, and a
            // source-scoped envelope when both were requested.
            if (includeAllSignals || mergedSignals.Contains(qualifiedName))
            {
                // A summary bucket carries a min and a max, so both are added to widen the pixel's
                // envelope.
                Accumulate(buckets, (qualifiedName, string.Empty), viewWidthPx, bucketIndex, minValue);
                Accumulate(buckets, (qualifiedName, string.Empty), viewWidthPx, bucketIndex, maxValue);
            }
            if (sourceScopedSignals.Contains((qualifiedName, sourceId)))
            {
                Accumulate(buckets, (qualifiedName, sourceId), viewWidthPx, bucketIndex, minValue);
                Accumulate(buckets, (qualifiedName, sourceId), viewWidthPx, bucketIndex, maxValue);
            }
        }

        bool ObserveFrames(IReadOnlyList<Data.Frame> frames)
        {
            foreach (var frame in frames)
            {
                // The range is half-open, so frames at `endTimestampUs` are excluded.
                if (frame.TimeUs < startTimestampUs || frame.TimeUs >= endTimestampUs)
                {
                    continue;
                }
                // Example: start 0, 1250 µs per pixel and a frame at 5000 µs give pixel 4; the
                // index is clamped to the last pixel.
                var bucketIndex = Math.Min(viewWidthPx - 1, (uint)((frame.TimeUs - startTimestampUs) / bucketWidthUs));
                foreach (var (qualifiedName, value) in frame.DoubleSignalValues)
                {
                    if (double.IsNaN(value.Value))
                    {
                        continue;
                    }
                    if (includeAllSignals || mergedSignals.Contains(qualifiedName))
                    {
                        Accumulate(buckets, (qualifiedName, string.Empty), viewWidthPx, bucketIndex, value.Value);
                    }
                    if (sourceScopedSignals.Contains((qualifiedName, frame.SourceId)))
                    {
                        Accumulate(buckets, (qualifiedName, frame.SourceId), viewWidthPx, bucketIndex, value.Value);
                    }
                }
            }
            // Returns true while more frames may be needed, that is, when the batch was empty or
            // its last frame is still before the end.
            return frames.Count == 0 || frames[^1].TimeUs < endTimestampUs;
        }
    }

    /// <summary>
    /// Only keys that received at least one value have accumulators, so unrequested or absent
    /// signals produce no envelope.
    /// </summary>
    private static GetAnalysisSignalEnvelopesResponse BuildResponse(
        GetAnalysisSignalEnvelopesResponse response,
        Dictionary<(string, string), EnvelopeAccumulator> buckets,
        ulong startTimestampUs, double bucketWidthUs)
    {
        foreach (var (key, accumulator) in buckets)
        {
            var (qualifiedName, sourceId) = key;
            response.Envelopes.Add(accumulator.ToEnvelope(qualifiedName, sourceId, startTimestampUs, bucketWidthUs));
        }

        return response;
    }

    /// <summary>
    /// Creates the accumulator on first use, sized to one slot per pixel.
    /// </summary>
    private static void Accumulate(Dictionary<(string, string), EnvelopeAccumulator> buckets, (string QualifiedName, string SourceId) key, uint viewWidthPx, uint bucketIndex, double value)
    {
        if (!buckets.TryGetValue(key, out var accumulator))
        {
            accumulator = new EnvelopeAccumulator(viewWidthPx);
            buckets[key] = accumulator;
        }

        accumulator.Add(bucketIndex, value);
    }

    private sealed class EnvelopeAccumulator
    {
        private readonly double[] _min;
        private readonly double[] _max;
        /// <summary>
        /// Marks pixels that received any value, so empty pixels can be left out of the envelope.
        /// </summary>
        private readonly bool[] _touched;
        public EnvelopeAccumulator(uint bucketCount)
        {
            _min = InitArray(bucketCount, double.PositiveInfinity);
            _max = InitArray(bucketCount, double.NegativeInfinity);
            _touched = new bool[(int)bucketCount];
        }

        private static double[] InitArray(uint length, double value)
        {
            var array = new double[(int)length];
            Array.Fill(array, value);

            return array;
        }

        public void Add(uint bucketIndex, double value)
        {
            _min[bucketIndex] = Math.Min(_min[bucketIndex], value);
            _max[bucketIndex] = Math.Max(_max[bucketIndex], value);
            _touched[bucketIndex] = true;
        }

        public AnalysisSignalEnvelope ToEnvelope(string qualifiedName, string sourceId, ulong startTimestampUs, double bucketWidthUs)
        {
            var envelope = new AnalysisSignalEnvelope { SignalQualifiedName = qualifiedName, SourceIdentifier = sourceId };
            for (var i = 0; i < _touched.Length; i++)
            {
                if (!_touched[i])
                {
                    continue;
                }
                // The pixel start time is truncated to whole µs. For example, pixel 3 with 1250.5
                // µs per pixel gives start + 3751.
                envelope.TimestampsUs.Add(startTimestampUs + (ulong)(i * bucketWidthUs));
                envelope.MinValues.Add(_min[i]);
                envelope.MaxValues.Add(_max[i]);
            }

            return envelope;
        }
    }
}
