/*
 * Immutable value object holding one candidate CAN bus speed: the requested bit rate, the rate
 * actually reached, its error, the sample point and the time-quantum parameters behind them.
 * Equality and hashing cover all five properties, so two instances built from the same inputs
 * compare equal and collide in hash-based collections.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using static Kvaser.CanLib.Canlib;

namespace Kvaser.Sdk.Can;

public class CanBusSpeedInfo : IEquatable<CanBusSpeedInfo>
{
    public CanBusSpeedInfo(int bitRate, int actualBitRate, double bitRateError, double samplePoint, kvBusParamsTq busParams)
    {
        BitRate = bitRate;
        ActualBitRate = actualBitRate;
        BitRateError = bitRateError;
        SamplePoint = samplePoint;
        BusParams = busParams;
    }

    public int BitRate { get; }
    public int ActualBitRate { get; }
    public double BitRateError { get; }
    public double SamplePoint { get; }
    public kvBusParamsTq BusParams { get; }

    public static bool operator ==(CanBusSpeedInfo left, CanBusSpeedInfo right)
    {
        // Checks null on the left first so that comparing null with null gives true and a null
        // left operand never causes a call on null.
        return left is null ? right is null : left.Equals(right);
    }

    public static bool operator !=(CanBusSpeedInfo left, CanBusSpeedInfo right)
    {
        return !(left == right);
    }

    public override string ToString()
    {
        // Integer division truncates, so a BitRate of 83333 prints as "83 kbit/s", and a
        // SamplePoint of 87.5 prints as "87.50%".
        return $"{BitRate / 1000} kbit/s, {SamplePoint:F2}%";
    }

    public bool Equals(CanBusSpeedInfo? other)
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
            ActualBitRate == other.ActualBitRate &&
            BitRateError.Equals(other.BitRateError) &&
            SamplePoint.Equals(other.SamplePoint) &&
            BusParams.Equals(other.BusParams);
    }

    public override bool Equals([NotNullWhen(true)] object? obj)
    {
        return obj is CanBusSpeedInfo other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(BitRate, ActualBitRate, BitRateError, SamplePoint, BusParams);
    }
}
