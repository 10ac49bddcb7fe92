using System.Globalization;

namespace CanKingService.Misc;

/// <summary>
/// Converts raw strings to integers. A string that starts with "0x" is converted as a
/// hexadecimal number, any other string in the numeric base the current call asked for
/// (decimal unless <see cref="UseHexNumericBase"/> is true).
/// </summary>
public static class StringToIntConverter
{
    private static readonly AsyncLocal<bool?> _useHexNumericBase = new();

    /// <summary>
    /// Held per async flow, so each call keeps its own numeric base.
    /// </summary>
    /// <seealso cref="TryParse"/>
    public static bool? UseHexNumericBase { get => _useHexNumericBase.Value; set => _useHexNumericBase.Value = value; }

    /// <summary>
    /// Tries to convert a string to an integer.
    /// </summary>
    /// <param name="value">The string to attempt parsing.</param>
    /// <param name="result">The integer that the string was converted to, if the conversion succeeded.</param>
    public static bool TryParse(string value, out int result)
    {
        string trimmed = value.Trim();
        // The "0x" prefix is checked without regard to case; the value is read as hexadecimal and
        // only the prefix is stripped.
        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return int.TryParse(trimmed[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result);
        else
            return int.TryParse(trimmed, UseHexNumericBase == true ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }
}
