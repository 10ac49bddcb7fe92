/*
 * Callback receiving one signal's minimum and maximum for a source's bucket index.
 */
namespace CanKingService.DataAnalysis;

internal delegate void SignalSummaryBucketHandler(
    string qualifiedName,
    string sourceId,
    uint bucketIndex,
    double minValue,
    double maxValue);
