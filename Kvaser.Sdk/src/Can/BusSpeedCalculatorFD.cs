/*
 * Computes CAN FD bit-timing settings. For each pair of arbitration and data bit rates where the
 * data rate is at least the arbitration rate, it finds the nominal and data segment layouts and
 * prescalers that pass five ppm tolerance checks against a clock tolerance. The public overloads
 * fill in defaults and loop over the rate pairs. The private per-pair overload builds a starting
 * BitTimeConfiguration for each phase, walks the nominal sample point down to its lowest accepted
 * value, then steps it upward; for each nominal result it steps the data sample point from lowest
 * to highest. GetBusSpeeds turns each configuration into CanFDBusSpeedInfo entries per usable
 * prescaler, and results are merged by arbitration speed and sorted.
 */
using Kvaser.CanLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kvaser.Sdk.Can;

/// <summary>
/// Holds no mutable state: every member is static, and the fields are constants plus default rate
/// arrays that no method here writes, so calls need no particular order.
/// </summary>
public static class BusSpeedCalculatorFD
{
    /// <summary>
    /// Prescaler ceilings used when no busParamLimits are given; CalculatePrescalers further caps
    /// any ceiling at 32.
    /// </summary>
    const int _defaultNominalMaxPrescaler = 64;
    const int _defaultDataMaxPrescaler = 2;

    /// <summary>
    /// Clock frequency in Hz; GetBusSpeedCombinations divides it by 1000, so all tick arithmetic
    /// below runs in kHz (80000).
    /// </summary>
    const int _defaultClockFrequency = 80000000;

    public static int DefaultClockFrequency { get => _defaultClockFrequency; }

    /// <summary>
    /// Default rates in bit/s. Only pairs whose data rate is at least the arbitration rate are
    /// evaluated, so 500000 pairs with all six data rates and 1000000 with five.
    /// </summary>
    static readonly int[] _bitRatesArbPhase = new int[] { 1000000, 500000 };
    static readonly int[] _bitRatesDataPhase = new int[] { 8000000, 5000000, 4000000, 2000000, 1000000, 500000 };

    /// <summary>
    /// Uses the default rate arrays, prepending an extra arbitration or data rate only when it is
    /// not already in them; e.g. includedDataBitRate 3000000 gives {3000000, 8000000, 5000000,
    /// ...}. acceptDifferentPrescalerForDataPhase is not passed, so data settings must share the
    /// nominal prescaler.
    /// </summary>
    public static List<CanFDBusSpeedCombination> GetBusSpeedCombinations(double? clockFrequency = null, int? clockTolerance = null, int? nodeDelay = null, Canlib.kvBusParamLimits? busParamLimits = null, int? includedArbitrationBitRate = null, int? includedDataBitRate = null)
    {
        int[] bitRatesArbPhase = includedArbitrationBitRate is null || _bitRatesArbPhase.Contains(includedArbitrationBitRate.Value) ? _bitRatesArbPhase : [includedArbitrationBitRate.Value, .. _bitRatesArbPhase];
        int[] bitRatesDataPhase = includedDataBitRate is null || _bitRatesDataPhase.Contains(includedDataBitRate.Value) ? _bitRatesDataPhase : [includedDataBitRate.Value, .. _bitRatesDataPhase];
        return GetBusSpeedCombinations(bitRatesArbPhase, bitRatesDataPhase, clockFrequency, clockTolerance, nodeDelay, busParamLimits);
    }

