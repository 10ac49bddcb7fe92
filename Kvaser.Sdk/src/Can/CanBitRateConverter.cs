/*
 * Converts between signed bit-rate constants and frequencies in bits per second, with one pair of
 * methods for classic CAN and one for CAN FD. Any value without a mapping passes through
 * unchanged, so a plain frequency such as 33000 is accepted by both directions.
 */
using System.Diagnostics.CodeAnalysis;

namespace Kvaser.Sdk.Can;

public static class CanBitRateConverter
{
    public static int GetFreqFromBitRateConst(int bitRateConst)
    {
        return bitRateConst switch
        {
            -9 => 10000,
            -7 => 50000,
            -6 => 62000,
            -8 => 83000,
            -5 => 100000,
            -4 => 125000,
            -3 => 250000,
            -2 => 500000,
            -1 => 1000000,
            _ => bitRateConst,
        };
    }

    /// <summary>
    /// The FD constants -1002 and -1007 both map to 2000000, and -1005 and -1004 both map to
    /// 8000000, while the reverse method returns only -1002 and -1005, so converting -1007 to a
    /// frequency and back yields -1002.
    /// </summary>
    public static int GetFreqFromBitRateConstFD(int bitRateConst)
    {
        return bitRateConst switch
        {
            -1000 => 500000,
            -1001 => 1000000,
            -1002 => 2000000,
            -1007 => 2000000,
            -1003 => 4000000,
            -1005 => 8000000,
            -1004 => 8000000,
            _ => bitRateConst,
        };
    }

    /// <summary>
    /// Inverse of GetFreqFromBitRateConst for the nine listed frequencies; for example 250000 gives
    /// -3, while 240000 is returned as is.
    /// </summary>
    public static int GetBitRateConstFromFreq(int freq)
    {
        return freq switch
        {
            10000 => -9,
            50000 => -7,
            62000 => -6,
            83000 => -8,
            100000 => -5,
            125000 => -4,
            250000 => -3,
            500000 => -2,
            1000000 => -1,
            _ => freq,
        };
    }

    public static int GetBitRateConstFromFreqFD(int freq)
    {
        return freq switch
        {
            500000 => -1000,
            1000000 => -1001,
            2000000 => -1002,
            4000000 => -1003,
            8000000 => -1005,
            _ => freq,
        };
    }
}
