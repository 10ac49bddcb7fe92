/*
 * Compares CAN channels by their number, position on the device, name, maximum bit rate, clock
 * frequency, capabilities and bus-parameter limits, ignoring object identity and clock accuracy.
 * Limits are compared field by field only when both channels have them; if only one has them, the
 * final HasValue check makes the result false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using static Kvaser.CanLib.Canlib;

namespace Kvaser.Sdk.Can;

public sealed class CanChannelEqualityComparer : IEqualityComparer<ICanChannel>
{
    public bool Equals(ICanChannel? x, ICanChannel? y)
    {
        if (ReferenceEquals(x, y))
        {
            return true;
        }

        if (x == null || y == null)
        {
            return false;
        }

        if (x.CanBusParamLimits.HasValue && y.CanBusParamLimits.HasValue)
        {
            var xLimits = x.CanBusParamLimits.Value;
            var yLimits = y.CanBusParamLimits.Value;
            // Any difference in version or in one of the four minimum or maximum time-quantum sets
            // makes the channels unequal.
            if (xLimits.version != yLimits.version ||
                !BusParamsTqEquals(xLimits.arbitration_min, yLimits.arbitration_min) ||
                !BusParamsTqEquals(xLimits.arbitration_max, yLimits.arbitration_max) ||
                !BusParamsTqEquals(xLimits.data_min, yLimits.data_min) ||
                !BusParamsTqEquals(xLimits.data_max, yLimits.data_max))
            {
                return false;
            }
        }

        return
            x.Number == y.Number &&
            x.NumberOnDevice == y.NumberOnDevice &&
            x.Name == y.Name &&
            x.MaxBitRate == y.MaxBitRate &&
            x.ClockFrequency == y.ClockFrequency &&
            x.CanChannelCapabilities == y.CanChannelCapabilities &&
            x.CanBusParamLimits.HasValue == y.CanBusParamLimits.HasValue;
    }

    public int GetHashCode([DisallowNull] ICanChannel obj)
    {
        // The hash includes the limits value as a whole, while Equals compares its fields one by
        // one.
        return HashCode.Combine(obj.Number, obj.NumberOnDevice, obj.Name, obj.MaxBitRate, obj.ClockFrequency, obj.CanChannelCapabilities, obj.CanBusParamLimits);
    }

    /// <summary>
    /// Equal only when all six timing fields match: tq, phase1, phase2, sjw, prop and prescaler.
    /// </summary>
    private static bool BusParamsTqEquals(kvBusParamsTq x, kvBusParamsTq y)
    {
        return
            x.tq == y.tq &&
            x.phase1 == y.phase1 &&
            x.phase2 == y.phase2 &&
            x.sjw == y.sjw &&
            x.prop == y.prop &&
            x.prescaler == y.prescaler;
    }
}
