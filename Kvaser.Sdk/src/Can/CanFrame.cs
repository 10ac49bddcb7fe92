/*
 * Represents one received or sent CAN frame, keeping its payload in a byte array rented from the
 * shared pool and returning it on Dispose. Frames can be converted to a log message, with the time
 * in seconds turned into nanoseconds.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using static Kvaser.KvmLib.Kvmlib;

namespace Kvaser.Sdk.Can;

public sealed class CanFrame : IDisposable
{
    /// <summary>
    /// The sixteen payload sizes a CAN FD frame can carry.
    /// </summary>
    public static readonly int[] ValidCanFdDataLengths = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 12, 16, 20, 24, 32, 48, 64 };

    /// <summary>
    /// The largest CAN FD payload.
    /// </summary>
    public const int MaxCanFdDataLength = 64;

    /// <summary>
    /// The largest CAN XL payload.
    /// </summary>
    public const int MaxCanXlDataLength = 2048;

    private byte[]? _rentedArray;
    private bool _disposed;

    public CanFrame(int channelNumber, int id, ReadOnlySpan<byte> data, int dataLength, int dlc, CanFrameFlags flags = CanFrameFlags.None, double time = 0)
    {
        ChannelNumber = channelNumber;
        Id = id;
        DataLength = dataLength;
        Dlc = dlc;
        Flags = flags;
        Time = time;

        if (dataLength > 0)
        {
            // Rent may return a larger array than requested, so Data.Length can exceed DataLength
            // and only the first DataLength bytes are valid.
            _rentedArray = ArrayPool<byte>.Shared.Rent(dataLength);
            // The source span must hold at least dataLength bytes, otherwise Slice throws.
            data.Slice(0, dataLength).CopyTo(_rentedArray);
            Data = _rentedArray;
        }
        else
        {
            Data = Array.Empty<byte>();
        }
    }

    public int ChannelNumber { get; }

    public int Id { get; }

    /// <summary>
    /// After Dispose this array belongs to the pool again and can be overwritten by another renter,
    /// so it must not be read once the frame is disposed.
    /// </summary>
    public byte[] Data { get; }

    public int DataLength { get; }

    public int Dlc { get; }

    public CanFrameFlags Flags { get; }

    public double Time { get; }

    public bool StandardId => Flags.HasFlag(CanFrameFlags.Std);

    public bool ExtendedId => Flags.HasFlag(CanFrameFlags.Ext);

    public bool ErrorFrame => Flags.HasFlag(CanFrameFlags.ErrorFrame);

    public bool Tx => Flags.HasFlag(CanFrameFlags.TxAck) || Flags.HasFlag(CanFrameFlags.LocalTxAck);

    public bool Overrun => Flags.HasFlag(CanFrameFlags.ErrHwOverrun) || Flags.HasFlag(CanFrameFlags.ErrSwOverrun);

    public LogMsg ToLogMsg(int channel)
    {
        // The log dlc is filled from DataLength rather than Dlc, and a Time of 1.5 seconds becomes
        // a timeStamp of 1500000000 nanoseconds.
        var log = new LogMsg()
        {
            id = Id,
            timeStamp = (long)(Time * 1e9),
            channel = channel,
            dlc = DataLength,
            flags = (int)Flags
        };

        // A frame with only LocalTxAck set also gets TxAck in the log flags, so the log treats
        // both kinds of transmit acknowledgement the same.
        if (Tx)
        {
            log.flags |= (int)CanFrameFlags.TxAck;
        }

        if (DataLength > 0)
        {
            Array.Copy(Data, 0, log.data, 0, DataLength);
        }

        return log;
    }

    public void Dispose()
    {
        // Safe to call more than once: the flag and the nulled field ensure the array is returned
        // to the pool only once.
        if (!_disposed)
        {
            if (_rentedArray is not null)
            {
                ArrayPool<byte>.Shared.Return(_rentedArray);
                _rentedArray = null;
            }

            _disposed = true;
        }
    }
}
