/*
 * Turns parallel lists of signal names and source ids into a selection. Names whose position has
 * no source id, or an empty one, are merged across sources; the others are scoped to their (name,
 * source id) pair. An empty name list means all signals. The sets are ordinal and drop duplicates,
 * so repeated entries collapse.
 */
namespace CanKingService.DataAnalysis;

internal sealed class SignalSummarySelection
{
    private SignalSummarySelection(
        bool includeAllSignals,
        HashSet<string> mergedNames,
        HashSet<(string QualifiedName, string SourceId)> sourceScopedKeys)
    {
        IncludeAllSignals = includeAllSignals;
        MergedNames = mergedNames;
        SourceScopedKeys = sourceScopedKeys;
    }

    public bool IncludeAllSignals { get; }
    public IReadOnlySet<string> MergedNames { get; }
    public IReadOnlySet<(string QualifiedName, string SourceId)> SourceScopedKeys { get; }

    public static SignalSummarySelection Create(IReadOnlyList<string> signalQualifiedNames, IReadOnlyList<string> sourceIdentifiers)
    {
        ArgumentNullException.ThrowIfNull(signalQualifiedNames);
        ArgumentNullException.ThrowIfNull(sourceIdentifiers);

        var mergedNames = new HashSet<string>(StringComparer.Ordinal);
        var sourceScopedKeys = new HashSet<(string QualifiedName, string SourceId)>();
        for (var i = 0; i < signalQualifiedNames.Count; i++)
        {
            // Pairing is by position. For example, names [a, b, c] with sources ["", "s1"] make a
            // and c merged and (b, s1) scoped.
            var sourceId = i < sourceIdentifiers.Count ? sourceIdentifiers[i] : string.Empty;
            if (string.IsNullOrEmpty(sourceId))
            {
                mergedNames.Add(signalQualifiedNames[i]);
            }
            else
            {
                sourceScopedKeys.Add((signalQualifiedNames[i], sourceId));
            }
        }

        // Only an empty name list selects all signals; a non-empty list never does, even if it
        // yields empty sets.
        return new(signalQualifiedNames.Count == 0, mergedNames, sourceScopedKeys);
    }
}