    /// <summary>
    /// Creates list of all possible bus speeds that can be calculated for current device.
    /// </summary>
    /// <param name="bitRatesArbPhase"> Optional param for custom bit rates for arbitration phase </param>
    /// <param name="bitRatesDataPhase"> Optional param for custom bit rates for data phase </param>
    /// <param name="clockFrequency"> Optional param for clock frequency of USBcanFD </param>
    /// <param name="clockTolerance"> Optional param for bit tolerance for clock ticks in ppm</param>
    /// <param name="nodeDelay"> Optional param for delay of CAN nodes in ns </param>
    /// <param name="busParamLimits"> Optional param for min/max busParams </param>
    public static List<CanFDBusSpeedCombination> GetBusSpeedCombinations(IEnumerable<int> bitRatesArbPhase, IEnumerable<int> bitRatesDataPhase, double? clockFrequency = null, int? clockTolerance = null, int? nodeDelay = null, Canlib.kvBusParamLimits? busParamLimits = null, bool acceptDifferentPrescalerForDataPhase = false)
    {
        // Defaults are an 80 MHz clock, 200 ppm tolerance and 400 ns node delay. The frequency
        // becomes kHz and is later cast to int, so any fraction of a kHz in a custom frequency is
        // dropped.
        var clockFreq = clockFrequency ?? _defaultClockFrequency;
        clockFreq = clockFreq / 1000;
        var clockTol = clockTolerance ?? 200;
        var delay = nodeDelay ?? 400;

        var speedCombinations = new List<CanFDBusSpeedCombination>();

        foreach (var bitRateArbPhase in bitRatesArbPhase)
        {
            // Data rates below the arbitration rate are skipped here because the per-pair overload
            // throws ArgumentException for them.
            foreach (var bitRateDataPhase in bitRatesDataPhase.Where(v => v >= bitRateArbPhase))
            {
                // Null means the starting configuration for this pair failed CheckMinimumConfig or
                // CheckMinimumTolerance; such a pair adds nothing.
                var combinations = GetBusSpeedCombinations(bitRateArbPhase, bitRateDataPhase, (int)clockFreq, clockTol, delay, busParamLimits, acceptDifferentPrescalerForDataPhase);
                if (combinations != null)
                {
                    foreach (var comb in combinations)
                    {
                        // Results from different rate pairs are merged: a combination whose
                        // ArbitrationBusSpeed Equals one already collected only contributes data
                        // speeds not yet present, so one arbitration setting gathers data speeds
                        // from several data rates.
                        var combInSpeedCombinations = speedCombinations.FirstOrDefault(c => c.ArbitrationBusSpeed.Equals(comb.ArbitrationBusSpeed));
                        if (combInSpeedCombinations == null)
                        {
                            speedCombinations.Add(comb);
                        }
                        else
                        {
                            // The existing data speeds are snapshotted before adding, and each
                            // incoming speed is compared against that snapshot with Contains.
                            var dataBusSpeeds = combInSpeedCombinations.DataBusSpeeds.ToArray();
                            foreach (var dataBusSpeed in comb.DataBusSpeeds)
                            {
                                if (!dataBusSpeeds.Contains(dataBusSpeed))
                                {
                                    combInSpeedCombinations.DataBusSpeeds.Add(dataBusSpeed);
                                }
                            }
                        }
                    }
                }
            }
        }

        var result = new List<CanFDBusSpeedCombination>();

        // Create a new list sorted in ascending order, starting with lowest bitrate and lowest prescaler
        foreach (var combination in speedCombinations.OrderBy(c => c.ArbitrationBusSpeed.BitRate).ThenBy(c => c.ArbitrationBusSpeed.BusParams.prescaler))
        {
            // A new combination is built rather than reusing the merged one so its DataBusSpeeds
            // can be filled in sorted order, by bit rate then prescaler, without touching the
            // collected objects.
            var combinationCopy = new CanFDBusSpeedCombination(combination.ArbitrationBusSpeed);

            foreach (var dataBusSpeed in combination.DataBusSpeeds.OrderBy(bs => bs.BitRate).ThenBy(bs => bs.BusParams.prescaler))
            {
                combinationCopy.DataBusSpeeds.Add(dataBusSpeed);
            }

            result.Add(combinationCopy);
        }

        return result;
    }

    /// <summary>
    /// Working state for one phase. freq is the clock in kHz, rate the bit rate in bit/s, tolerance
    /// in ppm and Tnode_ns the node delay in ns. bit_time and the T*_seg fields count clock ticks
    /// at prescaler 1 until ConvertBtc divides them by a prescaler. Whenever prop or a phase is
    /// recalculated here, sync + prop + phase1 + phase2 is made equal to bit_time.
    /// </summary>
    private struct BitTimeConfiguration
    {
        public int freq;
        public int tolerance;
        public int rate;
        public int Tnode_ns;

        public int prescaler;

        /// <summary>
        /// One clock tick in whole ns, truncated: 1e6 / 80000 kHz = 12.5, stored as 12.
        /// </summary>
        public int Tq_ns;

        public int Tprop_seg_ns;
        /// <summary>
        /// Both set in CalcTpropSeg; Tbus_time_ns is half of what the propagation time leaves after
        /// the node delay and goes negative when the delay is larger.
        /// </summary>
        public int Tbus_time_ns;

        /// <summary>
        /// Tbus_time_ns divided by 5 with integer division.
        /// </summary>
        public int Tbus_len_m;

        public int bit_time;
        public int Tsync_seg;
        public int Tprop_seg;
        public int Tphase_seg1;
        public int Tphase_seg2;
        /// <summary>
        /// Set only by CalcSamplingPoint, as min(Tphase_seg1, Tphase_seg2).
        /// </summary>
        public int sjw;

        public double sample_point;
    }

    /// <summary>
    /// Five tolerance values in whole ppm from CalculateTolerances; a configuration is accepted
    /// only when each one is at least the configured clock tolerance.
    /// </summary>
    private struct Tolerances
    {
        public int df1;
        public int df2;
        public int df3;
        public int df4;
        public int df5;
    }


    /// <summary>
    /// Starts a configuration at prescaler 1 with a one-tick sync segment and zero prop and phase
    /// segments. bit_time is ticks per bit: 80000 / (500000 / 1000) = 160. The rate is
    /// integer-divided by 1000, so a rate below 1000 makes the divisor 0 and throws
    /// DivideByZeroException.
    /// </summary>
    private static BitTimeConfiguration CreateBtc(int clockFreq, int clockTolerance, int nodeDelay, int rate)
    {
        var btc = new BitTimeConfiguration()
        {
            freq = clockFreq,
            tolerance = clockTolerance,
            Tnode_ns = nodeDelay,
            rate = rate,
        };

        btc.bit_time = btc.freq / (btc.rate / 1000);
        btc.Tq_ns = (int)((1.0 / btc.freq) * 1E+6);
        btc.Tsync_seg = 1;

        btc.prescaler = 1;

        return btc;
    }

