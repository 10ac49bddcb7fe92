/*
 * Decides whether a received CAN frame passes, using sets of standard and extended identifiers
 * parsed from comma-separated text. Settings go through SetFilter, which the constructor also
 * calls, into ParseCanIdsArray and ParseFilterType. PassFilter then reads the resulting sets and
 * filter type. Bad settings raise the exception built by the CommandExceptionsService, and the
 * normalized id text is exposed through the string properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CanKingService.Data;
using CanKingService.Exceptions;
using CanKingService.Misc;
using CanKingService.Services;

using Kvaser.CanKing.Protos.Measurement;

namespace CanKingService.DataFlows;

internal sealed class CanMessageFilter
{
    private readonly CommandExceptionsService _commandExceptionsService;
    /// <summary>
    /// Replaced as a whole by SetFilter rather than changed in place, and the public properties
    /// hand out this same instance.
    /// </summary>
    private HashSet<int> _stdCanIds = [];
    private HashSet<int> _extCanIds = [];
    /// <summary>
    /// SetFilter overwrites this or throws before the constructor returns, so the default only
    /// matters until then.
    /// </summary>
    private CanMessageFilterType _filterType = CanMessageFilterType.NotMatch;
    /// <summary>
    /// Normalized text of the parsed ids, empty when the matching settings string is blank.
    /// </summary>
    private string _stdCanIdsString = string.Empty;
    private string _extCanIdsString = string.Empty;

    public CanMessageFilter(CommandExceptionsService commandExceptionsService, CanMessageFilterSettings filterSettings)
    {
        _commandExceptionsService = commandExceptionsService;
        SetFilter(filterSettings);
    }

    public HashSet<int> StandardCanIds => _stdCanIds;
    public string StdCanIdsString => _stdCanIdsString;

    public HashSet<int> ExtendedCanIds => _extCanIds;
    public string ExtCanIdsString => _extCanIdsString;
    public CanMessageFilterType FilterType => _filterType;

    public bool PassFilter(Frame message)
    {
        // A frame flagged neither standard nor extended gets no set and always passes.
        var canIds = message.StandardId ? _stdCanIds
            : message.ExtendedId ? _extCanIds
            : null;

        if (canIds == null)
            return true;

        // With Match, a frame whose id is in its set is rejected; with NotMatch, a frame whose id
        // is absent is rejected. For example, NotMatch with {0x100} passes id 0x100 and drops
        // 0x101.
        if (_filterType == CanMessageFilterType.Match && canIds.Contains(message.Id))
            return false;

        if (_filterType == CanMessageFilterType.NotMatch && !canIds.Contains(message.Id))
            return false;

        return true;
    }

    public void SetFilter(CanMessageFilterSettings filterSettings)
    {
        string canIdsFormatted = string.Empty;

        // A blank string gives an empty set and leaves the formatted text empty.
        _stdCanIds = !string.IsNullOrWhiteSpace(filterSettings.StdCanIds) ? ParseCanIdsArray(filterSettings.StdCanIds, true, out canIdsFormatted) : [];
        _stdCanIdsString = canIdsFormatted;

        // Reset so that a blank extended string does not keep the standard text, since the out
        // value is only written when parsing runs.
        canIdsFormatted = string.Empty;
        _extCanIds = !string.IsNullOrWhiteSpace(filterSettings.ExtCanIds) ? ParseCanIdsArray(filterSettings.ExtCanIds, false, out canIdsFormatted) : [];
        _extCanIdsString = canIdsFormatted;

        // At least one set must be non-empty; the sets and strings above are already replaced when
        // this throws, and the filter type keeps its earlier value.
        if (_stdCanIds.Count == 0 && _extCanIds.Count == 0)
            throw _commandExceptionsService.InvalidSettings();

        _filterType = ParseFilterType(filterSettings.FilterType);
    }

    private HashSet<int> ParseCanIdsArray(string canIds, bool std, out string canIdsFormatted)
    {
        var canIdsList = new List<int>();

        // Only spaces are removed, so "1, 5-7" becomes "1,5-7" before splitting.
        canIds = canIds.Replace(" ", "");
        var canIdsArrayString = canIds.Split(',');

        canIdsFormatted = string.Empty;

        var idStringEnding = std ? string.Empty : "x";
        // The 11-bit limit 0x7FF applies to standard ids and the 29-bit limit 0x1FFFFFFF to
        // extended ids.
        var maxCanIdValue = std ? 0b0000_0111_1111_1111 : 0b0001_1111_1111_1111_1111_1111_1111_1111;

        foreach (string canIdArrayString in canIdsArrayString)
        {
            // A comma goes before every entry except the first.
            if (!string.IsNullOrWhiteSpace(canIdsFormatted))
                canIdsFormatted += ",";

            if (canIdArrayString.Contains('-'))
            {
                string[] canIdsRange = canIdArrayString.Split('-');
                // A range needs exactly two bounds, both within 0..max, with the lower not above
                // the upper, so "7-5" or "1-2-3" throws.
                if (canIdsRange.Length == 2
                    && StringToIntConverter.TryParse(canIdsRange[0], out int id0)
                    && StringToIntConverter.TryParse(canIdsRange[1], out int id1)
                    && id0 <= id1 && id0 >= 0 && id0 <= maxCanIdValue && id1 <= maxCanIdValue)
                {
                    // Inclusive count: 5-7 gives 7 + 1 - 5 = 3 ids, which are 5, 6 and 7.
                    int nbIds = id1 + 1 - id0;
                    canIdsList.AddRange(Enumerable.Range(id0, nbIds));

                    // Hex mode writes at least two uppercase digits, so an extended 5-7 becomes
                    // "05x-07x", while decimal gives "5x-7x".
                    if (StringToIntConverter.UseHexNumericBase == true)
                        canIdsFormatted += $"{id0:X2}{idStringEnding}-{id1:X2}{idStringEnding}";
                    else
                        canIdsFormatted += $"{id0}{idStringEnding}-{id1}{idStringEnding}";
                }
                else
                {
                    throw _commandExceptionsService.InvalidSettings();
                }
            }
            else
            {
                if (StringToIntConverter.TryParse(canIdArrayString, out int id) && id >= 0 && id <= maxCanIdValue)
                {
                    canIdsList.Add(id);

                    if (StringToIntConverter.UseHexNumericBase == true)
                        canIdsFormatted += $"{id:X2}{idStringEnding}";
                    else
                        canIdsFormatted += $"{id}{idStringEnding}";
                }
                else
                {
                    throw _commandExceptionsService.InvalidSettings();
                }
            }
        }
        // Duplicates from overlapping entries collapse here, so "1,1-3" yields {1,2,3}.
        var tmpCanIdsHashSet = new HashSet<int>();
        foreach (var id in canIdsList)
            tmpCanIdsHashSet.Add(id);

        return tmpCanIdsHashSet;
    }

    private CanMessageFilterType ParseFilterType(CanMessageFilterType filterType)
    {
        // Only the two known values pass, and any other enum value, such as an unnamed cast
        // integer, throws.
        if (filterType != CanMessageFilterType.NotMatch && filterType != CanMessageFilterType.Match)
            throw _commandExceptionsService.InvalidSettings();

        return filterType;
    }
}
