using System;
using System.Collections.Generic;
using System.Linq;
using static Kvaser.CanLib.Canlib;

namespace Kvaser.Sdk.Can
{
	/// <summary>
	/// Lists classic CAN bit timings for a clock: every prescaler and segment split that gets
	/// within rounding of each requested bit rate.
	/// </summary>
	public static class BusSpeedCalculator
	{
		private static readonly int[] _bitRates =
		{
			1000000, 500000, 250000, 125000, 100000, 83333, 62500, 50000, 33333
		};
		private const int _defaultMaxPrescaler = 64;
		private const double _defaultClockFrequency = 16e6;

		/// <summary>
		/// The clock frequency used when none is given.
		/// </summary>
		public static double DefaultClockFrequency => _defaultClockFrequency;

		/// <summary>
		/// Uses the built-in list of standard bit rates, with includedBitRate first when the list
		/// lacks it; a missing clock or prescaler limit falls back to the defaults.
		/// </summary>
		public static IList<CanBusSpeedInfo> GetBusSpeeds(double? clockFrequency, kvBusParamLimits? limits, int? includedBitRate = null)
		{
			int[] bitRates = includedBitRate is null || _bitRates.Contains(includedBitRate.Value) ? _bitRates : [includedBitRate.Value, .. _bitRates];
			return GetBusSpeeds(bitRates, clockFrequency, limits);
		}
		
		/// <summary>
		/// Results are grouped by input bit rate in input order, and each group is sorted on its
		/// own. An empty bit rate list gives an empty result.
		/// </summary>
		public static IList<CanBusSpeedInfo> GetBusSpeeds(IEnumerable<int> bitRates, double? clockFrequency, kvBusParamLimits? limits)
		{
			var clockFreq = clockFrequency > 0 ? clockFrequency.Value : _defaultClockFrequency;
			var maxPresc = limits?.arbitration_max.prescaler > 0 ? limits.Value.arbitration_max.prescaler : _defaultMaxPrescaler;

			var busSpeeds = new List<CanBusSpeedInfo>();
			foreach (var bitRate in bitRates)
			{
				busSpeeds.AddRange(GetBusSpeeds(clockFreq, maxPresc, bitRate, limits));
			}

			return busSpeeds;
		}

		private static IList<CanBusSpeedInfo> GetBusSpeeds(double clockFreq, int maxPrescaler, int bitRate, kvBusParamLimits? limits)
		{
            var canBusSpeeds = new List<CanBusSpeedInfo>();

            // A time quantum is prescaler clock cycles, so clock / prescaler / tq is the bit rate. At
            // 16 MHz and 500 kbit/s this gives 32 cycles per bit.
            var clockCyclesPerBit = clockFreq / bitRate;

            for (int prescaler = 1; prescaler <= maxPrescaler; prescaler++)
            {
                // For the 16 MHz, 500 kbit/s case, prescaler 1 gives 32 tq and prescaler 8 gives 4
                // tq. Anything outside 4 to 32 is skipped below.
                var totalTimeQuanta = clockCyclesPerBit / prescaler;

                // This should be a whole number if a valid time segment configuration can be found
                var totalTimeQuantaRounded = (int)Math.Round(totalTimeQuanta, MidpointRounding.AwayFromZero);

                // Check an arbitrarily chosen interval for Segment1+Segment2 (tq)
                if (totalTimeQuantaRounded >= 4 && totalTimeQuantaRounded <= 32)
                {
                    // How much the actual bit rate differs from the desired (calculated) bit rate
                    var rateError = -(totalTimeQuanta / totalTimeQuantaRounded - 1.0);
                    // Keeps four decimals of the fraction, which is two decimals once it is shown
                    // as a percent.
                    rateError = Math.Round(rateError * 10000, MidpointRounding.AwayFromZero) / 10000;

                    // Keeps only splits where segment 1 is at least segment 2 and segment 2 is
                    // 2..8. This holds the sample point at 50% or later.
                    for (int segment1 = 3; segment1 <= 18; segment1++)
                    {
                        var segment2 = totalTimeQuantaRounded - segment1;
                        // For 16 tq, segment1 runs from 8 (8/8, 50%) to 14 (14/2, 87.5%).
                        if (segment1 < segment2 || segment2 > 8 || segment2 < 2)
                        {
                            continue;
                        }

                        // A percent with two decimals, e.g. 13 of 16 tq gives 81.25.
                        var pctAfterSamplePoint = Math.Round(10000.0 * segment1 / totalTimeQuantaRounded, MidpointRounding.AwayFromZero) / 100;

                        // SJW is always set to its max value since this seems to be the best choice.
                        var sjw = Math.Min(4, segment2);

                        // Bit rate when error margin is included
                        var actualBitrate = (int)Math.Round(bitRate * (1.0 - rateError), MidpointRounding.AwayFromZero);

                        // Max measured bit rate error
                        var maxError = Math.Round(-rateError * 10000, MidpointRounding.AwayFromZero) / 100;

                        // Segment 1 holds the sync quantum; the rest is prop and phase 1, phase 1 as
                        // long as phase 2 where it fits.
                        var phase1 = Math.Min(segment2, segment1 - 2);
                        var busParams = new kvBusParamsTq { tq = totalTimeQuantaRounded, prop = segment1 - 1 - phase1, phase1 = phase1, phase2 = segment2, sjw = sjw, prescaler = prescaler };
                        if (limits is { } l && !(InRange(busParams.prop, l.arbitration_min.prop, l.arbitration_max.prop) &&
                                                InRange(busParams.phase1, l.arbitration_min.phase1, l.arbitration_max.phase1) &&
                                                InRange(busParams.phase2, l.arbitration_min.phase2, l.arbitration_max.phase2)))
                        {
                            continue;
                        }

                        // Collect all found bit timing configurations
                        canBusSpeeds.Add(new CanBusSpeedInfo(bitRate, actualBitrate, maxError, pctAfterSamplePoint, busParams));
                    }
                }
            }

            // Sort by actual bit rates, then by most number of Tqs, and return the result
            return canBusSpeeds
                .OrderBy(bs => bs.ActualBitRate)
                .ThenByDescending(bs => bs.BusParams.tq)
                .ToArray();
		}

		/// <summary>
		/// A maximum of 0 means no limit.
		/// </summary>
		private static bool InRange(int value, int min, int max) => value >= min && (max == 0 || value <= max);
	}
}