    /// <summary>
    /// Builds every nominal/data setting for one rate pair. The nominal layout is fixed from df2,
    /// the data layout is fitted to it, and both are validated. The nominal sample point is then
    /// moved to its lowest accepted value, so the enumeration below only needs to step it upward.
    /// </summary>
    private static List<CanFDBusSpeedCombination>? GetBusSpeedCombinations(int nominalBitRate, int dataBitRate, int clockFreq, int clockTolerance, int nodeDelay, Canlib.kvBusParamLimits? busParamLimits = null, bool acceptDifferentPrescalerForDataPhase = false)
    {
        if (nominalBitRate > dataBitRate)
        {
            throw new ArgumentException("Data bitrate must not be lower than nominal bitrate!");
        }

        // Example at 80000 kHz, 200 ppm, 400 ns and 500 kbit/s: bit_time 160, both phases 2 from
        // df2, prop 155, bus time (155*12 - 400)/2 = 730 ns, sjw 2, sample point 98.75%.
        var currNominalBtc = CreateBtc(clockFreq, clockTolerance, nodeDelay, nominalBitRate);
        currNominalBtc = CalcTphaseFromDf2(currNominalBtc);
        currNominalBtc = CalcTpropSeg(currNominalBtc);
        currNominalBtc = CalcSamplingPoint(currNominalBtc);

        // While prop leaves under 5 ns of bus time, both phases shrink by one tick so prop grows,
        // but phase 2 never drops below 2 ticks.
        while (currNominalBtc.Tbus_time_ns < 5 && currNominalBtc.Tphase_seg2 > 2)
        {
            currNominalBtc.Tphase_seg1--;
            currNominalBtc.Tphase_seg2--;
            currNominalBtc = CalcTpropSeg(currNominalBtc);
            currNominalBtc = CalcSamplingPoint(currNominalBtc);
        }

        var currDataBtc = CreateBtc(clockFreq, clockTolerance, nodeDelay, dataBitRate);
        // The data phase keeps no propagation segment; Tphase_seg1 takes those ticks.
        currDataBtc.Tprop_seg = 0;

        // The data phase-2 minimum comes from df4, falling back to df5 and then to 2 ticks when a
        // result is below 2. In the example with 2 Mbit/s data, df4 gives 1120 + 240 - 10000 =
        // -8640, df5 gives ceil(0.0956) = 1, so 2 is used.
        var tphase = CalcTphaseFromDf4(currNominalBtc, currDataBtc);
        if (tphase < 2)
        {
            tphase = CalcTphaseFromDf5(currNominalBtc, currDataBtc);
            if (tphase < 2)
            {
                tphase = 2;
            }
        }

        // Phase 2 is the larger of half the remaining ticks, rounded down, and that minimum; phase
        // 1 takes the rest. For 2 Mbit/s: bit_time 40, phase2 floor(39/2) = 19, phase1 20, sample
        // point 52.5%.
        var dataBitPhase2 = (int)Math.Floor((currDataBtc.bit_time - currDataBtc.Tsync_seg - currDataBtc.Tprop_seg) / 2.0);

        if (dataBitPhase2 > tphase)
        {
            currDataBtc.Tphase_seg2 = dataBitPhase2;
        }
        else
        {
            currDataBtc.Tphase_seg2 = tphase;
        }

        currDataBtc.Tphase_seg1 = currDataBtc.bit_time - currDataBtc.Tsync_seg - currDataBtc.Tprop_seg - currDataBtc.Tphase_seg2;

        currDataBtc = CalcSamplingPoint(currDataBtc);

        // In the example df3 = 19 / (10*40) * 1e6 = 47500 ppm.
        var tolerances = CalculateTolerances(currNominalBtc, currDataBtc);

        // While df3 is below the clock tolerance, phase 2 grows one tick at a time, taking it from
        // phase 1, for at most 10 steps.
        var count = 10;
        while (currDataBtc.tolerance > tolerances.df3 && count > 0)
        {
            count--;
            currDataBtc.Tphase_seg2++;
            currDataBtc.Tphase_seg1 = currDataBtc.bit_time - currDataBtc.Tsync_seg - currDataBtc.Tprop_seg - currDataBtc.Tphase_seg2;
            currDataBtc = CalcSamplingPoint(currDataBtc);
            tolerances = CalculateTolerances(currNominalBtc, currDataBtc);
        }

        // Without a valid starting pair nothing is enumerated and the caller skips this pair.
        if (!(CheckMinimumConfig(currNominalBtc, currDataBtc) && CheckMinimumTolerance(currNominalBtc.tolerance, tolerances)))
        {
            return null;
        }

        // Walks the nominal sample point down while each lower step stays valid; the loop below
        // then only moves it up.
        var prevNominalBtc = DecreaseNominalSamplingPoint(currNominalBtc, currDataBtc);
        while (prevNominalBtc != null)
        {
            currNominalBtc = prevNominalBtc.Value;
            prevNominalBtc = DecreaseNominalSamplingPoint(currNominalBtc, currDataBtc);
        }

        // Limits come from busParamLimits or from defaults; a prop maximum of 0 is treated as no
        // limit.
        var nominalPrescalerMax = busParamLimits is null ? _defaultNominalMaxPrescaler : busParamLimits.Value.arbitration_max.prescaler;
        var nominalPropMin = busParamLimits is null ? 0 : busParamLimits.Value.arbitration_min.prop;
        var nominalPropMax = busParamLimits is null ? int.MaxValue : busParamLimits.Value.arbitration_max.prop;
        if (nominalPropMax == 0)
        {
            nominalPropMax = int.MaxValue;
        }

        var nominalPhase1Min = busParamLimits is null ? 1 : busParamLimits.Value.arbitration_min.phase1;
        var nominalPhase1Max = busParamLimits is null ? int.MaxValue : busParamLimits.Value.arbitration_max.phase1;

        var nominalPhase2Min = busParamLimits is null ? 1 : busParamLimits.Value.arbitration_min.phase2;
        var nominalPhase2Max = busParamLimits is null ? int.MaxValue : busParamLimits.Value.arbitration_max.phase2;

        var nominalSjwMin = busParamLimits is null ? 1 : busParamLimits.Value.arbitration_min.sjw;
        var nominalSjwMax = busParamLimits is null ? 16 : busParamLimits.Value.arbitration_max.sjw;

        var dataPrescalerMax = busParamLimits is null ? _defaultDataMaxPrescaler : busParamLimits.Value.data_max.prescaler;
        var dataPropMin = busParamLimits is null ? 0 : busParamLimits.Value.data_min.prop;
        var dataPropMax = busParamLimits is null ? int.MaxValue : busParamLimits.Value.data_max.prop;
        if (dataPropMax == 0)
        {
            dataPropMax = int.MaxValue;
        }

        var dataPhase1Min = busParamLimits is null ? 1 : busParamLimits.Value.data_min.phase1;
        // The data phase-1 ceiling includes the prop ceiling because the data layout keeps prop at
        // 0 and holds those ticks in phase 1; they are split apart when results are stored.
        var dataPhase1Max = busParamLimits is null ? int.MaxValue : busParamLimits.Value.data_max.phase1 + busParamLimits.Value.data_max.prop;

        var dataPhase2Min = busParamLimits is null ? 1 : busParamLimits.Value.data_min.phase2;
        var dataPhase2Max = busParamLimits is null ? int.MaxValue : busParamLimits.Value.data_max.phase2;

        var dataSjwMin = busParamLimits is null ? 1 : busParamLimits.Value.data_min.sjw;
        var dataSjwMax = busParamLimits is null ? 16 : busParamLimits.Value.data_max.sjw;

        var allBusSpeedCombinations = new List<CanFDBusSpeedCombination>();

        // One pass per nominal sample point, from lowest upward, until
        // IncreaseNominalSamplingPoint returns null.
        while (true)
        {
            foreach (var nominalBusSpeed in GetBusSpeeds(currNominalBtc, clockFreq, nominalPrescalerMax, nominalPropMin, nominalPropMax, nominalPhase1Min, nominalPhase1Max, nominalPhase2Min, nominalPhase2Max, nominalSjwMin, nominalSjwMax))
            {
                var busSpeedCombination = new CanFDBusSpeedCombination(nominalBusSpeed);

                // currDataBtc carries over from the previous nominal setting, where it ended at
                // its highest sample point, so it is walked back to its lowest valid point before
                // each enumeration.
                var prevDataBtc = DecreaseDataSamplingPoint(currNominalBtc, currDataBtc);
                while (prevDataBtc != null)
                {
                    currDataBtc = prevDataBtc.Value;
                    prevDataBtc = DecreaseDataSamplingPoint(currNominalBtc, currDataBtc);
                }

                // One pass per data sample point, upward until IncreaseDataSamplingPoint returns
                // null.
                while (true)
                {
                    // Unless acceptDifferentPrescalerForDataPhase is set, only data settings with
                    // the same prescaler as the nominal setting are kept.
                    foreach (var dataBusSpeed in GetBusSpeeds(currDataBtc, clockFreq, dataPrescalerMax, dataPropMin, dataPropMax, dataPhase1Min, dataPhase1Max, dataPhase2Min, dataPhase2Max, dataSjwMin, dataSjwMax)
                        .Where(dbs => acceptDifferentPrescalerForDataPhase || dbs.BusParams.prescaler == nominalBusSpeed.BusParams.prescaler))
                    {
                        // With a positive data prop maximum, the combined phase-1 ticks are split:
                        // phase 1 is capped at data_max.phase1 and the excess moves to prop. For
                        // example, phase1 20 with cap 15 becomes phase1 15 and prop old prop + 5;
                        // tq, phase2, sjw and prescaler are copied unchanged.
                        if (busParamLimits != null && busParamLimits.Value.data_max.prop > 0)
                        {
                            var propPlusPhase1 = dataBusSpeed.BusParams.prop + dataBusSpeed.BusParams.phase1;
                            var old_phase1 = dataBusSpeed.BusParams.phase1;

                            var new_phase1 = Math.Min(old_phase1, busParamLimits.Value.data_max.phase1);
                            var new_prop = propPlusPhase1 - new_phase1;

                            busSpeedCombination.DataBusSpeeds.Add(new CanFDBusSpeedInfo(dataBusSpeed.BitRate, dataBusSpeed.SamplePoint,
                                new Canlib.kvBusParamsTq
                                {
                                    tq = dataBusSpeed.BusParams.tq,
                                    prop = new_prop,
                                    phase1 = new_phase1,
                                    phase2 = dataBusSpeed.BusParams.phase2,
                                    sjw = dataBusSpeed.BusParams.sjw,
                                    prescaler = dataBusSpeed.BusParams.prescaler
                                }));
                        }
                        else
                        {
                            busSpeedCombination.DataBusSpeeds.Add(dataBusSpeed);
                        }
                    }

                    var nextDataBtc = IncreaseDataSamplingPoint(currNominalBtc, currDataBtc);
                    if (nextDataBtc == null)
                    {
                        break;
                    }

                    currDataBtc = nextDataBtc.Value;
                }

                // A nominal setting with no matching data settings is dropped.
                if (busSpeedCombination.DataBusSpeeds.Count > 0)
                {
                    allBusSpeedCombinations.Add(busSpeedCombination);
                }
            }

            // Steps the nominal sample point up, checked against the data configuration as the
            // inner loop last left it.
            var nextNominalBtc = IncreaseNominalSamplingPoint(currNominalBtc, currDataBtc);
            if (nextNominalBtc == null)
            {
                break;
            }

            currNominalBtc = nextNominalBtc.Value;
        }

        return allBusSpeedCombinations;
    }

