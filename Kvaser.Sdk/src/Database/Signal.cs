using System.Diagnostics.CodeAnalysis;
using Kvaser.KvadbLib;

namespace Kvaser.Sdk.Database;

/// <summary>
/// A signal of a message: where its bits sit in the data, how the raw value scales to a physical
/// value, and the names of its raw values.
/// </summary>
public sealed class Signal
{
    public Signal(string name, string qualifiedName, string comment, Kvadblib.SignalEncoding encoding, Kvadblib.SignalType dataType,
                  int startbit, int length, string unit, int mux, double factor, double offset, double minimum, double maximum,
                  Dictionary<int, string> enumValues)
    {
        Name = name;
        QualifiedName = qualifiedName;
        Comment = comment;
        Encoding = encoding;
        DataType = dataType;
        Startbit = startbit;
        Length = length;
        Unit = unit;
        Mux = mux;
        Factor = factor;
        Offset = offset;
        Minimum = minimum;
        Maximum = maximum;
        EnumValues = enumValues;
    }

    public string Name { get; }
    public string QualifiedName { get; }
    public string Comment { get; }
    public string Unit { get; }
    public Kvadblib.SignalEncoding Encoding { get; }
    public Kvadblib.SignalType DataType { get; }

    /// <summary>
    /// The least significant bit for Intel, the most significant bit for Motorola; bit n is bit n % 8
    /// of byte n / 8.
    /// </summary>
    public int Startbit { get; }
    public int Length { get; }

    /// <summary>
    /// -2 for the multiplexor, -1 when not multiplexed, otherwise the multiplexor value that selects
    /// this signal.
    /// </summary>
    public int Mux { get; }
    public double Factor { get; }
    public double Offset { get; }
    public double Minimum { get; }
    public double Maximum { get; }

    /// <summary>
    /// Names of raw values.
    /// </summary>
    public Dictionary<int, string> EnumValues { get; }

    public bool IsMultiplexor => Mux == -2;
    public bool IsMultiplexed => Mux >= 0;

    /// <summary>
    /// The database part of "db.msg.sig".
    /// </summary>
    public static string GetDatabaseName(string qualifiedSignalName)
        => Message.GetDatabaseName(Message.GetDatabaseName(qualifiedSignalName));

    /// <summary>
    /// The message part of "db.msg.sig".
    /// </summary>
    public static string GetMessageName(string qualifiedSignalName)
    {
        var parts = qualifiedSignalName.Split('.');
        return parts.Length < 2 ? string.Empty : parts[^2];
    }

    /// <summary>
    /// Returns null if any property cannot be read.
    /// </summary>
    internal static Signal? CreateFromHandle(Kvadblib.SignalHnd signalHnd)
    {
        if (Kvadblib.GetSignalName(signalHnd, out var name) != Kvadblib.Status.OK ||
            Kvadblib.GetSignalQualifiedName(signalHnd, out var qualifiedName) != Kvadblib.Status.OK ||
            Kvadblib.GetSignalComment(signalHnd, out var comment) != Kvadblib.Status.OK ||
            Kvadblib.GetSignalUnit(signalHnd, out var unit) != Kvadblib.Status.OK ||
            Kvadblib.GetSignalEncoding(signalHnd, out var encoding) != Kvadblib.Status.OK ||
            Kvadblib.GetSignalRepresentationType(signalHnd, out var dataType) != Kvadblib.Status.OK ||
            Kvadblib.GetSignalValueSize(signalHnd, out var startbit, out var length) != Kvadblib.Status.OK ||
            Kvadblib.GetSignalValueScaling(signalHnd, out var factor, out var offset) != Kvadblib.Status.OK ||
            Kvadblib.GetSignalValueLimits(signalHnd, out var minimum, out var maximum) != Kvadblib.Status.OK ||
            Kvadblib.GetSignalMode(signalHnd, out var mux) != Kvadblib.Status.OK)
        {
            return null;
        }

        var enumValues = new Dictionary<int, string>();
        for (var status = Kvadblib.GetFirstEnumValue(signalHnd, out var value, out var valueName);
             status == Kvadblib.Status.OK;
             status = Kvadblib.GetNextEnumValue(signalHnd, out value, out valueName))
        {
            enumValues[value] = valueName;
        }

        return new Signal(name, qualifiedName, comment, encoding, dataType, startbit, length, unit, mux, factor, offset, minimum, maximum, enumValues);
    }

    /// <summary>
    /// Decodes the physical value; false when the signal does not fit in dataLength bytes.
    /// </summary>
    public bool TryGetSignalValuePhys(ReadOnlySpan<byte> data, int dataLength, out double value)
    {
        value = 0;
        if (!TryGetRaw(data, dataLength, out var raw))
        {
            return false;
        }

        value = ToValue(raw) * Factor + Offset;
        return true;
    }

