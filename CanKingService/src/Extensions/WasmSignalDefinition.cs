/*
 * Holds a signal description, with optional layout, scaling and enum tables, and converts it into
 * the protobuf SignalDefinition. ToProtoFormat fills each field and substitutes defaults where
 * parts are absent. The two static helpers map the layout's byte-order and data-type codes to
 * proto enums.
 */
using Kvaser.CanKing.Protos.Signal;

namespace CanKingService.Extensions;

public sealed record WasmDataLayout(
    uint StartBit,
    uint Length,
    byte ByteOrder,
    byte DataType);

public sealed record WasmLinearConversion(
    float Factor,
    float Offset);

public sealed record WasmEnumEntry(
    string Name,
    double Value);

public sealed record WasmStateConversion(
    IReadOnlyList<WasmEnumEntry> EnumDefinitions);

public sealed class WasmSignalDefinition
{
    public string Name { get; init; } = string.Empty;
    public string QualifiedName { get; init; } = string.Empty;
    public string Comment { get; init; } = string.Empty;
    public double? MinValue { get; init; }
    public double? MaxValue { get; init; }
    public bool IsMultiplexor { get; init; }
    public string? Multiplexor { get; init; }
    public int? MultiplexValue { get; init; }
    public WasmDataLayout? Layout { get; init; }
    public WasmLinearConversion? LinearConversion { get; init; }
    public WasmStateConversion? StateConversion { get; init; }
    public string Unit { get; init; } = string.Empty;

    /// <summary>
    /// Missing parts fall back to defaults: without Layout the signal gets start bit 0, length 0,
    /// Intel, Unsigned and is marked read-only. Without LinearConversion, factor 1 and offset 0
    /// leave raw values unchanged. Missing limits become 0.
    /// </summary>
    public SignalDefinition ToProtoFormat()
    {
        var signalDefinition = new SignalDefinition
        {
            Name = Name,
            QualifiedName = QualifiedName,
            Comment = Comment,
            Encoding = ToProtoSignalEncoding(Layout),
            DataType = ToProtoSignalType(Layout),
            Startbit = (int)(Layout?.StartBit ?? 0),
            Length = (int)(Layout?.Length ?? 0),
            Unit = Unit,
            Factor = LinearConversion?.Factor ?? 1,
            Offset = LinearConversion?.Offset ?? 0,
            MinValue = MinValue ?? default,
            MaxValue = MaxValue ?? default,
            IsMultiplexor = IsMultiplexor,
            IsMultiplexed = !string.IsNullOrEmpty(Multiplexor),
            IsReadOnly = Layout == null
        };

        // The multiplex value is set only when one exists, so the proto field stays unset
        // otherwise.
        if (MultiplexValue is { } multValue)
            signalDefinition.MultiplexValue = multValue;

        var enumDefinitions = StateConversion?.EnumDefinitions;
        if (enumDefinitions is { Count: > 0 })
        {
            foreach (var enumDefinition in enumDefinitions)
                signalDefinition.EnumValues[(int)enumDefinition.Value] = enumDefinition.Name;
        }

        return signalDefinition;
    }

    private static SignalEncoding ToProtoSignalEncoding(WasmDataLayout? layout)
    {
        // Byte order 0 maps to Intel and 1 to Motorola; any other code or a missing layout falls
        // back to Intel.
        return layout?.ByteOrder switch
        {
            0 => SignalEncoding.Intel,
            1 => SignalEncoding.Motorola,
            _ => SignalEncoding.Intel
        };
    }

    private static SignalType ToProtoSignalType(WasmDataLayout? layout)
    {
        // Codes 0 to 3 map to Signed, Unsigned, Floating and Text; any other code or a missing
        // layout gives Unsigned.
        return layout?.DataType switch
        {
            0 => SignalType.Signed,
            1 => SignalType.Unsigned,
            2 => SignalType.Floating,
            3 => SignalType.Text,
            _ => SignalType.Unsigned
        };
    }
}
