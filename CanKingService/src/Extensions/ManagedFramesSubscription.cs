using CanKingService.Data;
using Kvaser.CanKing.ServiceExtensionsHost;

namespace CanKingService.Extensions;

/// <summary>
/// Managed copy of an extension's frame subscription. A frame is included when it is an error
/// frame and error frames are asked for, or when it is not an error frame and any id filter
/// matches it: the protocol (0 = any), the extended-id bit for CAN frames, the direction, and
/// <c>(id &amp; mask) == code</c>.
/// </summary>
internal sealed class ManagedFramesSubscription
{
    private readonly bool _includeErrorFrames;
    private readonly FrameIdFilter[] _idFilters;

    public unsafe ManagedFramesSubscription(FramesSubscription nativeStruct)
    {
        _includeErrorFrames = nativeStruct.include_error_frames != 0;
        _idFilters = nativeStruct.id_filters_ptr == null
            ? []
            : new ReadOnlySpan<FrameIdFilter>(nativeStruct.id_filters_ptr, (int)nativeStruct.id_filters_count).ToArray();
    }

    public bool ShouldIncludeFrame(Frame frame)
    {
        if (frame.ErrorFrame)
        {
            return _includeErrorFrames;
        }
        var protocol = ServiceFrameContainer.DetermineProtocol(frame);
        var direction = frame.Tx ? FrameDirection.Tx : FrameDirection.Rx;
        foreach (var filter in _idFilters)
        {
            if ((filter.protocol == (byte)FrameProtocol.Unknown || filter.protocol == (byte)protocol)
                && (protocol == FrameProtocol.Lin || (filter.is_extended_id != 0) == frame.ExtendedId)
                && filter.direction == (byte)direction
                && ((uint)frame.Id & filter.mask) == filter.code)
            {
                return true;
            }
        }
        return false;
    }
}
