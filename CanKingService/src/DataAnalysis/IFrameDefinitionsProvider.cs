/*
 * Supplies frame definitions for given sources, optionally limited to observed ones.
 */
using Kvaser.CanKing.Protos.Frame;

namespace CanKingService.DataAnalysis;

internal interface IFrameDefinitionsProvider
{
    FrameDefinitions GetFrameDefinitions(string[] sourceIdentifiers, bool observedSourcesOnly);
    void ResetObservedSources();
}