    /// <summary>
    /// True only when each of df1 to df5 reaches the required tolerance in ppm.
    /// </summary>
    private static bool CheckMinimumTolerance(int tolerance, Tolerances tolerances)
    {
        return tolerances.df1 >= tolerance && tolerances.df2 >= tolerance && tolerances.df3 >= tolerance &&
               tolerances.df4 >= tolerance && tolerances.df5 >= tolerance;
    }

    /// <summary>
    /// Structural lower bounds: each segment at least one tick except the data prop, which may be
    /// 0; phase 2 at least 2 ticks in both phases; and non-negative nominal bus time. The phase-2
    /// bound is what ends the increase walks.
    /// </summary>
    private static bool CheckMinimumConfig(BitTimeConfiguration nominalBtc, BitTimeConfiguration dataBtc)
    {
        return nominalBtc.prescaler >= 1 && dataBtc.prescaler >= 1 &&
               nominalBtc.Tsync_seg >= 1 && dataBtc.Tsync_seg >= 1 &&
               nominalBtc.Tprop_seg >= 1 && dataBtc.Tprop_seg >= 0 &&
               nominalBtc.Tphase_seg1 >= 1 && dataBtc.Tphase_seg1 >= 1 &&
               nominalBtc.Tphase_seg2 >= 2 && dataBtc.Tphase_seg2 >= 2 &&
               nominalBtc.sjw >= 1 && dataBtc.sjw >= 1 && nominalBtc.Tbus_time_ns >= 0;
    }

