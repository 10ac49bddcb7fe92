/*
 * Records, under a lock, which source ids have been seen for each definition key, keeping each id
 * once in first-seen order. Null or empty keys are ignored. `GetSources` returns a copy, so
 * callers can use the array while other threads keep observing; an unknown key yields an empty
 * array.
 */
namespace CanKingService.DataAnalysis;

internal sealed class ObservedFrameSources
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, List<string>> _sourcesByKey = new(StringComparer.Ordinal);

    public void Observe(string definitionKey, string sourceId)
    {
        if (string.IsNullOrEmpty(definitionKey))
        {
            return;
        }

        lock (_lock)
        {
            if (!_sourcesByKey.TryGetValue(definitionKey, out var sources))
            {
                sources = [];
                _sourcesByKey[definitionKey] = sources;
            }
            // A linear check keeps the list free of duplicates; it is cheap while each key has few
            // sources.
            if (!sources.Contains(sourceId))
            {
                sources.Add(sourceId);
            }
        }
    }

    public string[] GetSources(string definitionKey)
    {
        lock (_lock)
        {
            return _sourcesByKey.TryGetValue(definitionKey, out var sources) ? sources.ToArray() : [];
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _sourcesByKey.Clear();
        }
    }
}
