using System;

namespace Kvaser.Sdk.Can;

/// <summary>
/// Contructs a <see cref="CanBusTimingConfiguration"/> with bus parameter settings for CAN and CAN FD.
/// </summary>
/// <param name="Nominal">The <see cref="CanBusTimingParams"/> for the CAN Arbitration segment (and CAN Control segment for CAN FD).</param>
/// <param name="FD">The optional <see cref="CanBusTimingParams"/> for the CAN FD data phase.</param>
/// <param name="Flags">The optional flags to set on the channel (see canlib "kvFlags" in the CanLib SDK documentation).</param>
/// <param name="FDTdc">The optional transceiver delay compensation needed at higher bitrates (see canlib "kvTdc" in the CanLib SDK documentation).</param>
/// <param name="PwmShort">Short PWM pattern for CAN (see enum canlib "kvPwmPattern" in the CanLib SDK documentation).</param>
/// <param name="PwmLong">Long PWM pattern for CAN (see enum canlib "kvPwmPattern" in the CanLib SDK documentation).</param>
/// <param name="PwmOffset">The offset in ns of the PWM pattern (see canlib "kvPwmPattern" in the CanLib SDK documentation).</param>
public record CanBusTimingConfiguration(
    CanBusTimingParams Nominal,
    CanBusTimingParams? FD = null,
    CanBusTimingParams? XL = null,
    CanlibXL.canMODE? Flags = null,
    CanlibXL.kvTdc? FDTdc = null,
    CanlibXL.kvTdc? XLTdc = null,
    uint? PwmShort = null,
    uint? PwmLong = null,
    uint? PwmOffset = null);
