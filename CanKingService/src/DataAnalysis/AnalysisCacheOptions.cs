using System;
using System.Numerics;

namespace CanKingService.DataAnalysis;

/// <summary>
/// Tunable parameters for the internal frame buffer used by Data Analysis jobs. Lowering
/// <see cref="MaxFrames"/> reduces memory usage at the cost of less history available for
/// look-back workloads.
/// </summary>
internal sealed record AnalysisCacheOptions {

    public static AnalysisCacheOptions Default { get; } = new();

    /// <summary>Default maximum number of frames retained in memory (50,000).</summary>
    public const int DefaultMaxFrames = 50_000;

    /// <summary>Default number of frames loaded in each batch load (5,000).</summary>
    public const int DefaultPrefetchBatchSize = 5_000;

    /// <summary>Maximum number of frames retained in memory.</summary>
    public int MaxFrames { get; init; } = DefaultMaxFrames;

    /// <summary>Enables background prefetching for batch workloads.</summary>
    public bool PrefetchEnabled { get; init; } = true;

    /// <summary>
    /// Number of frames loaded from the measurement file for each batch load and prefetch. Larger
    /// batches mean fewer file reads; smaller batches keep read latency low.
    /// </summary>
    public int PrefetchBatchSize { get; init; } = DefaultPrefetchBatchSize;

    /// <summary>Enables the signal summary index.</summary>
    public bool SignalSummaryEnabled { get; init; } = true;

    /// <summary>Number of summary buckets kept per signal series.</summary>
    public int SignalSummaryBuckets { get; init; } = DefaultSignalSummaryBuckets;

    /// <summary>Maximum number of signal series the summary index tracks.</summary>
    public int? MaxSignalSummarySeries { get; init; }

    /// <summary>
    /// An explicit MaxSignalSummarySeries always wins and is raised to at least 1. Otherwise the
    /// count comes from the memory budget. With the defaults, 16,384 buckets × 8 bytes is 131,072
    /// bytes per series, and 67,108,864 ÷ 131,072 gives 512 series.
    /// </summary>
    public int ResolveMaxSignalSummarySeries() {
        if (MaxSignalSummarySeries is int value) {
            return Math.Max(1, value);
        }

        // Zero or negative bucket settings become 2 before rounding. A value that is not a power
        // of two rounds up, for example 10,000 to 16,384. Working in long keeps the later
        // multiplication by 8 from overflowing.
        long bucketCount = BitOperations.RoundUpToPowerOf2((uint)Math.Max(2, SignalSummaryBuckets));
        long byMemoryBudget = SignalSummaryBudgetBytes / (bucketCount * SignalSummaryBytesPerBucket);
        // A small, zero or negative budget still yields 32 series. The upper bound makes the cast
        // to int lossless.
        return (int)Math.Clamp(byMemoryBudget, MinSignalSummarySeries, int.MaxValue);
    }

    public const int DefaultSignalSummaryBuckets = 16_384;

    /// <summary>
    /// Byte footprint of one summary bucket (an 8-byte double). Used to derive the default
    /// series budget.
    /// </summary>
    private const int SignalSummaryBytesPerBucket = 8;

    /// <summary>Floor for the memory-derived series budget.</summary>
    private const int MinSignalSummarySeries = 32;

    /// <summary>
    /// Memory budget for the summary index (default 64 MB). The series budget defaults to
    /// <c>budget ÷ (<see cref="SignalSummaryBuckets"/> rounded up to a power of two × 8 bytes)</c>,
    /// clamped to at least 32. <see cref="MaxSignalSummarySeries"/> overrides this with an
    /// explicit count.
    /// </summary>
    public const long DefaultSignalSummaryBudgetBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Allows Data Analysis to re-read envelope files that were written while capturing for
    /// measurement view.
    /// </summary>
    public bool EnvelopeFileRescanEnabled { get; init; }

    /// <summary>Memory budget in bytes for the summary index.</summary>
    public long SignalSummaryBudgetBytes { get; init; } = DefaultSignalSummaryBudgetBytes;
}
