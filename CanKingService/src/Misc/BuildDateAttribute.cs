/*
 * Assembly attribute that turns a compact build timestamp string into a DateTime when the
 * attribute is constructed.
 */
namespace CanKingService.Misc;

[AttributeUsage(AttributeTargets.Assembly)]
internal class BuildDateAttribute : Attribute
{
    public BuildDateAttribute(string date)
    {
        // Needs exactly fourteen digits, year down to second; any other shape throws
        // FormatException.
        BuildDate = DateTime.ParseExact(
            s: date,
            format: "yyyyMMddHHmmss",
            provider: System.Globalization.CultureInfo.InvariantCulture,
            style: System.Globalization.DateTimeStyles.None);
    }

    public DateTime BuildDate { get; set; }
}
