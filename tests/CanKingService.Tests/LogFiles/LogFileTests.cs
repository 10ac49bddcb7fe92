/*
 * Writes a fixed set of log events through LogFileWriter in several Kvlclib formats and checks the
 * result on disk, reading KME50 back through LogFileReader and reading the text formats as lines.
 * Write lets each test set properties before any event is fed, and it disposes the writer before
 * returning the path. Describe turns events into strings so that written and read-back events
 * compare by value.
 */
using Kvaser.KvlcLib;
using Kvaser.KvmLib;
using Kvaser.Sdk.Can;
using Kvaser.Sdk.LogFile;

namespace CanKingService.Tests.LogFiles;

public sealed class LogFileTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Built anew on each call: a clock, a standard CAN frame at 0.5 s, an extended FD frame with
    /// 64 bytes at 1.25 s, a trigger, and a LIN frame on channel 1. Time stamps are in nanoseconds,
    /// so the trigger's 1_500_000_000 is 1.5 s, which the CSV shows as 21.50 after the clock's
    /// 20.00.
    /// </summary>
    private static Kvmlib.Log[] Events() =>
    [
        new Kvmlib.LogRtcClock { calendarTime = 1_700_000_000, timeStamp = 0 },
        new CanFrame(0, 0x123, [1, 2, 3], 3, 3, CanFrameFlags.Std, 0.5).ToLogMsg(0),
        new CanFrame(0, 0x1ABCDE, Enumerable.Range(0, 64).Select(i => (byte)i).ToArray(), 64, 15,
            CanFrameFlags.Ext | CanFrameFlags.FdFdf | CanFrameFlags.FdBrs | CanFrameFlags.TxAck, 1.25).ToLogMsg(0),
        new Kvmlib.LogTrigger { type = 2, timeStamp = 1_500_000_000 },
        new Kvmlib.LogLinMsg { id = 0x21, channel = 1, dlc = 2, flags = 1, timeStamp = 2_000_000_000, data = [0xA5, 0x5A] },
    ];

    private string Write(Kvlclib.FileFormat format, string name, Action<LogFileWriter> setup, IEnumerable<Kvmlib.Log>? events = null)
    {
        string path = Path.Combine(_dir, name);
        using var writer = LogFileWriter.TryCreate(path, format, out string error);
        Assert.True(writer is not null, error);
        setup(writer);
        foreach (var e in events ?? Events())
        {
            Assert.True(writer.FeedAndConvert(e, out error), error);
        }
        return path;
    }

    /// <summary>
    /// Only the first dlc data bytes are printed, and LIN frames are told apart from CAN frames by
    /// their type, so a frame read back as the wrong kind shows up as a mismatch.
    /// </summary>
    private static string Describe(Kvmlib.Log e) => e switch
    {
        Kvmlib.LogMsg m => $"{(m is Kvmlib.LogLinMsg ? "lin" : "can")} {m.id} {m.channel} {m.dlc} {m.flags} {m.timeStamp} {Convert.ToHexString(m.data, 0, m.dlc)}",
        Kvmlib.LogTrigger t => $"trigger {t.type} {t.timeStamp}",
        Kvmlib.LogRtcClock c => $"clock {c.calendarTime} {c.timeStamp}",
        _ => "?",
    };

    [Fact]
    public void Kme50_ReadsBackEveryEventAndSeeksByTime()
    {
        string path = Write(Kvlclib.FileFormat.KME50, "a.kme50", _ => { });

        using var reader = new LogFileReader(path, Kvlclib.FileFormat.KME50);
        var info = reader.GetReaderInfo()!.Value;
        // The start of measurement comes from the clock event. Channels 0 and 1 are in use: CAN
        // only on 0 (0b01) and LIN only on 1 (0b10).
        Assert.Equal((5L, 1_700_000_000L, 0b11, 0b01, 0b10, Kvlclib.Directions.Rx | Kvlclib.Directions.Tx),
            (info.eventCount, info.startOfMeasurement, info.channelMask, info.canChannelMask, info.linChannelMask, info.directionMask));
        List<Kvmlib.Log> read = [];
        while (reader.MoveNext())
        {
            read.Add(reader.Current);
        }
        Assert.Equal(Events().Select(Describe), read.Select(Describe));
        Assert.True(reader.IsEOF);

        // The FD frame sits at 1_250_000_000. One nanosecond later, the first match is the
        // trigger, while the exact time finds the FD frame, whose id 0x1ABCDE prints as 1752286.
        // ReadNextEvent then continues from that position.
        Assert.Equal("trigger 2 1500000000", Describe(reader.ReadFirstEventAtOrAfter(1_250_000_001)!));
        Assert.StartsWith("can 1752286 0 64", Describe(reader.ReadFirstEventAtOrAfter(1_250_000_000)!));
        Assert.Equal("trigger 2 1500000000", Describe(reader.ReadNextEvent()!));
    }

    [Fact]
    public void TextFormats_WriteTheFramesAsThePropertiesAsk()
    {
        string asc = Write(Kvlclib.FileFormat.PLAIN_ASC, "a.txt", w =>
        {
            // Plain ASC refuses a separator, so rows stay space-separated. With ID_IN_HEX off,
            // 0x123 prints as 291, and the comma with three decimals turns 0.5 s into 0,500.
            Assert.False(w.WriteProperty(Kvlclib.Property.SEPARATOR_CHAR, ';'));
            w.WriteProperty(Kvlclib.Property.ID_IN_HEX, 0);
            w.WriteProperty(Kvlclib.Property.DECIMAL_CHAR, ',');
            w.WriteProperty(Kvlclib.Property.NUMBER_OF_TIME_DECIMALS, 3);
        });
        string[][] rows = [.. File.ReadAllLines(asc).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))];
        Assert.Equal(["Time", "Chn", "Identifier", "Type", "Dir", "DLC", "Data"], rows[0]);
        Assert.Equal(["0,500", "0", "291", "CAN", "Rx", "3", "01", "02", "03"], rows[2]);
        Assert.Equal(["1,250", "0", "1752286x", "FD+BRS", "Tx", "64", "00", "01"], rows[3][..8]);
        Assert.Equal(["2,000", "1", "33", "LIN", "Tx", "2", "A5", "5A"], rows[5]);

        string csv = Write(Kvlclib.FileFormat.CSV, "a.csv", w =>
        {
            // Channel mask 1 keeps only channel 0, which drops the LIN frame. Data is decimal and
            // cut to four bytes, and calendar time with two decimals turns 0.5 s after the clock's
            // 22:13:20 into 22:13:20.50.
            w.WriteProperty(Kvlclib.Property.WRITE_HEADER, 0);
            w.WriteProperty(Kvlclib.Property.SEPARATOR_CHAR, ';');
            w.WriteProperty(Kvlclib.Property.DATA_IN_HEX, 0);
            w.WriteProperty(Kvlclib.Property.LIMIT_DATA_BYTES, 4);
            w.WriteProperty(Kvlclib.Property.CHANNEL_MASK, 1);
            w.WriteProperty(Kvlclib.Property.CALENDAR_TIME_STAMPS, 1);
            w.WriteProperty(Kvlclib.Property.NUMBER_OF_TIME_DECIMALS, 2);
        });
        Assert.Equal(
        [
            "2023-11-14 22:13:20.00;;;Clock;;;2023-11-14 22:13:20",
            "2023-11-14 22:13:20.50;0;123;CAN;Rx;3;1;2;3",
            "2023-11-14 22:13:21.25;0;1ABCDEx;FD+BRS;Tx;64;0;1;2;3",
            "2023-11-14 22:13:21.50;;;Trigger;;;2",
        ], File.ReadAllLines(csv));

        // A one-second time limit splits the output: the named path is never created, and the
        // lines land in files ending -part0 and -part1.
        string parts = Write(Kvlclib.FileFormat.CSV, "b.csv", w => w.WriteProperty(Kvlclib.Property.TIME_LIMIT, 1L));
        Assert.False(File.Exists(parts));
        Assert.Equal([3, 4], new[] { 0, 1 }.Select(i => File.ReadAllLines($"{parts}-part{i}").Length));
    }

    [Fact]
    public void CsvSignal_WritesTheDecodedSignalValues()
    {
        string dbc = Path.Combine(_dir, "engine.dbc");
        File.WriteAllText(dbc, """
            VERSION ""
            BU_: ECU
            BO_ 291 Engine: 8 ECU
             SG_ Speed : 0|16@1+ (0.1,0) [0|6553.5] "km/h" ECU
             SG_ Gear : 16|8@1+ (1,0) [0|5] "" ECU
             SG_ Temp : 39|8@0- (1,-40) [-168|87] "C" ECU
            VAL_ 291 Gear 0 "Neutral" 1 "First" ;
            """);
        // Traced through the DBC, Speed is little-endian 0x04D2 = 1234 × 0.1 = 123.40, and Gear
        // byte 0x01 maps to First. Temp is byte 0xF6 = −10 signed plus the −40 offset = −50.00.
        // Message 0x124 is not in the database, and only one data row is expected.
        byte[] data = [0xD2, 0x04, 0x01, 0x00, 0xF6, 0, 0, 0];
        string path = Write(Kvlclib.FileFormat.CSV_SIGNAL, "s.csv", w =>
        {
            Assert.True(w.AddDatabaseFile(dbc, int.MaxValue, out string error), error);
            w.WriteProperty(Kvlclib.Property.NumberOfDataDecimals, 2);
            w.WriteProperty(Kvlclib.Property.UseEnumName, 1);
            w.WriteProperty(Kvlclib.Property.WriteUnitsOnOwnRow, 1);
            w.WriteProperty(Kvlclib.Property.WriteOnlySignals, 1);
            w.WriteProperty(Kvlclib.Property.NUMBER_OF_TIME_DECIMALS, 1);
        }, [new CanFrame(0, 0x123, data, 8, 8, CanFrameFlags.Std, 0.5).ToLogMsg(0), new CanFrame(0, 0x124, data, 8, 8, CanFrameFlags.Std, 0.6).ToLogMsg(0)]);

        Assert.Equal(["Time,Speed,Gear,Temp", "s,km/h,,C", "0.5,123.40,First,-50.00"], File.ReadAllLines(path));
    }

    [Fact]
    public void UnsupportedFormats_GiveTheCallersErrors()
    {
        // MDF 4 creation fails without an exception and with an error naming CreateConverter. The
        // reader constructor throws for CSV, while Open of that CSV as KME50 returns false.
        Assert.Null(LogFileWriter.TryCreate(Path.Combine(_dir, "a.mf4"), Kvlclib.FileFormat.MDF_4X, out string error));
        Assert.Contains("CreateConverter", error);
        string csv = Write(Kvlclib.FileFormat.CSV, "a.csv", _ => { });
        Assert.Throws<InvalidOperationException>(() => new LogFileReader(csv, Kvlclib.FileFormat.CSV));
        using var reader = new LogFileReader();
        Assert.False(reader.Open(csv, Kvlclib.FileFormat.KME50));
    }
}
