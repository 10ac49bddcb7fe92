using System.Globalization;
using Kvaser.CanKing.Protos.Frame;

namespace CanKingService.Data;

/// <summary>
/// Converts between <see cref="FixedPosFrameIdentifier"/> and the key of
/// <see cref="Frame.CalculateFixedModeSortableKey()"/>. An identifier field that is not set
/// (flags, mux, direction, source) matches any value.
/// </summary>
public static class FixedPosFrameIdExtensions
{
    // id, CAN flags, LIN flags and mux as 8 hex digits each, then the direction character.
    private const int FixedPartLength = 33;

    /// <summary>
    /// Reads a fixed-mode key back into an identifier; -1 values and an 'f' direction stay unset.
    /// Throws <see cref="FormatException"/> for any other text.
    /// </summary>
    public static FixedPosFrameIdentifier ToFixedPosFrameIdentifier(string key) =>
        TryParse(key, out var identifier) ? identifier : throw new FormatException($"'{key}' is not a fixed-mode frame key.");

    public static bool MatchesFrame(this FixedPosFrameIdentifier identifier, Frame frame) =>
        identifier.MatchesFixedModeSortableKey(frame.CalculateFixedModeSortableKey());

    public static bool MatchesFixedModeSortableKey(this FixedPosFrameIdentifier identifier, string key)
    {
        if (!TryParse(key, out var other))
        {
            return false;
        }
        return identifier.Id == other.Id
               && (!identifier.HasCanFrameFlags || (other.HasCanFrameFlags && identifier.CanFrameFlags == other.CanFrameFlags))
               && (!identifier.HasLinFrameFlags || (other.HasLinFrameFlags && identifier.LinFrameFlags == other.LinFrameFlags))
               && (!identifier.HasMuxValue || (other.HasMuxValue && identifier.MuxValue == other.MuxValue))
               && (!identifier.HasTx || (other.HasTx && identifier.Tx == other.Tx))
               && (string.IsNullOrEmpty(identifier.SourceId)
                   || string.Equals(identifier.SourceId.Replace("-", ""), other.SourceId.Replace("-", ""), StringComparison.OrdinalIgnoreCase));
    }

    private static bool TryParse(string key, out FixedPosFrameIdentifier identifier)
    {
        identifier = new FixedPosFrameIdentifier();
        if (key.Length < FixedPartLength || key.Contains('|')
            || !TryHex(key, 0, out int id) || !TryHex(key, 8, out int canFlags)
            || !TryHex(key, 16, out int linFlags) || !TryHex(key, 24, out int mux))
        {
            return false;
        }
        identifier.Id = id;
        if (canFlags != -1)
        {
            identifier.CanFrameFlags = canFlags;
        }
        if (linFlags != -1)
        {
            identifier.LinFrameFlags = linFlags;
        }
        if (mux != -1)
        {
            identifier.MuxValue = mux;
        }
        switch (key[32])
        {
            case '1':
                identifier.Tx = true;
                break;
            case '0':
                identifier.Tx = false;
                break;
            case 'f':
                break;
            default:
                return false;
        }
        var source = key[FixedPartLength..];
        // Source ids are GUIDs written without dashes; they get them back.
        identifier.SourceId = source.Length == 32 && Guid.TryParseExact(source, "N", out var guid) ? guid.ToString("D") : source;
        return true;
    }

    private static bool TryHex(string key, int start, out int value)
    {
        bool ok = uint.TryParse(key.AsSpan(start, 8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint raw);
        value = unchecked((int)raw);
        return ok;
    }
}
