/*
 * Checks signal encoding and decoding with hand-built signals in Intel and Motorola layout, and
 * that the bus parameters offered for an 80 MHz clock give the bit rates asked for.
 */
using Kvaser.KvadbLib;
using Kvaser.Sdk.Can;
using Kvaser.Sdk.Database;

namespace CanKingService.Tests.Device;

/// <summary>
/// Signal encoding and decoding, and the bus speeds offered for a clock.
/// </summary>
public sealed class SignalAndBusSpeedTests
{
    /// <summary>
    /// Builds a signal named S with the given layout and scaling and one enum value, 1 = On.
    /// </summary>
    private static Signal Signal(Kvadblib.SignalEncoding encoding, Kvadblib.SignalType type, int startbit, int length, double factor = 1, double offset = 0)
        => new("S", "db.M.S", "", encoding, type, startbit, length, "", -1, factor, offset, 0, 0, new() { [1] = "On" });

    [Fact]
    public void Intel_and_Motorola_signals_encode_and_decode_signed_unsigned_and_float_values()
    {
        var data = new byte[8];
        // Raw = (100 - (-10)) / 0.5 = 220 = 0xDC; moved up by start bit 4 it is 0xDC0, stored low
        // byte first as C0 0D.
        var intel = Signal(Kvadblib.SignalEncoding.Intel, Kvadblib.SignalType.UNSIGNED, 4, 12, 0.5, -10);
        Assert.True(intel.TrySetSignalValuePhys(data, 8, 100, out var actual));
        Assert.Equal(100, actual);
        Assert.Equal<byte>([0xC0, 0x0D], data[..2]);

        // Motorola start bit 23 is the top bit of byte 2; -2 in 12 bits is 0xFFE, which fills byte
        // 2 with FF and the top nibble of byte 3 with E.
        var motorola = Signal(Kvadblib.SignalEncoding.Motorola, Kvadblib.SignalType.SIGNED, 23, 12);
        Assert.True(motorola.TrySetSignalValuePhys(data, 8, -2, out actual));
        Assert.Equal(-2, actual);
        Assert.Equal<byte>([0xFF, 0xE0], data[2..4]);
        // 5000 is outside the signed 12-bit range, so it is clamped and the value actually
        // written, 2047, comes back.
        Assert.True(motorola.TrySetSignalValuePhys(data, 8, 5000, out actual));
        Assert.Equal(2047, actual);

        var single = Signal(Kvadblib.SignalEncoding.Intel, Kvadblib.SignalType.FLOAT, 32, 32);
        Assert.True(single.TrySetSignalValuePhys(data, 8, 1.5, out _));
        Assert.Equal(BitConverter.GetBytes(1.5f), data[4..8]);
        Assert.True(single.TryGetSignalValuePhys(data, 8, out var value));
        Assert.Equal(1.5, value);
        // With only 6 data bytes the 32-bit signal in bytes 4 to 7 does not fit, so reading fails.
        Assert.False(single.TryGetSignalValuePhys(data, 6, out _));
        Assert.Equal(0x0D, data[1]);

        var flag = Signal(Kvadblib.SignalEncoding.Motorola, Kvadblib.SignalType.UNSIGNED, 7, 1);
        Assert.True(flag.TrySetSignalValueEnum(data, 8, "On", out var name));
        Assert.Equal(("On", 0x80), (name, data[0] & 0x80));
    }

    [Fact]
    public void Classic_and_CAN_FD_bus_speeds_fit_the_clock()
    {
        const double clock = 80e6;

        var classic = BusSpeedCalculator.GetBusSpeeds([500000, 125000], clock, null);
        Assert.Equal([125000, 500000], classic.Select(s => s.BitRate).Distinct().Order());
        Assert.All(classic, s =>
        {
            // Each offering must meet bit rate = clock / prescaler / tq, where tq is one sync
            // quantum plus prop, phase1 and phase2; for example 80 MHz / 2 / 80 = 500 kbit/s.
            Assert.Equal(s.ActualBitRate, clock / s.BusParams.prescaler / s.BusParams.tq, s.ActualBitRate * 1e-3);
            Assert.Equal(s.BusParams.tq, 1 + s.BusParams.prop + s.BusParams.phase1 + s.BusParams.phase2);
            Assert.InRange(s.SamplePoint, 50, 100);
        });
        Assert.Contains(BusSpeedCalculator.GetBusSpeeds(clock, null, 400000), s => s.BitRate == 400000);

        var fd = BusSpeedCalculatorFD.GetBusSpeedCombinations([500000], [2000000], clock);
        Assert.NotEmpty(fd);
        Assert.All(fd, c =>
        {
            Assert.Equal(500000, clock / c.ArbitrationBusSpeed.BusParams.prescaler / c.ArbitrationBusSpeed.BusParams.tq);
            Assert.All(c.DataBusSpeeds, d => Assert.Equal(2000000, clock / d.BusParams.prescaler / d.BusParams.tq));
        });
    }
}
