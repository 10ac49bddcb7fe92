using System.Collections.Generic;

namespace CanKingService.Services;

/// <summary>
/// Holds the hash keys for the signed content packages that are available.
/// </summary>
internal static class ExtensionLegacyBundles
{
    /// <summary>
    /// Keys are uppercase hex SHA-256 strings of bundled packages, and values are display names;
    /// lookups are case-sensitive.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SignedContentHashes = new Dictionary<string, string>
    {
        { "69A1D7833399386161411B78DCA5B5637E04F377E1D14077F0B71EB810E89441", "Signal Plot 1.2.0" },
        { "F892B4B554BA04E6C6DBA7C14F7EED3A95036EB09385738B5A67749EF49B972D", "ISO-TP Annotator 1.1.0" },
        { "173D749B0685E8443D51D2053530AC547B6D8664AD2DF1D5F9810952A8BCA79C", "J1939 TP Annotator 1.1.0" },
    };
}
