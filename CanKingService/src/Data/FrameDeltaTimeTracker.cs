using System.Collections.Concurrent;

namespace CanKingService.Data;

/// <summary>
/// Tracks frame timestamps and stores the delta from the previous
/// frame instance in microseconds.
/// </summary>
public sealed class FrameDeltaTimeTracker
{
    /// <summary>
    /// Two frames share a delta chain only when every field here matches, so the same ID from
    /// another source or direction is timed separately.
    /// </summary>
    private readonly record struct FrameIdentity(
        int Id,
        int CanFlags,
        int LinFlags,
        int MuxValue,
        sbyte Direction,
        string SourceId)
    {
        public static FrameIdentity Of(Frame frame)
        {
            // These flag bits are masked out so frames that differ only in them still count as the
            // same identity; -1 marks a frame with no CAN flags.
            int canFlags = frame.CanFrameFlags is { } flags
                ? (int)flags & ~(int)(Kvaser.Sdk.Can.CanFrameFlags.TxAck | Kvaser.Sdk.Can.CanFrameFlags.LocalTxAck | Kvaser.Sdk.Can.CanFrameFlags.FdEsi)
                : -1;
            // Bit 0 of the LIN flags is ignored for identity; -1 marks a frame with no LIN flags.
            int linFlags = frame.LinFrameFlags is { } lflags
                ? (int)lflags & ~(int)Kvaser.Sdk.Lin.LinFrameFlags.Tx
                : -1;

            return new FrameIdentity(
                frame.Id,
                canFlags,
                linFlags,
                frame.MuxValue ?? -1,
                frame.Tx ? (sbyte)1 : (sbyte)0,
                frame.SourceId);
        }
    }

    private readonly ConcurrentDictionary<FrameIdentity, ulong> _latestTimestamps = new();

    /// <summary>
    /// Updates the delta time property of a frame based on previously tracked timestamps.
    /// </summary>
    /// <param name="frame">Frame containing a new timestamp.</param>
    public void Update(Frame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        var identity = FrameIdentity.Of(frame);

        // The delta is only set when the new timestamp is strictly later, so a repeated or earlier
        // timestamp leaves DeltaTimeUs unchanged but still becomes the new reference.
        if (_latestTimestamps.TryGetValue(identity, out ulong previous) && previous < frame.TimeUs)
        {
            frame.DeltaTimeUs = frame.TimeUs - previous;
        }
        _latestTimestamps[identity] = frame.TimeUs;
    }

    /// <summary>
    /// Clears all tracked frame timestamps.
    /// </summary>
    public void Reset() => _latestTimestamps.Clear();
}
