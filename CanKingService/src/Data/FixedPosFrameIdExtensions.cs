using System.Globalization;
using Kvaser.CanKing.Protos.Frame;

namespace CanKingService.Data;

/// <summary>
/// Converts between <see cref="FixedPosFrameIdentifier"/> and the keys of
/// <see cref="Frame.CalculateFixedModeSortableKey()"/> and <see cref="Frame.CalculateMessageIdentityKey"/>.
/// An identifier with a message qualified name stands for a matched message, one without it for a
/// raw id. An identifier field that is not set (flags, mux, direction, source) matches any value.
/// </summary>
public static class FixedPosFrameIdExtensions
{
    /// <summary>
    /// Reads a key back into an identifier; -1 values and an 'f' direction stay unset.
    /// Throws <see cref="FormatException"/> for any other text.
    /// </summary>
    public static FixedPosFrameIdentifier ToFixedPosFrameIdentifier(string key) =>
        TryParse(key, out var identifier) ? identifier : throw new FormatException($"'{key}' is not a frame key.");

    /// <summary>
    /// Matches the frame's raw id key, or the key of the message it was matched to.
    /// </summary>
    public static bool MatchesFrame(this FixedPosFrameIdentifier identifier, Frame frame) =>
        identifier.MatchesFixedModeSortableKey(frame.CalculateFixedModeSortableKey())
        || (!string.IsNullOrEmpty(frame.MatchedMessageQualifiedName)
            && identifier.MatchesFixedModeSortableKey(Frame.CalculateMessageIdentityKey(frame.MatchedMessageQualifiedName, frame.MuxValue, frame.Tx, frame.SourceId)));

    public static bool MatchesFixedModeSortableKey(this FixedPosFrameIdentifier identifier, string key)
    {
        if (!TryParse(key, out var other) || identifier.HasMessageQualifiedName != other.HasMessageQualifiedName)
        {
            return false;
        }
        return (identifier.HasMessageQualifiedName
                   ? identifier.MessageQualifiedName == other.MessageQualifiedName
                   : identifier.Id == other.Id
                     && (!identifier.HasCanFrameFlags || (other.HasCanFrameFlags && identifier.CanFrameFlags == other.CanFrameFlags))
                     && (!identifier.HasLinFrameFlags || (other.HasLinFrameFlags && identifier.LinFrameFlags == other.LinFrameFlags)))
               && (!identifier.HasMuxValue || (other.HasMuxValue && identifier.MuxValue == other.MuxValue))
               && (!identifier.HasTx || (other.HasTx && identifier.Tx == other.Tx))
               && (string.IsNullOrEmpty(identifier.SourceId)
                   || string.Equals(identifier.SourceId.Replace("-", ""), other.SourceId.Replace("-", ""), StringComparison.OrdinalIgnoreCase));
    }

    private static bool TryParse(string key, out FixedPosFrameIdentifier identifier)
    {
        identifier = new FixedPosFrameIdentifier();
        // A message key is mux, direction and source, then '|' and the qualified name; a raw key is
        // id, CAN flags, LIN flags and mux as 8 hex digits each, then direction and source.
        int separator = key.IndexOf('|');
        int muxStart = separator >= 0 ? 0 : 24;
        if (key.Length < muxStart + 9 || (separator >= 0 && separator < 9) || !TryHex(key, muxStart, out int mux))
        {
            return false;
        }
        if (separator >= 0)
        {
            identifier.MessageQualifiedName = key[(separator + 1)..];
        }
        else if (TryHex(key, 0, out int id) && TryHex(key, 8, out int canFlags) && TryHex(key, 16, out int linFlags))
        {
            identifier.Id = id;
            if (canFlags != -1)
            {
                identifier.CanFrameFlags = canFlags;
            }
            if (linFlags != -1)
            {
                identifier.LinFrameFlags = linFlags;
            }
        }
        else
        {
            return false;
        }
        if (mux != -1)
        {
            identifier.MuxValue = mux;
        }
        switch (key[muxStart + 8])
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
        var source = separator >= 0 ? key[9..separator] : key[(muxStart + 9)..];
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