    /// <summary>
    /// Prop takes whatever ticks the sync and phase segments leave; bus time is (prop time - node
    /// delay) / 2 with integer division.
    /// </summary>
    private static BitTimeConfiguration CalcTpropSeg(BitTimeConfiguration btc)
    {
        btc.Tprop_seg = btc.bit_time - btc.Tsync_seg - btc.Tphase_seg1 - btc.Tphase_seg2;
        btc.Tprop_seg_ns = btc.Tprop_seg * btc.Tq_ns;

        btc.Tbus_time_ns = (btc.Tprop_seg_ns - btc.Tnode_ns) / 2;
        btc.Tbus_len_m = btc.Tbus_time_ns / 5;

        return btc;
    }

    /// <summary>
    /// Sample point is the share of ticks before phase 2, as a percentage rounded to two decimals
    /// with ties away from zero: (1 + 155 + 2) / 160 = 98.75.
    /// </summary>
    private static BitTimeConfiguration CalcSamplingPoint(BitTimeConfiguration btc)
    {
        btc.sjw = Math.Min(btc.Tphase_seg1, btc.Tphase_seg2);
        btc.sample_point = (((double)(btc.Tsync_seg + btc.Tprop_seg + btc.Tphase_seg1)) / (btc.Tsync_seg + btc.Tprop_seg + btc.Tphase_seg1 + btc.Tphase_seg2)) * 100;
        btc.sample_point = (Math.Round(btc.sample_point * 100, MidpointRounding.AwayFromZero)) / 100;

        return btc;
    }

