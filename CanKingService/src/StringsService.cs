using Microsoft.Extensions.Localization;

namespace CanKingService;

/// <summary>
/// Looks up the service's user-facing texts (<c>Strings.resx</c>) in the current UI culture.
/// </summary>
public sealed class StringsService(IStringLocalizer<Strings> localizer)
{
    /// <summary>The text for <paramref name="key"/>; the key itself when it is unknown.</summary>
    public string this[string key] => localizer[key];

    /// <summary>The text for <paramref name="key"/> with <paramref name="args"/> filled in.</summary>
    public string this[string key, params object[] args] => localizer[key, args];
}
