/*
 * Decides whether a measurement frame carries any selected signal, using a table of qualified
 * signal names keyed by source id and built from settings. SetFilter checks the settings and
 * groups the names by source id. Names with no source id go under the empty key, which matches
 * frames from any source. PassFilter gathers the candidate names for the frame's source and lets
 * the frame pass if any of its string or double signal keys is among them. The constructor calls
 * SetFilter, so invalid settings throw during construction.
 */
using CanKingService.Data;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.DataFlows
{
    internal sealed class SignalFilter
    {
        private readonly MeasurementManager _measurementManager;
        /// <summary>
        /// Maps a source id to its selected qualified signal names; the empty-string key holds
        /// names that apply to every source.
        /// </summary>
        private Dictionary<string, string[]> _selectedSignalsPerSource = [];

        public SignalFilter(MeasurementManager measurementManager, SignalFilterSettings filterSettings)
        {
            _measurementManager = measurementManager;
            SetFilter(filterSettings);
        }

        public string[] SelectedSignals =>
            _selectedSignalsPerSource.SelectMany(kvp => kvp.Value).ToArray();

        public bool PassFilter(Frame message)
        {
            // Example: with the table {"": [A], "s1": [B]}, a frame from s1 gets candidates [A, B]
            // and a frame from s2 gets only [A].
            var possibleSignals = _selectedSignalsPerSource
                .Where(s => string.IsNullOrEmpty(s.Key) || s.Key == message.SourceId)
                .SelectMany(s => s.Value).ToArray();

            // A source with no selected signals, and no source-independent ones, has its frames
            // rejected.
            if (possibleSignals.Length == 0)
            {
                return false;
            }

            var stringKeys = message.StringSignalValues.Keys.ToArray();
            var doubleKeys = message.DoubleSignalValues.Keys.ToArray();
            var allKeys = stringKeys.Concat(doubleKeys).ToArray();

            if (allKeys == null)
            {
                return true;
            }

            var anyKeySelected = allKeys.Any(signalKey => possibleSignals.Contains(signalKey));

            if (!anyKeySelected)
            {
                return false;
            }

            return true;
        }

        public void SetFilter(SignalFilterSettings filterSettings)
        {
            var selectedSignals = filterSettings.SelectedSignals.ToArray();
            var sourceIds = filterSettings.SourceIdentifiers.ToArray();
            // Rejects settings with no signals, and settings whose source ids don't pair
            // one-to-one with the signals; an empty source id list is allowed.
            if (selectedSignals.Length == 0 ||
                (sourceIds.Length != 0 && sourceIds.Length != selectedSignals.Length))
            {
                throw _measurementManager.CommandExceptionsService.InvalidSettings();
            }

            _selectedSignalsPerSource = selectedSignals.Select((qualifiedName, index) =>
                {
                    // Signals pair with source ids by position; with no source ids, every signal
                    // goes under the empty key.
                    var sourceId = index < sourceIds.Length ? sourceIds[index] : string.Empty;
                    return (qualifiedName, sourceId);
                })
                .GroupBy(s => s.sourceId, s => s.qualifiedName)
                .ToDictionary(g => g.Key, g => g.ToArray());
        }
    }
}
