/*
 * Holds one CAN frame with its decoded metadata and converts it either into the streamed Frame
 * message or into a kvmlib LogMsg for logging. The Flag bitfield drives both conversions: the
 * helper properties test single bits, ToFrame lists each CanFrameFlag value whose bits are all
 * set, and ToLogMsg copies Flag as it stands. MessageName and the dictionaries are filled after
 * construction, so ToFrame includes them only if it runs after they are set.
 */
using Kvaser.CanKing.Protos.Frame;
using System.Text;
using ULib = Kvaser.KvmLib.Kvmlib;

namespace CanKingService.Data;

public sealed record CanFrameRecord(
    int Id,
    int ChannelNo,
    string SourceId,
    string SourceName,
    byte[] Data,
    int DataLength,
    int Dlc,
    int Flag,
    double Time)
{
    /// <summary>
    /// Classic CAN allows 0 to 8 data bytes; the larger values are the CAN FD lengths.
    /// </summary>
    public static readonly int[] ValidDataLengths = new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 12, 16, 20, 24, 32, 48, 64 };

    public string MessageName { get; set; } = string.Empty;
    public Dictionary<string, string> StringProperties { get; init; } = [];
    public Dictionary<string, double> DoubleProperties { get; init; } = [];
    public Dictionary<string, StringValue> StringSignalValues { get; init; } = [];
    public Dictionary<string, DoubleValue> DoubleSignalValues { get; init; } = [];

    public bool StandardId => (Flag & 0x2) != 0;
    public bool ExtendedId => (Flag & 0x4) != 0;
    public bool ErrorFrame => (Flag & 0x20) != 0;
    public bool Tx => (Flag & 0x10000000) != 0;
    /// <summary>
    /// True when either bit 0x200 or bit 0x400 is set.
    /// </summary>
    public bool Overrun => (Flag & 0x600) != 0;

    public Frame ToFrame(string streamId)
    {
        Frame frame = new()
        {
            Id = ErrorFrame ? -1 : Id,
            MessageName = MessageName,
            StreamId = streamId,
            SourceId = SourceId,
            SourceName = SourceName,
            Time = Time,
            Tx = Tx,
            Dlc = Dlc,
            CanFrameFlags = new(),
            HashCode = GetHashCode(),
        };

        // Only the first DataLength bytes are sent, so Data must be at least that long or indexing
        // throws.
        for (int i = 0; i < DataLength; i++)
        {
            frame.Data.Add(Data[i]);
        }

        foreach (var flag in Enum.GetValues<CanFrameFlag>())
        {
            // A flag counts only when all of its bits are set in Flag, and an enum value of 0
            // would match every frame.
            if ((flag & (CanFrameFlag)Flag) == flag)
            {
                frame.CanFrameFlags.Flags.Add(flag);
            }
        }

        foreach (var (name, value) in StringProperties)
        {
            frame.Properties.Add(new FrameProperty() { Name = name, StringValue = value });
        }

        foreach (var (name, value) in DoubleProperties)
        {
            frame.Properties.Add(new FrameProperty() { Name = name, DoubleValue = value });
        }

        foreach (var (qualifiedName, signal) in StringSignalValues)
        {
            frame.SignalValues.Add(new SignalValue() { QualifiedName = qualifiedName, Name = signal.Name, Unit = signal.Unit, StringValue = signal.Value });
        }

        foreach (var (qualifiedName, signal) in DoubleSignalValues)
        {
            frame.SignalValues.Add(new SignalValue() { QualifiedName = qualifiedName, Name = signal.Name, Unit = signal.Unit, DoubleValue = signal.Value });
        }

        return frame;
    }

    public ULib.LogMsg ToLogMsg(int channel)
    {
        ULib.LogMsg logMsg = new()
        {
            id = Id,
            timeStamp = (long)(Time * 1e9),
            channel = channel,
            dlc = DataLength,
            flags = Flag
        };

        if (Tx)
        {
            logMsg.flags |= 0x40;
        }

        if (DataLength > 0)
        {
            // Copies at most 64 bytes, the CAN FD maximum.
            System.Array.Copy(Data, logMsg.data, Math.Min(DataLength, 64));
        }

        return logMsg;
    }

    public override int GetHashCode() => HashCode.Combine(SourceId, Id, Time, Tx, Flag);

    public override string ToString()
    {
        StringBuilder sb = new();

        sb.Append(nameof(CanFrameRecord));
        sb.Append(" { ");
        // PrintMembers returns true when it wrote any member, so a space goes before the closing
        // brace.
        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }

        sb.Append('}');
        return sb.ToString();
    }

}
