/*
 * Fixed event IDs, 1000 to 1003, that tag log entries by severity.
 */
using Microsoft.Extensions.Logging;

namespace CanKingService.Misc;

internal static class AppLogEvents
{
    public static EventId Information = 1000;
    public static EventId Warning = 1001;
    public static EventId Error = 1002;
    public static EventId Critical = 1003;
}
