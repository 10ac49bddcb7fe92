using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Signal;

namespace CanKingService.Extensions;

/// <summary>
/// Scans a FrameDefinitions collection and assigns a stable collection handle to every
/// unique (SourceId / ChannelNumber, SignalDefinition.QualifiedName) pair. Construction of the
/// collection expects that QualifiedName is unique for the channel, otherwise, the collection
/// may contain incorrect mappings between handles and signal definitions.
/// </summary>
public sealed class SignalDefinitionCollection
{
    public class SignalDefinitionEntry(int handle, int channelNumber, SignalDefinition signalDefinition)
    {
        /// <summary>Stable managed collection handle assigned during enumeration.</summary>
        public int Handle { get; } = handle;

        /// <summary>The channel index (SourceId in CanKing) this signal belongs to.</summary>
        public int ChannelNumber { get; } = channelNumber;

        /// <summary>The original protobuf definition.</summary>
        public SignalDefinition Definition { get; } = signalDefinition;
    }

    // note that _signalDefinitions list will be ordered by Handle value
    private readonly SignalDefinitionEntry[] _signalDefinitions;
    private int _nextHandle = 0;

    /// <summary>
    /// Handles are numbered from 0 in the order first met: frame, then signal, then source. Two
    /// frames on "a" and "b" with signals X and Y yield a/X=0, b/X=1, a/Y=2, b/Y=3.
    /// </summary>
    public SignalDefinitionCollection(FrameDefinitions frameDefinitions, Dictionary<string, int> sourceIdToChannelNumber)
    {
        Dictionary<string, SignalDefinitionEntry> signalDefinitions = [];

        for (int i = 0; i < frameDefinitions.Items.Count; i++)
        {
            FrameDefinition frameDefinition = frameDefinitions.Items[i];
            if (frameDefinition == null)
            {
                continue; // shouldn't be possible
            }

            for (int s = 0; s < frameDefinition.Signals.Count; s++)
            {
                SignalDefinition signalDefinition = frameDefinition.Signals[s];
                if (signalDefinition == null)
                {
                    continue; // shouldn't be possible
                }

                for (int j = 0; j < frameDefinition.SourceIdentifiers.Count; j++)
                {
                    string sourceId = frameDefinition.SourceIdentifiers[j];
                    if (sourceId == null)
                    {
                        continue; // shouldn't be possible
                    }

                    // An unmapped source produces no entry and uses no handle, so handles stay
                    // dense with no gaps.
                    if (!sourceIdToChannelNumber.TryGetValue(sourceId, out int resolvedChannelNumber))
                    {
                        continue; // source not mapped to a channel, skip this signal for this source
                    }

                    // The key uses the source id, not the resolved channel, so two sources mapped
                    // to the same channel still get separate handles.
                    string compositeKey = $"{sourceId}/{signalDefinition.QualifiedName}";
                    // The first definition seen for a key wins; later duplicates are dropped
                    // without a handle, which keeps the numbering stable.
                    if (!signalDefinitions.ContainsKey(compositeKey))
                    {
                        signalDefinitions[compositeKey] = new SignalDefinitionEntry(_nextHandle++, resolvedChannelNumber, signalDefinition);
                    }
                }
            }
        }

        // Because handles are dense from 0, an entry's index in this array equals its Handle.
        _signalDefinitions = [.. signalDefinitions.Values.OrderBy(entry => entry.Handle)];
    }

    public ReadOnlySpan<SignalDefinitionEntry> AsSpan() => _signalDefinitions.AsSpan();
}
