using static Kvaser.CanLib.Canlib;

namespace Kvaser.Sdk.Can;

/// <summary>
/// Represents CAN bus timing parameters
/// </summary>
/// <param name="BusParamsTq">The <see cref="kvBusParamsTq"/></param>
/// <param name="Bitrate">The bitrate</param>
/// <param name="SamplePoint">The sample point</param>
public record struct CanBusTimingParams(kvBusParamsTq? BusParamsTq, int Bitrate, uint SamplePoint)
{
};
