/*
 * Holds a CAN frame description and converts it into the protobuf FrameDefinition. The conversion
 * copies the id, names and length, builds the flag list, attaches the given source identifiers and
 * converts each signal through WasmSignalDefinition.ToProtoFormat.
 */
using System.Collections.Generic;

using Kvaser.CanKing.Protos.Frame;

namespace CanKingService.Extensions;

public sealed class WasmFrameDefinition
{
    public uint Id { get; init; }
    public bool IsExtendedId { get; init; }
    public bool IsCanFd { get; init; }
    public bool IsCanFdWithBRS { get; init; }
    public uint DataLength { get; init; }
    public string Name { get; init; } = string.Empty;
    public string QualifiedName { get; init; } = string.Empty;
    public string Comment { get; init; } = string.Empty;
    public IReadOnlyList<WasmSignalDefinition> Signals { get; init; } = [];

    public FrameDefinition ToProtoFormat(IEnumerable<string> sourceIdentifiers)
    {
        // Id and DataLength are cast from uint to int for the proto fields.
        var frameDefinition = new FrameDefinition
        {
            Id = (int)Id,
            MessageName = Name,
            MessageQualifiedName = QualifiedName,
            DataLength = (int)DataLength,
            CanFrameFlags = new CanFrameFlags()
        };
        // Exactly one of Extended or Standard is always added, before any FD flags.
        frameDefinition.CanFrameFlags.Flags.Add(IsExtendedId ? CanFrameFlag.Extended : CanFrameFlag.Standard);

        if (IsCanFd)
        {
            frameDefinition.CanFrameFlags.Flags.Add(CanFrameFlag.Fd);
            // The BRS flag is only added alongside the FD flag, so a non-FD frame never carries
            // it.
            if (IsCanFdWithBRS)
                frameDefinition.CanFrameFlags.Flags.Add(CanFrameFlag.FdBrs);
        }

        frameDefinition.SourceIdentifiers.Add(sourceIdentifiers);

        foreach (var wasmSignal in Signals)
            frameDefinition.Signals.Add(wasmSignal.ToProtoFormat());

        return frameDefinition;
    }
}
