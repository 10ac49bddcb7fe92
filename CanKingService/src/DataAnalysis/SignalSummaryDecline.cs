/*
 * Enumerates reasons a signal summary can be declined, with None as the zero default.
 */
namespace CanKingService.DataAnalysis;

internal enum SignalSummaryDecline
{
    None = 0,

    NoData,
    NotYetRead,
    NotSummarized,
    TooCoarse,
}
