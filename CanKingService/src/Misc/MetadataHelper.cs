namespace CanKingService.Misc;

using System.Text;

public static class MetadataHelper
{
    // Returns null when the value is empty or isn't valid base64.
    public static string? DecodeBase64Value(string base64Value)
    {
        if (string.IsNullOrEmpty(base64Value))
        {
            return null;
        }

        try
        {
            // Encoding.UTF8 replaces invalid byte sequences instead of throwing, so only malformed
            // base64 reaches the catch.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64Value));
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
