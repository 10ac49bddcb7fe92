/*
 * Generates CAN FD bit timing tables. For each arbitration rate it takes every data rate at or
 * above it and searches for quanta splits that meet the five clock tolerance conditions of
 * CalculateTolerances, then lists the prescaler variants of each split. Per pair, a nominal
 * configuration is seeded from the df2 condition and widened to its lowest valid sample point. The
 * nominal sample point is then stepped upward, and at each step the data sample point is swept
 * from lowest to highest. BitTimeConfiguration is a struct, so every helper returns an edited copy
 * that callers must assign back. The public overload merges results with an identical arbitration
 * setting and sorts them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kvaser.CanKing.Protos.Device;

namespace CanKingService.Misc
{
	public static class BusSpeedCalculatorFD
	{
		private static readonly int[] _bitRatesArbPhase =
		{
			1000000, 500000
		};

		private static readonly int[] _bitRatesDataPhase =
		{
			8000000, 5000000, 4000000, 2000000, 1000000, 500000
		};

		/// <summary>
		/// Zero or negative limits passed in fall back to these defaults; CalculatePrescalers caps
		/// any limit at 32, so 64 acts as 32.
		/// </summary>
		private const int _defaultNominalMaxPrescaler = 64;
		private const int _defaultDataMaxPrescaler = 2;
		/// <summary>
		/// Given in Hz, then divided by 1000, so every internal frequency is in kHz (80000 here).
		/// </summary>
		private const int _defaultClockFrequency = 80000000;

		/// <summary>
		/// Uses the built-in rates: 1 Mbit/s pairs with the five data rates at or above it and 500
		/// kbit/s with all six.
		/// </summary>
		public static IList<CanFDBusSpeedCombination> GetBusSpeedCombinations(int nominalMaxPrescaler, int dataMaxPrescaler, int clockFrequency, int clockTolerance = 100, int nodeDelay = 400)
		{
			return GetBusSpeedCombinations(_bitRatesArbPhase, _bitRatesDataPhase, nominalMaxPrescaler, dataMaxPrescaler, clockFrequency, clockTolerance, nodeDelay);
		}

		/// <summary>
		/// clockTolerance is in ppm and nodeDelay in nanoseconds; pairs with no valid timing
		/// contribute nothing instead of failing the whole call.
		/// </summary>
		public static IList<CanFDBusSpeedCombination> GetBusSpeedCombinations(IEnumerable<int> bitRatesArbPhase, IEnumerable<int> bitRatesDataPhase, int nominalMaxPrescaler, int dataMaxPrescaler, int clockFrequency, int clockTolerance = 100, int nodeDelay = 400)
		{
			// clockFrequency is in Hertz, we need it in kilohertz
			var clock = (clockFrequency > 0 ? clockFrequency : _defaultClockFrequency) / 1000;
			var nominalMaxPresc = nominalMaxPrescaler > 0 ? nominalMaxPrescaler : _defaultNominalMaxPrescaler;
			var dataMaxPresc = dataMaxPrescaler > 0 ? dataMaxPrescaler : _defaultDataMaxPrescaler;

			// For each of the nominal bit rates, check all the data phase bit rates that are not lower
			var allResults = new List<CanFDBusSpeedCombination>();
			foreach (var bitRateArbPhase in bitRatesArbPhase)
			{
				// Filtering here keeps the private overload from throwing, since it rejects a data
				// rate below the nominal one.
				foreach (var bitRateDataPhase in bitRatesDataPhase.Where(v => v >= bitRateArbPhase))
				{
					var configsForLoop = GetBusSpeedCombinations(bitRateArbPhase, bitRateDataPhase, nominalMaxPresc, dataMaxPresc, clock, clockTolerance, nodeDelay);
					// Null means the pair failed the minimum configuration or tolerance check.
					if (configsForLoop == null)
					{
						continue;
					}

					foreach (var comb in configsForLoop)
					{
						// Merge results from identical nominal bit rate configurations
						var dst = allResults.FirstOrDefault(c => c.BusSpeedArbPhase.Equals(comb.BusSpeedArbPhase));
						// Arbitration entries are matched with Equals, so the same nominal setting
						// reached from several data rates becomes a single combination.
						if (dst == null)
						{
							allResults.Add(comb);
						}
						else
						{
							// The snapshot is taken before adding, so new entries are compared
							// only with data-phase entries already present, not with each other.
							var arr = dst.BusSpeedsDataPhase.ToArray();
							foreach (var busSpeedInfo in comb.BusSpeedsDataPhase)
							{
								if (!arr.Contains(busSpeedInfo))
								{
									dst.BusSpeedsDataPhase.Add(busSpeedInfo);
								}
							}
						}
					}
				}
			}

			// Sort by nominal bit rate and nominal prescaler
			var sortedResults = new List<CanFDBusSpeedCombination>();
			// Orders by arbitration bit rate, then prescaler; each combination's data-phase
			// entries are copied into a fresh combination in bit rate, then prescaler order.
			foreach (var comb in allResults.OrderBy(c => c.BusSpeedArbPhase.BitRate).ThenBy(c => c.BusSpeedArbPhase.Prescaler))
			{
				var newComb = new CanFDBusSpeedCombination
				{
					BusSpeedArbPhase = comb.BusSpeedArbPhase
				};

				// Sort by data bit rate and data phase prescaler
				foreach (var busSpeedInfo in comb.BusSpeedsDataPhase.OrderBy(bs => bs.BitRate).ThenBy(bs => bs.Prescaler))
				{
					newComb.BusSpeedsDataPhase.Add(busSpeedInfo);
				}

				sortedResults.Add(newComb);
			}

			return sortedResults;
		}

		/// <summary>
		/// Starts a configuration at prescaler 1 with one sync quantum; callers fill in the phase
		/// and propagation segments. clockFreq is in kHz and rate in bit/s, so rate must be at
		/// least 1000 for the integer division.
		/// </summary>
		private static BitTimeConfiguration CreateBtc(int clockFreq, int clockTolerance, int nodeDelay, int rate)
		{
            var btc = new BitTimeConfiguration
            {
                freq = clockFreq,
                tolerance = clockTolerance,
                Tnode_ns = nodeDelay,
                rate = rate,
            };

            // Quanta per bit is kHz divided by kbit/s: at 80000 kHz this is 160 for 500 kbit/s and
            // 10 for 8 Mbit/s.
            btc.bit_time = btc.freq / (btc.rate / 1000);
            // Quantum length in ns, truncated: 1/80000 kHz is 12.5 ns, stored as 12.
            btc.Tq_ns = (int)((1.0 / btc.freq) * 1000000);
            btc.Tsync_seg = 1; // Per our assumptions
            btc.prescaler = 1; // Per our assumptions

            return btc;
        }

		/// <summary>
		/// Returns null when the pair cannot meet the tolerances. Otherwise it returns one
		/// combination per nominal sample point and nominal prescaler, each holding every
		/// data-phase variant found.
		/// </summary>
		private static IList<CanFDBusSpeedCombination> GetBusSpeedCombinations(int nominalBitRate, int dataBitRate, int nominalMaxPrescaler, int dataMaxPrescaler, int clockFreq, int clockTolerance, int nodeDelay)
		{
			if (nominalBitRate > dataBitRate)
			{
				throw new ArgumentException("Data bitrate must not be lower than nominal bitrate!");
			}

			var nominalBtc = CreateBtc(clockFreq, clockTolerance, nodeDelay, nominalBitRate);

			// Worked at 500 kbit/s, 80 MHz, 100 ppm and 400 ns: both phase segments become 2 and
			// propagation 155 quanta (1860 ns). That leaves a bus time of 730 ns and a 98.75%
			// sample point.
			nominalBtc = CalcTphaseFromDf2(nominalBtc);
			nominalBtc = CalcTpropSeg(nominalBtc);
			nominalBtc = CalcSamplingPoint(nominalBtc);
			// When under 5 ns of bus time remain, each pass moves one quantum from each phase
			// segment into the propagation segment, never taking phase 2 below 2.
			while (nominalBtc.Tbus_time_ns < 5 && nominalBtc.Tphase_seg2 > 2)
			{
				nominalBtc.Tphase_seg1--;
				nominalBtc.Tphase_seg2--;
				nominalBtc = CalcTpropSeg(nominalBtc);
				nominalBtc = CalcSamplingPoint(nominalBtc);
			}

			var dataBtc = CreateBtc(clockFreq, clockTolerance, nodeDelay, dataBitRate);
			// The data phase uses no propagation segment; CheckMinimumConfig allows 0 only for the
			// data configuration.
			dataBtc.Tprop_seg = 0;

			// Seemingly arbitrarily calculate the data phase segment 2
			var tphaseDf4 = CalcTphaseFromDf4(nominalBtc, dataBtc);
			// The df4 bound is tried first, and below 2 the df5 bound replaces it, floored at 2.
			// For 500 kbit/s with 8 Mbit/s, df4 is negative (1120 + 60 - 20000) and df5 about
			// 0.04, so the minimum is 2.
			if (tphaseDf4 < 2)
			{
				var tphaseDf5 = CalcTphaseFromDf5(nominalBtc, dataBtc);
				if (tphaseDf5 < 2)
				{
					tphaseDf5 = 2;
				}
				tphaseDf4 = tphaseDf5;
			}
			// Half the quanta left after sync and propagation, rounded down: 4 of 10. Phase 2
			// takes the larger of this and the minimum, so phase 1 becomes 5 and the sample point
			// 60%.
			int tsegDividedSamePoint = (int)Math.Floor((dataBtc.bit_time - dataBtc.Tsync_seg - dataBtc.Tprop_seg) / 2.0);
			if (tsegDividedSamePoint > tphaseDf4)
			{
				dataBtc.Tphase_seg2 = tsegDividedSamePoint;
			}
			else
			{
				dataBtc.Tphase_seg2 = tphaseDf4;
			}

			dataBtc.Tphase_seg1 = dataBtc.bit_time - dataBtc.Tsync_seg - dataBtc.Tprop_seg - dataBtc.Tphase_seg2;
			dataBtc = CalcSamplingPoint(dataBtc);

			// Adjust the data bit timing until the data phase tolerance is met
			var nominalTolerances = CalculateTolerances(nominalBtc, dataBtc);
			var i = 10;
			// Moves one quantum at a time from phase 1 to phase 2, at most 10 times, while df3 is
			// under the tolerance. Both configurations carry the same tolerance, so if the limit
			// runs out the check below rejects the pair.
			while (dataBtc.tolerance > nominalTolerances.df3 && i > 0)
			{
				i--;
				dataBtc.Tphase_seg2++;
				dataBtc.Tphase_seg1 = dataBtc.bit_time - dataBtc.Tsync_seg - dataBtc.Tprop_seg - dataBtc.Tphase_seg2;
				dataBtc = CalcSamplingPoint(dataBtc);
				nominalTolerances = CalculateTolerances(nominalBtc, dataBtc);
			}

			// Make sure we reached the target tolerances
			var isValid = CheckMinimumConfig(nominalBtc, dataBtc) && CheckMinimumTolerance(nominalBtc.tolerance, nominalTolerances);
			// In the running example the tolerances come to 1250, 962, 40000, 1701 and 11050 ppm,
			// all at least 100, so the pair passes.
			if (!isValid)
			{
				return null;
			}

			// Decrease the nominal sampling point as far as possible
			var nominalSamplePointChange = DecreaseNominalSamplingPoint(nominalBtc, dataBtc);
			// Repeats until DecreaseNominalSamplingPoint rejects. In the example the phases grow
			// to 62, leaving 35 propagation quanta (420 ns, bus time 10 ns) and a 61.25% sample
			// point; 63 would make the bus time negative.
			while (nominalSamplePointChange != null)
			{
				nominalBtc = nominalSamplePointChange.Value;
				nominalSamplePointChange = DecreaseNominalSamplingPoint(nominalBtc, dataBtc);
			}

			// Step through a range of different nominal sampling points
			var retVal = new List<CanFDBusSpeedCombination>();
			// Each pass raises the nominal sample point one step, until
			// IncreaseNominalSamplingPoint rejects.
			while (true)
			{
				var bitRates = GetBusSpeeds(nominalBtc, clockFreq, nominalMaxPrescaler);
				foreach (var nomBitRate in bitRates)
				{
					var br = new CanFDBusSpeedCombination
					{
						BusSpeedArbPhase = nomBitRate
					};

					// dataBtc carries over from the previous prescaler at its highest sample
					// point, so it is pushed back to the lowest before sweeping up again.
					var dataSamplePointChange = DecreaseDataSamplingPoint(nominalBtc, dataBtc);
					while (dataSamplePointChange != null)
					{
						dataBtc = dataSamplePointChange.Value;
						dataSamplePointChange = DecreaseDataSamplingPoint(nominalBtc, dataBtc);
					}

					// Collects variants at each data sample point; with 10 quanta these are 50,
					// 60, 70 and 80%, since 90% would leave phase 2 at 1.
					while (true)
					{
						var bitTimes = GetBusSpeeds(dataBtc, clockFreq, dataMaxPrescaler);
						foreach (var dataBusSpeed in bitTimes)
						{
							br.BusSpeedsDataPhase.Add(dataBusSpeed);
						}

						dataSamplePointChange = IncreaseDataSamplingPoint(nominalBtc, dataBtc);
						if (dataSamplePointChange == null)
						{
							break;
						}
						dataBtc = dataSamplePointChange.Value;
					}

					retVal.Add(br);
				}

				nominalSamplePointChange = IncreaseNominalSamplingPoint(nominalBtc, dataBtc);
				if (nominalSamplePointChange == null)
				{
					break;
				}
				nominalBtc = nominalSamplePointChange.Value;
			}

			return retVal;
		}

		/// <summary>
		/// All five conditions, each in ppm, must reach the requested tolerance.
		/// </summary>
		private static bool CheckMinimumTolerance(int tolerance, Tolerances tolerances)
		{
			return tolerances.df1 >= tolerance && tolerances.df2 >= tolerance && tolerances.df3 >= tolerance && tolerances.df4 >= tolerance && tolerances.df5 >= tolerance;
		}

		/// <summary>
		/// Both phase 2 segments need at least 2 quanta and the bus time must not be negative. The
		/// nominal propagation segment needs at least 1 quantum, while the data one may be 0.
		/// </summary>
		private static bool CheckMinimumConfig(BitTimeConfiguration nominalBtc, BitTimeConfiguration dataBtc)
		{
			return nominalBtc.prescaler >= 1 && dataBtc.prescaler >= 1
					&& nominalBtc.Tsync_seg >= 1 && dataBtc.Tsync_seg >= 1
					&& nominalBtc.Tprop_seg >= 1 && dataBtc.Tprop_seg >= 0
					&& nominalBtc.Tphase_seg1 >= 1 && dataBtc.Tphase_seg1 >= 1
					&& nominalBtc.Tphase_seg2 >= 2 && dataBtc.Tphase_seg2 >= 2
					&& nominalBtc.sjw >= 1 && dataBtc.sjw >= 1
					&& nominalBtc.Tbus_time_ns >= 0;
		}

		/// <summary>
		/// The propagation segment gets whatever quanta sync and the phases leave; the cable delay
		/// it can absorb follows from that.
		/// </summary>
		private static BitTimeConfiguration CalcTpropSeg(BitTimeConfiguration btc)
		{
			btc.Tprop_seg = btc.bit_time - btc.Tsync_seg - btc.Tphase_seg1 - btc.Tphase_seg2;
			btc.Tprop_seg_ns = btc.Tprop_seg * btc.Tq_ns;

			// Propagation time minus node delay covers a round trip, so half is one-way bus time;
			// at 5 ns per metre, 730 ns gives 146 m. Integer division truncates, and the result
			// can be negative.
			btc.Tbus_time_ns = (btc.Tprop_seg_ns - btc.Tnode_ns) / 2;
			btc.Tbus_len_m = btc.Tbus_time_ns / 5; // 200m per usec

			return btc;
		}

		private static BitTimeConfiguration CalcSamplingPoint(BitTimeConfiguration btc)
		{
			// SJW always equals the smaller phase segment, so any segment change needs this call
			// to keep sjw and sample_point in step.
			btc.sjw = Math.Min(btc.Tphase_seg1, btc.Tphase_seg2);
			btc.sample_point = 1.0 * (btc.Tsync_seg + btc.Tprop_seg + btc.Tphase_seg1) / (btc.Tsync_seg + btc.Tprop_seg + btc.Tphase_seg1 + btc.Tphase_seg2) * 100;
			// Keeps two decimals, e.g. 61.25.
			btc.sample_point = Math.Round(btc.sample_point * 100, MidpointRounding.AwayFromZero) / 100;

			return btc;
		}

		/// <summary>
		/// Solves the df2 condition for equal phase segments: phase ≥ 13 * bit_time * tol / (1 +
		/// tol). At 100 ppm and 160 quanta this is about 0.21, raised to 2.
		/// </summary>
		private static BitTimeConfiguration CalcTphaseFromDf2(BitTimeConfiguration nominalBtc)
		{
			// Assume T_PROP_SEG is 0, calculate T_PHASE_SEG from Df2
			var tphase = (13 * nominalBtc.bit_time / (1.0 / (nominalBtc.tolerance / 1000000.0) + 1));
			if (tphase > 0 && tphase < 2)
			{
				tphase = 2;
			}

			nominalBtc.Tphase_seg1 = (int)Math.Ceiling(tphase);
			nominalBtc.Tphase_seg2 = nominalBtc.Tphase_seg1;

			return nominalBtc;
		}

		/// <summary>
		/// Rearranges the df4 condition into the data phase 2 length that just meets the tolerance,
		/// using the smaller nominal phase segment as SJW. Prescalers stay 1, so the quota is 1.
		/// </summary>
		private static int CalcTphaseFromDf4(BitTimeConfiguration nominalBtc, BitTimeConfiguration dataBtc)
		{
			var tolerancePpm = nominalBtc.tolerance / 1000000.0;
			var prescalerQuota = dataBtc.prescaler / (double)nominalBtc.prescaler;
			var sjwMax = Math.Min(nominalBtc.Tphase_seg1, nominalBtc.Tphase_seg2);

			var tphase_seg2_d = (7 * nominalBtc.bit_time + 6 * dataBtc.bit_time - (sjwMax / tolerancePpm)) / prescalerQuota;

			return (int)Math.Ceiling(tphase_seg2_d);
		}

		/// <summary>
		/// Rearranges the df5 condition, assuming data SJW equals data phase 2, into the smallest
		/// such phase 2.
		/// </summary>
		private static int CalcTphaseFromDf5(BitTimeConfiguration nominalBtc, BitTimeConfiguration dataBtc)
		{
			var prescalerQuota = nominalBtc.prescaler / (double)dataBtc.prescaler;
			var sjwMax = Math.Max(0, prescalerQuota - 1);
			var tolerancePpm = dataBtc.tolerance / 1000000.0;

			var tsync_seg_tresh = (tolerancePpm * ((2 * nominalBtc.bit_time - nominalBtc.Tphase_seg2) * prescalerQuota + 4 * dataBtc.bit_time) + sjwMax) / (1 - tolerancePpm);

			if (tsync_seg_tresh > 0 && tsync_seg_tresh < 2)
			{
				dataBtc.Tphase_seg2 = 2;
			}

			return (int)Math.Ceiling(tsync_seg_tresh);
		}

		/// <summary>
		/// The five conditions in ppm, rounded away from zero.
		/// </summary>
		private struct Tolerances
		{
			public int df1;
			public int df2;
			public int df3;
			public int df4;
			public int df5;
		}

		private static Tolerances CalculateTolerances(BitTimeConfiguration nominalBtc, BitTimeConfiguration dataBtc)
		{
            // Calculate tolerances for specific Bosch CAN FD requirements
            var tolerances = new Tolerances();

            // Each fraction is scaled to ppm; with sjw 2 and 160 quanta, df1 is 2/1600, stored as
            // 1250.
            var df1 = nominalBtc.sjw / (10.0 * nominalBtc.bit_time);
            tolerances.df1 = (int)Math.Round(df1 * 1000000, MidpointRounding.AwayFromZero);

            var tphase_seg2_nominal_min = Math.Min(nominalBtc.Tphase_seg1, nominalBtc.Tphase_seg2);
            var df2 = tphase_seg2_nominal_min / (13.0 * nominalBtc.bit_time - nominalBtc.Tphase_seg2);
            tolerances.df2 = (int)Math.Round(df2 * 1000000, MidpointRounding.AwayFromZero);

            var df3 = dataBtc.sjw / (10.0 * dataBtc.bit_time);
            tolerances.df3 = (int)Math.Round(df3 * 1000000, MidpointRounding.AwayFromZero);

            var prescalerQuota = (double)dataBtc.prescaler / (double)nominalBtc.prescaler;
            var df4 = tphase_seg2_nominal_min / (6 * dataBtc.bit_time - dataBtc.Tphase_seg2 * prescalerQuota + 7 * nominalBtc.bit_time);
            tolerances.df4 = (int)Math.Round(df4 * 1000000, MidpointRounding.AwayFromZero);

            var prescalerQuota2 = (double)nominalBtc.prescaler / (double)dataBtc.prescaler;
            // With equal prescalers the quota is 1 and this term is 0.
            var sjw_max = Math.Max(0, prescalerQuota2 - 1);
            var df5 = (dataBtc.sjw - sjw_max) / ((2 * nominalBtc.bit_time - nominalBtc.Tphase_seg2) * prescalerQuota2 + dataBtc.Tphase_seg2 + 4 * dataBtc.bit_time);
            tolerances.df5 = (int)Math.Round(df5 * 1000000, MidpointRounding.AwayFromZero);

            return tolerances;
        }

		/// <summary>
		/// Scales by factor and divides by prescaler, rounding each segment separately, with the
		/// rounding remainder going to the propagation segment. At prescaler 2, 160 quanta with
		/// phases of 62 become 80 quanta with phases of 31 and propagation 17, keeping 61.25%.
		/// </summary>
		private static BitTimeConfiguration ConvertBtc(BitTimeConfiguration btc, double factor, int prescaler)
		{
			var divBitTime = btc;
			divBitTime.freq = (int)Math.Round((btc.freq * factor), MidpointRounding.AwayFromZero);
			divBitTime.bit_time = (int)Math.Round((btc.bit_time * factor / prescaler), MidpointRounding.AwayFromZero);
			divBitTime.Tphase_seg2 = (int)Math.Round((btc.Tphase_seg2 * factor / prescaler), MidpointRounding.AwayFromZero);
			divBitTime.Tphase_seg1 = (int)Math.Round((btc.Tphase_seg1 * factor / prescaler), MidpointRounding.AwayFromZero);
			divBitTime.Tprop_seg = divBitTime.bit_time - divBitTime.Tsync_seg - divBitTime.Tphase_seg1 - divBitTime.Tphase_seg2;
			divBitTime = CalcSamplingPoint(divBitTime);
			return divBitTime;
		}

		/// <summary>
		/// Prescaler 1 is always offered. A larger i, up to min(maxPrescaler, 32) and phase 2, is
		/// kept only when it divides both phase 2 and sync plus segment 1 evenly, with a quotient
		/// above 1 for the latter. For 62 and 98 it keeps 2 but not 31.
		/// </summary>
		private static IList<int> CalculatePrescalers(BitTimeConfiguration btc, int maxPrescaler)
		{
			var tq = btc.Tprop_seg + btc.Tphase_seg1;
			var tseg2 = btc.Tphase_seg2;

			var prescalers = new List<int> { 1 };
			var minimumPrescaler = Math.Min(maxPrescaler, 32);  // According to Bosch it should never exceed 32
			// i only grows, so once it passes phase 2 no larger divisor can exist and the loop
			// ends.
			for (var i = 2; i <= minimumPrescaler; i++)
			{
				if (i > tseg2)
				{
					break;
				}

				if (tseg2 % i != 0)
				{
					continue;
				}

				var tSyncSeg = (1.0 + tq - i) / i;
				if (tSyncSeg <= 0 || tSyncSeg != Math.Round(tSyncSeg))
				{
					continue;
				}

				prescalers.Add(i);
			}

			return prescalers;
		}

		/// <summary>
		/// The callers here pass btc.freq equal to clockFreq, so ratio is 1 and each variant is btc
		/// divided by its prescaler. rate passes through unchanged, so every variant reports the
		/// same bit rate.
		/// </summary>
		private static IList<CanFDBusSpeedInfo> GetBusSpeeds(BitTimeConfiguration btc, int clockFreq, int maxPrescaler)
		{
			var bitRates = new List<CanFDBusSpeedInfo>();
			var ratio = clockFreq / (double)btc.freq;

			var convBtc = ConvertBtc(btc, ratio, 1);
			var prescalers = CalculatePrescalers(convBtc, maxPrescaler);
			foreach (var presc in prescalers)
			{
				convBtc = ConvertBtc(btc, ratio, presc);
				bitRates.Add(new CanFDBusSpeedInfo
				{
					BitRate = convBtc.rate,
					TimeSegment1 = convBtc.Tprop_seg + convBtc.Tphase_seg1,
					TimeSegment2 = convBtc.Tphase_seg2,
					SamplingPoint = convBtc.sample_point,
					NumberOfSamplingPoints = 1,
					MaxSyncJumpWidth = convBtc.sjw,
					Prescaler = presc,
					Description = $"{convBtc.rate / 1000} kbit/s, {convBtc.sample_point}%",
				});
			}

			return bitRates;
		}

		/// <summary>
		/// Widens both phases to the current SJW plus one, lowering the sample point one step.
		/// Returns null if the bus time turns negative, the sample point falls under 50%, or a
		/// check fails.
		/// </summary>
		private static BitTimeConfiguration? DecreaseNominalSamplingPoint(BitTimeConfiguration currNominalBtc, BitTimeConfiguration currDataBtc)
		{
			var newNominalBtc = CreateBtc(currNominalBtc.freq, currNominalBtc.tolerance, currNominalBtc.Tnode_ns, currNominalBtc.rate);
			newNominalBtc.Tphase_seg1 = currNominalBtc.sjw + 1;
			newNominalBtc.Tphase_seg2 = currNominalBtc.sjw + 1;
			newNominalBtc = CalcTpropSeg(newNominalBtc);
			newNominalBtc = CalcSamplingPoint(newNominalBtc);
			if (newNominalBtc.Tbus_time_ns < 0 || newNominalBtc.sample_point < 50)
			{
				return null;
			}

			var tolerances = CalculateTolerances(newNominalBtc, currDataBtc);
			var isValid = CheckMinimumConfig(newNominalBtc, currDataBtc) && CheckMinimumTolerance(newNominalBtc.tolerance, tolerances);

			return isValid ? newNominalBtc : null;
		}

		/// <summary>
		/// The reverse step, one quantum narrower; with no 50% or bus time test, the walk ends at
		/// the latest when phase 2 would drop below 2.
		/// </summary>
		private static BitTimeConfiguration? IncreaseNominalSamplingPoint(BitTimeConfiguration currNominalBtc, BitTimeConfiguration currDataBtc)
		{
			var newNominalBtc = CreateBtc(currNominalBtc.freq, currNominalBtc.tolerance, currNominalBtc.Tnode_ns, currNominalBtc.rate);
			newNominalBtc.Tphase_seg1 = currNominalBtc.sjw - 1;
			newNominalBtc.Tphase_seg2 = currNominalBtc.sjw - 1;
			newNominalBtc = CalcTpropSeg(newNominalBtc);
			newNominalBtc = CalcSamplingPoint(newNominalBtc);

			var tolerances = CalculateTolerances(newNominalBtc, currDataBtc);
			var isValid = CheckMinimumConfig(newNominalBtc, currDataBtc) && CheckMinimumTolerance(newNominalBtc.tolerance, tolerances);

			return isValid ? newNominalBtc : null;
		}

		/// <summary>
		/// Moves one quantum from data phase 1 to phase 2; Tprop_seg is 0 from CreateBtc, so phase
		/// 2 receives all of it.
		/// </summary>
		private static BitTimeConfiguration? DecreaseDataSamplingPoint(BitTimeConfiguration currNominalBtc, BitTimeConfiguration currDataBtc)
		{
			var newDataBtc = CreateBtc(currDataBtc.freq, currDataBtc.tolerance, currDataBtc.Tnode_ns, currDataBtc.rate);
			newDataBtc.Tphase_seg1 = currDataBtc.Tphase_seg1;
			newDataBtc.Tphase_seg2 = currDataBtc.Tphase_seg2;
			newDataBtc.Tphase_seg1--;
			newDataBtc.Tphase_seg2 = newDataBtc.bit_time - newDataBtc.Tsync_seg - newDataBtc.Tprop_seg - newDataBtc.Tphase_seg1;
			newDataBtc = CalcSamplingPoint(newDataBtc);
			if (newDataBtc.Tphase_seg1 < 1 || newDataBtc.sample_point < 50)
			{
				return null;
			}

			var tolerances = CalculateTolerances(currNominalBtc, newDataBtc);
			var isValid = CheckMinimumConfig(currNominalBtc, newDataBtc) && CheckMinimumTolerance(currNominalBtc.tolerance, tolerances);

			return isValid ? newDataBtc : null;
		}

		/// <summary>
		/// Moves one quantum from phase 2 to phase 1; CheckMinimumConfig stops this once phase 2
		/// would fall below 2.
		/// </summary>
		private static BitTimeConfiguration? IncreaseDataSamplingPoint(BitTimeConfiguration currNominalBtc, BitTimeConfiguration currDataBtc)
		{
			var newDataBtc = CreateBtc(currDataBtc.freq, currDataBtc.tolerance, currDataBtc.Tnode_ns, currDataBtc.rate);
			newDataBtc.Tphase_seg1 = currDataBtc.Tphase_seg1;
			newDataBtc.Tphase_seg2 = currDataBtc.Tphase_seg2;
			newDataBtc.Tphase_seg1++;
			newDataBtc.Tphase_seg2 = newDataBtc.bit_time - newDataBtc.Tsync_seg - newDataBtc.Tprop_seg - newDataBtc.Tphase_seg1;
			newDataBtc = CalcSamplingPoint(newDataBtc);

			var tolerances = CalculateTolerances(currNominalBtc, newDataBtc);
			var isValid = CheckMinimumConfig(currNominalBtc, newDataBtc) && CheckMinimumTolerance(currNominalBtc.tolerance, tolerances);

			return isValid ? newDataBtc : null;
		}

		/// <summary>
		/// Assignment copies every field, which is why helpers return the edited copy. freq is in
		/// kHz, rate in bit/s, tolerance in ppm and *_ns in nanoseconds; bit_time and the segments
		/// are in quanta, and prescaler stays 1.
		/// </summary>
		private struct BitTimeConfiguration
		{
			public int freq;
			public int tolerance;
			public int rate;
			public int Tnode_ns;
			public int prescaler;
			public int Tq_ns;
			public int Tprop_seg_ns;
			public int Tbus_time_ns;
			/// <summary>
			/// Cable length matching Tbus_time_ns at 5 ns per metre.
			/// </summary>
			public int Tbus_len_m;
			public int bit_time;
            public int Tsync_seg;
            public int Tprop_seg;
            public int Tphase_seg1;
            public int Tphase_seg2;
            public int sjw;
            public double sample_point;
        }
    }
}
