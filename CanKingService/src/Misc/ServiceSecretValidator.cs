/*
 * Checks a secret string against one rule: 1 to 256 characters, each printable ASCII and none from
 * ForbiddenCharacters; Requirements states the same rule as text.
 */
namespace CanKingService.Misc;

internal static class ServiceSecretValidator
{
    internal const int MaxLength = 256;
    private const string ForbiddenCharacters = "\"'\\`$%";
    internal const string Requirements = "1-256 printable ASCII characters, not including \" ' \\ ` $ or %";

    public static bool IsValid(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > MaxLength)
            return false;

        foreach (char c in value)
        {
            if (c < 0x20 || c > 0x7E || ForbiddenCharacters.Contains(c))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Null gives false; only control characters count, so non-ASCII text passes.
    /// </summary>
    public static bool ContainsControlCharacter(string? value) =>
        value?.Any(char.IsControl) == true;
}
