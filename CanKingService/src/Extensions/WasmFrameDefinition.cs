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
        var signalDefinitions = new FrameDefinition
        {
            Id = (int)Id,
            MessageName = Name,
            MessageQualifiedName = QualifiedName,
            DataLength = (int)DataLength,
            CanFrameFlags = new CanFrameFlags()
        };
        signalDefinitions.CanFrameFlags.Flags.Add(IsExtendedId ? CanFrameFlag.Extended : CanFrameFlag.Standard);

        if (IsCanFd)
        {
            signalDefinitions.CanFrameFlags.Flags.Add(CanFrameFlag.Fd);
            if (IsCanFdWithBRS)
                signalDefinitions.CanFrameFlags.Flags.Add(CanFrameFlag.FdBrs);
        }

        signalDefinitions.SourceIdentifiers.Add(sourceIdentifiers);

        foreach (var wasmSignal in Signals)
            signalDefinitions.Signals.Add(wasmSignal.ToProtoFormat());

        return signalDefinitions;
    }
}