    /// <summary>
    /// Sets both nominal phases to ceil(13 * bit_time / (1/sf1 + 1)), with sf1 the tolerance as a
    /// fraction, raised to 2 when the raw value is between 0 and 2. At 200 ppm and bit_time 160,
    /// 2080 / 5001 = 0.42, so both phases become 2.
    /// </summary>
    private static BitTimeConfiguration CalcTphaseFromDf2(BitTimeConfiguration nominalBtc)
    {
        var sf1 = nominalBtc.tolerance / 1.0E+6;
        var tphase = 13.0 * nominalBtc.bit_time / ((1 / sf1) + 1);

        if (tphase > 0 && tphase < 2)
        {
            tphase = 2;
        }

        nominalBtc.Tphase_seg1 = (int)Math.Ceiling(tphase);
        nominalBtc.Tphase_seg2 = nominalBtc.Tphase_seg1;

        return nominalBtc;
    }

    /// <summary>
    /// Minimum data phase from the df4 relation, divided by the data-to-nominal prescaler ratio;
    /// with small tolerances tmin / sf1 dominates and the result is negative.
    /// </summary>
    private static int CalcTphaseFromDf4(BitTimeConfiguration nominalBtc, BitTimeConfiguration dataBtc)
    {
        var sf1 = nominalBtc.tolerance / 1.0E+6;
        var bitRateFactor = (double)dataBtc.prescaler / nominalBtc.prescaler;
        var tmin = Math.Min(nominalBtc.Tphase_seg1, nominalBtc.Tphase_seg2);
        var tphase = (7 * nominalBtc.bit_time + 6 * dataBtc.bit_time - tmin / sf1) / bitRateFactor;

        return (int)Math.Ceiling(tphase);
    }

    /// <summary>
    /// Minimum data phase from the df5 relation; n is how far the nominal-to-data prescaler ratio
    /// exceeds 1, and 0 when it does not.
    /// </summary>
    private static int CalcTphaseFromDf5(BitTimeConfiguration nominalBtc, BitTimeConfiguration dataBtc)
    {
        var bitRateFactor = (double)nominalBtc.prescaler / dataBtc.prescaler;
        var n = Math.Max(0.0, bitRateFactor - 1);
        var sf1 = dataBtc.tolerance / 1.0E+6;
        var tphase = (sf1 * ((2 * nominalBtc.bit_time - nominalBtc.Tphase_seg2) * bitRateFactor + 4 * dataBtc.bit_time) + n) / (1 - sf1);

        if (tphase > 0 && tphase < 2)
        {
            dataBtc.Tphase_seg2 = 2;
        }

        return (int)Math.Ceiling(tphase);
    }

    /// <summary>
    /// Each df is a ratio of allowed tick slack to a span of ticks, times 1e6 and rounded to whole
    /// ppm. df1 and df2 use only nominal values, df3 only data values, and df4 and df5 both, scaled
    /// by a prescaler ratio. In the 500 kbit/s / 2 Mbit/s example: 1250, 962, 47500, 1491, 38229.
    /// </summary>
    private static Tolerances CalculateTolerances(BitTimeConfiguration nominalBtc, BitTimeConfiguration dataBtc)
    {
        var tolerances = new Tolerances();

        var sf1 = nominalBtc.sjw / (10.0 * nominalBtc.bit_time);
        tolerances.df1 = (int)Math.Round(sf1 * 1.0E+6, MidpointRounding.AwayFromZero);

        var tmin = Math.Min(nominalBtc.Tphase_seg1, nominalBtc.Tphase_seg2);
        var sf2 = (tmin) / (13.0 * nominalBtc.bit_time - nominalBtc.Tphase_seg2);
        tolerances.df2 = (int)Math.Round(sf2 * 1.0E+6, MidpointRounding.AwayFromZero);

        var sf3 = dataBtc.sjw / (10.0 * dataBtc.bit_time);
        tolerances.df3 = (int)Math.Round(sf3 * 1.0E+6, MidpointRounding.AwayFromZero);

        var bitRateFactor = (double)dataBtc.prescaler / nominalBtc.prescaler;

        var sf4 = (tmin) / (6 * dataBtc.bit_time - dataBtc.Tphase_seg2 * bitRateFactor + 7 * nominalBtc.bit_time);
        tolerances.df4 = (int)Math.Round(sf4 * 1.0E+6, MidpointRounding.AwayFromZero);

        bitRateFactor = (double)nominalBtc.prescaler / dataBtc.prescaler;
        var n = Math.Max(0.0, bitRateFactor - 1);
        var sf5 = (dataBtc.sjw - n) / ((2 * nominalBtc.bit_time - nominalBtc.Tphase_seg2) * bitRateFactor + dataBtc.Tphase_seg2 + 4 * dataBtc.bit_time);
        tolerances.df5 = (int)Math.Round(sf5 * 1.0E+6, MidpointRounding.AwayFromZero);

        return tolerances;
    }

