/*
 * Immutable value object for one CAN FD bus speed, either arbitration or data phase, made of a bit
 * rate, a sample point and the time-quantum parameters that produce them. Equality and hashing
 * cover all three properties.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using static Kvaser.CanLib.Canlib;

namespace Kvaser.Sdk.Can;

public class CanFDBusSpeedInfo : IEquatable<CanFDBusSpeedInfo>
{
    public CanFDBusSpeedInfo(int bitRate, double samplePoint, kvBusParamsTq busParams)
    {
        BitRate = bitRate;
        SamplePoint = samplePoint;
        BusParams = busParams;
    }

    public int BitRate { get; }
    public double SamplePoint { get; }
    public kvBusParamsTq BusParams { get; }

    public static bool operator ==(CanFDBusSpeedInfo left, CanFDBusSpeedInfo right)
    {
        // A null left operand is handled here, so null == null is true and null == instance is
        // false.
        return left is null ? right is null : left.Equals(right);
    }

    public static bool operator !=(CanFDBusSpeedInfo left, CanFDBusSpeedInfo right)
    {
        return !(left == right);
    }

    public override string ToString()
    {
        // Integer division truncates, so 2000000 prints as "2000 kbit/s" and 1500 prints as "1
        // kbit/s".
        return $"{BitRate / 1000} kbit/s, {SamplePoint:F2}%";
    }

    public bool Equals(CanFDBusSpeedInfo? other)
    {
        // Check whether the compared object is null.
        if (other is null)
        {
            return false;
        }

        // Check whether the compared object references the same data.
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Check whether the compared Value members are equal and return that result.
        return
            BitRate == other.BitRate &&
            SamplePoint.Equals(other.SamplePoint) &&
            BusParams.Equals(other.BusParams);
    }

    public override bool Equals([NotNullWhen(true)] object? obj)
    {
        return obj is CanFDBusSpeedInfo other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(BitRate, SamplePoint, BusParams);
    }
}
