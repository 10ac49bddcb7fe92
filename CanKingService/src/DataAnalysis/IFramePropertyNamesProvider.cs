/*
 * Supplies frame property names, each key mapping to an array of names.
 */
namespace CanKingService.DataAnalysis;

internal interface IFramePropertyNamesProvider
{
    IDictionary<string, string[]> GetFramePropertyNames();
}
