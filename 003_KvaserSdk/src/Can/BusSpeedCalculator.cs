using System;
using System.Collections.Generic;
using System.Linq;
using Kvaser.CanKing.Protos.Device;

namespace CanKingService.Misc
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
		/// Uses the built-in list of standard bit rates; a clock or prescaler of zero or less falls
		/// back to the defaults.
		/// </summary>
		public static IList<CanBusSpeedInfo> GetBusSpeeds(double clockFrequency, int maxPrescaler)
		{
			return GetBusSpeeds(_bitRates, clockFrequency, maxPrescaler);
		}
		
		/// <summary>
		/// Results are grouped by input bit rate in input order, and each group is sorted on its
		/// own. An empty bit rate list gives an empty result.
		/// </summary>
		public static IList<CanBusSpeedInfo> GetBusSpeeds(IEnumerable<int> bitRates, double clockFrequency, int maxPrescaler)
		{
			var clockFreq = clockFrequency > 0 ? clockFrequency : _defaultClockFrequency;
			var maxPresc = maxPrescaler > 0 ? maxPrescaler : _defaultMaxPrescaler;

			var allBitrates = new List<CanBusSpeedInfo>();
			foreach (var bitRate in bitRates)
			{
				allBitrates.AddRange(GetBusSpeeds(clockFreq, maxPresc, bitRate));
			}

			return allBitrates;
		}

		private static IList<CanBusSpeedInfo> GetBusSpeeds(double clockFreq, int maxPrescaler, int bitRate)
		{
            var canBusSpeeds = new List<CanBusSpeedInfo>();

            // The half is there because the time quantum here spans two clock cycles. At 16 MHz
            // and 500 kbit/s this gives 16 cycles per half bit.
            var clockCyclesPerHalfBit = (clockFreq / bitRate) / 2.0;

            for (int prescaler = 1; prescaler <= maxPrescaler; prescaler++)
            {
                // For the 16 MHz, 500 kbit/s case, prescaler 1 gives 16 tq and prescaler 4 gives 4
                // tq. Anything outside 4 to 32 is skipped below.
                var totalTimeQuanta = clockCyclesPerHalfBit / prescaler;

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

                        // Collect all found bit timing configurations
                        canBusSpeeds.Add(new CanBusSpeedInfo
                        {
                            BitRate = bitRate,
                            ActualBitRate = actualBitrate,
                            BitRateError = maxError, // percent
                            TimeSegment1 = segment1 - 1,
                            TimeSegment2 = segment2,
                            SamplingPoint = pctAfterSamplePoint,
                            NumberOfSamplingPoints = 1,
                            MaxSyncJumpWidth = sjw,
                            Description = $"{actualBitrate / 1000} kbit/s, {pctAfterSamplePoint}%",
                        });
                    }
                }
            }

            // Sort by actual bit rates, then by most number of Tqs, and return the result
            return canBusSpeeds
                .OrderBy(bs => bs.ActualBitRate)
                .ThenByDescending(bs => bs.TimeSegment1 + bs.TimeSegment2)
                .ToArray();
		}
	}
}