    /// <summary>
    /// Scales tick counts by factor and divides them by prescaler, truncating each. Prop is
    /// recomputed as the remainder so the segments still sum to the new bit_time, then sjw and
    /// sample point are refreshed; freq is scaled but not divided.
    /// </summary>
    private static BitTimeConfiguration ConvertBtc(BitTimeConfiguration btc, double factor, int prescaler)
    {
        var newBtc = btc;

        newBtc.freq = (int)(btc.freq * factor);
        newBtc.bit_time = (int)((btc.bit_time * factor) / prescaler);
        newBtc.Tphase_seg2 = (int)((btc.Tphase_seg2 * factor) / prescaler);
        newBtc.Tphase_seg1 = (int)((btc.Tphase_seg1 * factor) / prescaler);

        newBtc.Tprop_seg = newBtc.bit_time - newBtc.Tsync_seg - newBtc.Tphase_seg1 - newBtc.Tphase_seg2;
        newBtc = CalcSamplingPoint(newBtc);

        return newBtc;
    }

    /// <summary>
    /// A prescaler i qualifies when it divides phase 2 and divides sync + prop + phase 1 with a
    /// quotient above 1, so the bit splits into whole quanta. 1 is always included, and the scan
    /// stops past 32, past the ceiling, or once i exceeds phase 2. Example: phase2 2 and prop +
    /// phase1 157 give {1, 2}, since (158 - 2) / 2 = 78.
    /// </summary>
    private static List<int> CalculatePrescalers(BitTimeConfiguration btc, int maxPrescaler)
    {
        var sumTseg1 = btc.Tprop_seg + btc.Tphase_seg1;
        var tseg2 = btc.Tphase_seg2;

        var prescalers = new List<int>() { 1 };
        for (int i = 2; i <= Math.Min(maxPrescaler, 32); i++)
        {
            if (i > tseg2)
            {
                break;
            }
            if ((tseg2 % i) == 0)
            {
                var n = (1.0 + sumTseg1 - i) / i;
                if (n > 0 && n == Math.Round(n))
                {
                    prescalers.Add(i);
                }
            }
        }

        return prescalers;
    }

    /// <summary>
    /// factor is clockFreq / btc.freq; configurations here are built from clockFreq, so it is 1 and
    /// only the prescaler division changes the ticks. Each prescaler is kept only if prop, phase 1
    /// and phase 2 fall inside the limits. sjw is clamped into [minSjw, maxSjw], with minSjw
    /// winning if the bounds cross, and tq is the total quanta per bit.
    /// </summary>
    private static List<CanFDBusSpeedInfo> GetBusSpeeds(BitTimeConfiguration btc, int clockFreq, int maxPrescaler, int minProp, int maxProp, int minPhase1, int maxPhase1, int minPhase2, int maxPhase2, int minSjw, int maxSjw)
    {
        var factor = ((double)clockFreq) / btc.freq;

        var newBtc = ConvertBtc(btc, factor, 1);
        var prescalers = CalculatePrescalers(newBtc, maxPrescaler);

        var busSpeeds = new List<CanFDBusSpeedInfo>();

        foreach (var prescaler in prescalers)
        {
            newBtc = ConvertBtc(btc, factor, prescaler);

            if (newBtc.Tprop_seg >= minProp && newBtc.Tprop_seg <= maxProp
                && newBtc.Tphase_seg1 >= minPhase1 && newBtc.Tphase_seg1 <= maxPhase1
                && newBtc.Tphase_seg2 >= minPhase2 && newBtc.Tphase_seg2 <= maxPhase2
                && newBtc.Tprop_seg >= 0)
            {
                busSpeeds.Add(new CanFDBusSpeedInfo(newBtc.rate, newBtc.sample_point, new Canlib.kvBusParamsTq
                {
                    tq = newBtc.Tsync_seg + newBtc.Tprop_seg + newBtc.Tphase_seg1 + newBtc.Tphase_seg2,
                    prop = newBtc.Tprop_seg,
                    phase1 = newBtc.Tphase_seg1,
                    phase2 = newBtc.Tphase_seg2,
                    sjw = Math.Max(minSjw, Math.Min(maxSjw, newBtc.sjw)),
                    prescaler = prescaler,
                }));
            }
        }

        return busSpeeds;
    }

