/*
 * Converts bus speed descriptions from the Kvaser SDK into protobuf messages, and converts
 * protobuf bus timing back into the CANlib kvBusParamsTq struct. The classic and CAN FD converters
 * copy the same six timing fields: tq, phase1, phase2, sjw, prop and prescaler. Each one also
 * fills Description from the SDK object's ToString text. The combination converter reuses the CAN
 * FD converter for the arbitration speed and for each data speed.
 */
using Kvaser.CanKing.Protos.Device;
using Kvaser.CanLib;

namespace CanKingService.Misc;

internal static class CanBusSpeedExtensions
{
    public static CanBusSpeedInfo ToProto(this Kvaser.Sdk.Can.CanBusSpeedInfo busSpeedInfo)
    {
        return new CanBusSpeedInfo
        {
            BitRate = busSpeedInfo.BitRate,
            ActualBitRate = busSpeedInfo.ActualBitRate,
            BitRateError = busSpeedInfo.BitRateError,
            SamplePoint = busSpeedInfo.SamplePoint,
            Description = busSpeedInfo.ToString()!,
            BusParams = new CanBusParams
            {
                Tq = busSpeedInfo.BusParams.tq,
                Phase1 = busSpeedInfo.BusParams.phase1,
                Phase2 = busSpeedInfo.BusParams.phase2,
                Sjw = busSpeedInfo.BusParams.sjw,
                Prop = busSpeedInfo.BusParams.prop,
                Prescaler = busSpeedInfo.BusParams.prescaler
            }
        };
    }

    public static CanFDBusSpeedInfo ToProto(this Kvaser.Sdk.Can.CanFDBusSpeedInfo busSpeedInfo)
    {
        // Unlike the classic message, the CAN FD message gets no actual bit rate or bit rate
        // error, only the nominal rate and the sample point.
        return new CanFDBusSpeedInfo
        {
            BitRate = busSpeedInfo.BitRate,
            SamplePoint = busSpeedInfo.SamplePoint,
            Description = busSpeedInfo.ToString()!,
            BusParams = new CanBusParams
            {
                Tq = busSpeedInfo.BusParams.tq,
                Phase1 = busSpeedInfo.BusParams.phase1,
                Phase2 = busSpeedInfo.BusParams.phase2,
                Sjw = busSpeedInfo.BusParams.sjw,
                Prop = busSpeedInfo.BusParams.prop,
                Prescaler = busSpeedInfo.BusParams.prescaler
            }
        };
    }

    public static CanFDBusSpeedCombination ToProto(this Kvaser.Sdk.Can.CanFDBusSpeedCombination busSpeedCombination)
    {
        CanFDBusSpeedCombination combination = new()
        {
            ArbitrationBusSpeed = busSpeedCombination.ArbitrationBusSpeed.ToProto(),
        };
        // DataBusSpeeds is a repeated protobuf field without a setter, so converted entries are
        // appended in the SDK's enumeration order.
        combination.DataBusSpeeds.AddRange(busSpeedCombination.DataBusSpeeds.Select(x => x.ToProto()));
        return combination;
    }

    public static Canlib.kvBusParamsTq? ToBusParamsTq(this CanBusParams? busParams)
    {
        // A missing message maps to a null struct rather than to a struct of zeros, so callers can
        // tell "no timing given" from zero values.
        if (busParams is null)
        {
            return null;
        }

        return new Canlib.kvBusParamsTq
        {
            tq = busParams.Tq,
            phase1 = busParams.Phase1,
            phase2 = busParams.Phase2,
            sjw = busParams.Sjw,
            prop = busParams.Prop,
            prescaler = busParams.Prescaler,
        };
    }
}
