/*
 * Immutable named signal values with a unit, one holding text and one holding a number with
 * optional multiplexing and decimal metadata.
 */
namespace CanKingService.Data;

public sealed class StringValue(string name, string unit, string value)
{
    public string Name => name;
    public string Unit => unit;
    public string Value => value;
}

public sealed class DoubleValue(string name, string unit, double value)
{
    public string Name => name;
    public string Unit => unit;
    public double Value => value;
    public bool IsMultiplexed { get; init; }
    public int? Decimals { get; init; }
}