    /// <summary>
    /// Proposes both nominal phases at sjw + 1, which shortens prop and lowers the sample point.
    /// Returns null if bus time turns negative, the sample point drops under 50%, or the checks
    /// fail.
    /// </summary>
    private static BitTimeConfiguration? DecreaseNominalSamplingPoint(BitTimeConfiguration currNominalBtc, BitTimeConfiguration currDataBtc)
    {
        var prevNominalBtc = CreateBtc(currNominalBtc.freq, currNominalBtc.tolerance, currNominalBtc.Tnode_ns, currNominalBtc.rate);
        prevNominalBtc.Tphase_seg1 = currNominalBtc.sjw + 1;
        prevNominalBtc.Tphase_seg2 = currNominalBtc.sjw + 1;
        prevNominalBtc = CalcTpropSeg(prevNominalBtc);
        prevNominalBtc = CalcSamplingPoint(prevNominalBtc);

        if (prevNominalBtc.Tbus_time_ns < 0 || prevNominalBtc.sample_point < 50)
        {
            return null;
        }

        var prevTolerance = CalculateTolerances(prevNominalBtc, currDataBtc);
        if (CheckMinimumConfig(prevNominalBtc, currDataBtc) && CheckMinimumTolerance(prevNominalBtc.tolerance, prevTolerance))
        {
            return prevNominalBtc;
        }

        return null;
    }

    /// <summary>
    /// Proposes both nominal phases at sjw - 1, so prop grows; the phase-2 minimum of 2 in
    /// CheckMinimumConfig ends the walk.
    /// </summary>
    private static BitTimeConfiguration? IncreaseNominalSamplingPoint(BitTimeConfiguration currNominalBtc, BitTimeConfiguration currDataBtc)
    {
        var nextNominalBtc = CreateBtc(currNominalBtc.freq, currNominalBtc.tolerance, currNominalBtc.Tnode_ns, currNominalBtc.rate);
        nextNominalBtc.Tphase_seg1 = currNominalBtc.sjw - 1;
        nextNominalBtc.Tphase_seg2 = currNominalBtc.sjw - 1;
        nextNominalBtc = CalcTpropSeg(nextNominalBtc);
        nextNominalBtc = CalcSamplingPoint(nextNominalBtc);

        // Only increase sampling point for nominal phase
        var nextTolerance = CalculateTolerances(nextNominalBtc, currDataBtc);
        if (CheckMinimumConfig(nextNominalBtc, currDataBtc) && CheckMinimumTolerance(nextNominalBtc.tolerance, nextTolerance))
        {
            return nextNominalBtc;
        }

        return null;
    }

    /// <summary>
    /// Moves one tick from data phase 1 to phase 2, with prop 0 from CreateBtc, lowering the sample
    /// point. Returns null at phase 1 below 1, a sample point under 50%, or a failed check against
    /// the unchanged nominal configuration.
    /// </summary>
    private static BitTimeConfiguration? DecreaseDataSamplingPoint(BitTimeConfiguration currNominalBtc, BitTimeConfiguration currDataBtc)
    {
        var prevDataBtc = CreateBtc(currDataBtc.freq, currDataBtc.tolerance, currDataBtc.Tnode_ns, currDataBtc.rate);
        prevDataBtc.Tphase_seg1 = currDataBtc.Tphase_seg1;
        prevDataBtc.Tphase_seg2 = currDataBtc.Tphase_seg2;
        prevDataBtc.Tphase_seg1--;
        prevDataBtc.Tphase_seg2 = prevDataBtc.bit_time - prevDataBtc.Tsync_seg - prevDataBtc.Tprop_seg - prevDataBtc.Tphase_seg1;
        prevDataBtc = CalcSamplingPoint(prevDataBtc);

        if (prevDataBtc.Tphase_seg1 < 1 || prevDataBtc.sample_point < 50)
        {
            return null;
        }

        var tolerance = CalculateTolerances(currNominalBtc, prevDataBtc);
        if (CheckMinimumConfig(currNominalBtc, prevDataBtc) && CheckMinimumTolerance(currNominalBtc.tolerance, tolerance))
        {
            return prevDataBtc;
        }

        return null;
    }

    /// <summary>
    /// Moves one tick from data phase 2 to phase 1, raising the sample point; returns null once
    /// phase 2 would drop below 2 or a tolerance fails.
    /// </summary>
    private static BitTimeConfiguration? IncreaseDataSamplingPoint(BitTimeConfiguration currNominalBtc, BitTimeConfiguration currDataBtc)
    {
        var nextDataBtc = CreateBtc(currDataBtc.freq, currDataBtc.tolerance, currDataBtc.Tnode_ns, currDataBtc.rate);
        nextDataBtc.Tphase_seg1 = currDataBtc.Tphase_seg1;
        nextDataBtc.Tphase_seg2 = currDataBtc.Tphase_seg2;
        nextDataBtc.Tphase_seg1++;
        nextDataBtc.Tphase_seg2 = nextDataBtc.bit_time - nextDataBtc.Tsync_seg - nextDataBtc.Tprop_seg - nextDataBtc.Tphase_seg1;
        nextDataBtc = CalcSamplingPoint(nextDataBtc);

        var tolerance = CalculateTolerances(currNominalBtc, nextDataBtc);
        if (CheckMinimumConfig(currNominalBtc, nextDataBtc) && CheckMinimumTolerance(currNominalBtc.tolerance, tolerance))
        {
            return nextDataBtc;
        }

        return null;
    }
}