    /// <summary>
    /// Encodes a physical value, rounded and limited to what the bits hold; actual is the value
    /// that now reads back.
    /// </summary>
    public bool TrySetSignalValuePhys(byte[] data, int dataLength, double value, out double actual)
    {
        actual = 0;
        return Factor != 0 && TrySetRaw(data, dataLength, ToRaw((value - Offset) / Factor))
            && TryGetSignalValuePhys(data, dataLength, out actual);
    }

    /// <summary>
    /// The name of the raw value; false when it has none.
    /// </summary>
    public bool TryGetSignalValueEnum(ReadOnlySpan<byte> data, int dataLength, [MaybeNullWhen(false)] out string value)
    {
        value = null;
        return TryGetRaw(data, dataLength, out var raw) && EnumValues.TryGetValue((int)ToValue(raw), out value);
    }

    /// <summary>
    /// Encodes the raw value of a name; newValue is the name that now reads back.
    /// </summary>
    public bool TrySetSignalValueEnum(byte[] data, int dataLength, string value, [MaybeNullWhen(false)] out string newValue)
    {
        newValue = null;
        foreach (var (raw, name) in EnumValues)
        {
            if (name == value)
            {
                return TrySetRaw(data, dataLength, ToRaw(raw)) && TryGetSignalValueEnum(data, dataLength, out newValue);
            }
        }

        return false;
    }

    private bool IsFloat => DataType is Kvadblib.SignalType.FLOAT or Kvadblib.SignalType.DOUBLE;

    private double ToValue(ulong raw) => DataType switch
    {
        Kvadblib.SignalType.FLOAT => BitConverter.Int32BitsToSingle((int)raw),
        Kvadblib.SignalType.DOUBLE => BitConverter.Int64BitsToDouble((long)raw),
        Kvadblib.SignalType.SIGNED => (long)(raw << (64 - Length)) >> (64 - Length),
        _ => raw,
    };

    private ulong ToRaw(double value)
    {
        var mask = Length == 64 ? ulong.MaxValue : (1UL << Length) - 1;
        if (IsFloat)
        {
            return DataType == Kvadblib.SignalType.FLOAT ? (uint)BitConverter.SingleToInt32Bits((float)value) : (ulong)BitConverter.DoubleToInt64Bits(value);
        }

        value = Math.Round(value, MidpointRounding.AwayFromZero);
        if (DataType == Kvadblib.SignalType.SIGNED)
        {
            var max = (double)(mask >> 1);
            return (ulong)(long)Math.Clamp(value, -max - 1, max) & mask;
        }

        return value <= 0 ? 0 : value >= mask ? mask : (ulong)value;
    }

    /// <summary>
    /// Bit positions from the most significant bit down for Motorola (counting down within a byte,
    /// then on to the next byte), from the least significant bit up for Intel.
    /// </summary>
    private bool TryGetPositions(int byteCount, out int[] positions)
    {
        positions = new int[Length];
        var valid = Length is > 0 and <= 64 && (!IsFloat || Length == (DataType == Kvadblib.SignalType.FLOAT ? 32 : 64));
        for (int i = 0, pos = Startbit; valid && i < Length; i++)
        {
            valid = pos >= 0 && pos < byteCount * 8;
            if (Encoding == Kvadblib.SignalEncoding.Motorola)
            {
                positions[Length - 1 - i] = pos;
                pos = pos % 8 == 0 ? pos + 15 : pos - 1;
            }
            else
            {
                positions[i] = pos++;
            }
        }

        return valid;
    }

    private bool TryGetRaw(ReadOnlySpan<byte> data, int dataLength, out ulong raw)
    {
        raw = 0;
        if (!TryGetPositions(Math.Min(dataLength, data.Length), out var positions))
        {
            return false;
        }

        for (var i = 0; i < positions.Length; i++)
        {
            raw |= (ulong)((data[positions[i] / 8] >> (positions[i] % 8)) & 1) << i;
        }

        return true;
    }

    private bool TrySetRaw(byte[] data, int dataLength, ulong raw)
    {
        if (!TryGetPositions(Math.Min(dataLength, data.Length), out var positions))
        {
            return false;
        }

        for (var i = 0; i < positions.Length; i++)
        {
            var bit = (byte)(1 << (positions[i] % 8));
            data[positions[i] / 8] = (byte)(((raw >> i) & 1) != 0 ? data[positions[i] / 8] | bit : data[positions[i] / 8] & ~bit);
        }

        return true;
    }
}
