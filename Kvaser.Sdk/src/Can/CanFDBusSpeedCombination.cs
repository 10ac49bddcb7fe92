/*
 * Groups one CAN FD arbitration speed with the data-phase speeds that go with it. The data list
 * starts empty and is filled by callers after construction. Equality and hashing depend on the
 * arbitration speed and on the data speeds in list order, so the same speeds added in a different
 * order give unequal combinations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using static Kvaser.CanLib.Canlib;

namespace Kvaser.Sdk.Can;

public class CanFDBusSpeedCombination : IEquatable<CanFDBusSpeedCombination>
{
    public CanFDBusSpeedCombination(CanFDBusSpeedInfo arbitrationBusSpeed)
    {
        ArbitrationBusSpeed = arbitrationBusSpeed;
        DataBusSpeeds = new List<CanFDBusSpeedInfo>();
    }

    public CanFDBusSpeedInfo ArbitrationBusSpeed { get; }
    /// <summary>
    /// The list is mutable and part of the hash code, so adding to it after the object is stored in
    /// a hash set or used as a dictionary key changes its hash.
    /// </summary>
    public List<CanFDBusSpeedInfo> DataBusSpeeds { get; }

    public static bool operator ==(CanFDBusSpeedCombination left, CanFDBusSpeedCombination right)
    {
        return left is null ? right is null : left.Equals(right);
    }

    public static bool operator !=(CanFDBusSpeedCombination left, CanFDBusSpeedCombination right)
    {
        return !(left == right);
    }

    public bool Equals(CanFDBusSpeedCombination? other)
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
        return ArbitrationBusSpeed.Equals(other.ArbitrationBusSpeed) && DataBusSpeeds.SequenceEqual(other.DataBusSpeeds);
    }

    public override bool Equals([NotNullWhen(true)] object? obj)
    {
        return obj is CanFDBusSpeedCombination other && Equals(other);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(ArbitrationBusSpeed);
        // Each data speed is added in list order, matching the order-sensitive comparison in
        // Equals.
        foreach (var dataBusSpeed in DataBusSpeeds)
        {
            hash.Add(dataBusSpeed);
        }

        return hash.ToHashCode();
    }
}
