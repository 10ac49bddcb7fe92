/*
 * Checks the database layer against the test data files. A DBC file is loaded, its messages are
 * looked up by id with frame flags, by PGN and by qualified name, and its signals are decoded from
 * and encoded into a fixed payload. A broken DBC must log its parse error through the global
 * logger factory. Saving must give back the same messages and signals, and can be limited to one
 * signal. An LDF file must yield schedule tables through a DatabaseCluster.
 */
using Kvaser.Sdk;
using Kvaser.Sdk.Can;
using Kvaser.Sdk.Database;
using Microsoft.Extensions.Logging;

namespace CanKingService.Tests.Databases;

public class DatabaseTests
{
    /// <summary>
    /// Test data is looked up under Databases/Data beside the test assembly, so the files must be
    /// copied to the output folder; other test classes reuse this helper.
    /// </summary>
    internal static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "Databases", "Data", name);

    // Speed 1000 km/h (Intel), Temp -40 degC (Motorola, 12 bits, signed), Gear 2 "Second".
    private static readonly byte[] EngineData = [0x10, 0x27, 0xF9, 0xC2, 0, 0, 0, 0];

    [Fact]
    public void DbcMessagesAreFoundAndTheirSignalsDecodeAndEncode()
    {
        using var db = new Database(DataFile("vehicle.dbc"));
        Assert.Equal(DatabaseType.CAN, db.DatabaseType);
        var messages = db.GetMessages();

        Assert.True(messages.TryGetMessageById(0x100, CanFrameFlags.Std, out var engine));
        Assert.True(messages.TryGetMessageById(0x1ABCDE01, CanFrameFlags.Ext, out var body));
        Assert.Equal("BodyExt", body.Name);
        // The CAN FD message 0x200 is only found when the lookup flags carry FdFdf and FdBrs; a
        // plain standard lookup of the same id fails, so the flags take part in the match.
        Assert.True(messages.TryGetMessageById(0x200, CanFrameFlags.Std | CanFrameFlags.FdFdf | CanFrameFlags.FdBrs, out var fd));
        Assert.False(messages.TryGetMessageById(0x200, CanFrameFlags.Std, out _));
        Assert.True(fd.IsCanFd && fd.IsBitrateSwitch && fd.DataLength == 64);
        Assert.True(messages.TryGetMessageByPgn(0x18FEF1AB, out var j1939));
        Assert.Equal("vehicle.EngineTemp", j1939.QualifiedName);
        Assert.True(messages.TryGetMessageByQualifiedName("vehicle.EngineData", out var byName));
        // The qualified-name lookup returns the very instance the id lookup gave.
        Assert.Same(engine, byName);

        var speed = engine.Signals.Single(s => s.Name == "Speed");
        var temp = engine.Signals.Single(s => s.Name == "Temp");
        var gear = engine.Signals.Single(s => s.Name == "Gear");
        Assert.Equal(("km/h", "Vehicle\nspeed"), (speed.Unit, speed.Comment));
        Assert.True(speed.TryGetSignalValuePhys(EngineData, 8, out double value) && value == 1000);
        Assert.True(temp.TryGetSignalValuePhys(EngineData, 8, out value) && value == -40);
        Assert.True(gear.TryGetSignalValueEnum(EngineData, 8, out string? name));
        Assert.Equal("Second", name);

        // Encoding the three signals into a zeroed buffer must give back EngineData byte for byte,
        // so encoding undoes decoding and no signal writes over another's bits.
        var data = new byte[8];
        Assert.True(speed.TrySetSignalValuePhys(data, 8, 1000, out _));
        Assert.True(temp.TrySetSignalValuePhys(data, 8, -40, out _));
        Assert.True(gear.TrySetSignalValueEnum(data, 8, "Second", out _));
        Assert.Equal(EngineData, data);

        Assert.True(messages.TryGetMessageByQualifiedName("vehicle.Muxed", out var muxed));
        Assert.True(muxed.Signals.Single(s => s.Name == "Selector").IsMultiplexor);
        var valueB = muxed.Signals.Single(s => s.Name == "ValueB");
        Assert.Equal(1, valueB.Mux);
        Assert.True(valueB.TryGetSignalValuePhys(new byte[] { 1, 0x10, 0xFF, 0, 0, 0, 0, 0 }, 8, out value) && value == -120);
    }

    [Fact]
    public void BrokenDbcGivesItsParseError()
    {
        var logged = new LogCapture();
        // Logging.LoggerFactory is global, so it is swapped for the capture only around the load
        // and restored in finally even if the constructor throws; the assertion then reads the
        // captured lines.
        var previous = Logging.LoggerFactory;
        Logging.LoggerFactory = logged;
        try
        {
            using var db = new Database(DataFile("broken.dbc"));
            Assert.False(db.IsValid);
        }
        finally
        {
            Logging.LoggerFactory = previous;
        }
        Assert.Contains(logged.Lines, l => l.Contains("line 3") && l.Contains("Broken"));
    }

    [Fact]
    public void SavedDbcReadsBackWithTheSameMessagesAndSignals()
    {
        // A fresh temporary folder holds the saved files and is deleted with its contents in
        // finally.
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using var db = new Database(DataFile("vehicle.dbc"));
            var messages = db.GetMessages();
            var files = messages.SaveToDirectory(dir).ToList();
            // Saving writes one file per database, so the one database loaded gives just
            // vehicle.dbc.
            Assert.Equal([Path.Combine(dir, "vehicle.dbc")], files);
            using var back = new Database(files[0]);
            Assert.Equal(Describe(messages), Describe(back.GetMessages()));

            // Passing a signal's qualified name limits the save; the file then holds only the
            // Muxed message with ValueB and its multiplexor Selector.
            var filtered = messages.SaveToDirectory(Directory.CreateDirectory(Path.Combine(dir, "part")).FullName, "vehicle.Muxed.ValueB").Single();
            using var part = new Database(filtered);
            Assert.Equal(["Selector", "ValueB"], part.GetMessages().Single().Signals.Select(s => s.Name));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void LdfGivesItsScheduleTablesAndTheTypesAreToldApart()
    {
        Assert.Equal(DatabaseType.LIN, Database.GetDatabaseType(DataFile("seats.ldf")));
        Assert.Equal(DatabaseType.CAN, Database.GetDatabaseType(DataFile("vehicle.dbc")));

        using var cluster = new DatabaseCluster();
        Assert.True(cluster.AddDatabase(DataFile("seats.ldf")));
        // Each table becomes its qualified name followed by message name and delay per entry, so
        // one comparison checks order, names and fractional delays such as 20.5.
        var tables = cluster.GetScheduleTables().Select(t => $"{t!.QualifiedName}: {string.Join(", ", t.Entries.Select(e => $"{e.Message.Name} {e.Delay}"))}");
        Assert.Equal(["seats.Normal: SeatControl 10, SeatStatus 20.5", "seats.Fast: SeatControl 5"], tables);

        var seatStatus = cluster.GetScheduleTable("Normal")!.Entries[1].Message;
        Assert.Equal((0x21, 3), (seatStatus.Id, seatStatus.DataLength));
        var seatPos = seatStatus.Signals.Single(s => s.Name == "SeatPos");
        Assert.Equal((0.5, "mm", 100.0), (seatPos.Factor, seatPos.Unit, seatPos.Maximum));
        var heater = cluster.GetMessages().Single(m => m.Name == "SeatControl").Signals.Single(s => s.Name == "Heater");
        Assert.Equal("High", heater.EnumValues[2]);
    }

    /// <summary>
    /// One string per message holding every message and signal property listed, so two collections
    /// compare equal only if all these fields match in the same order.
    /// </summary>
    private static List<string> Describe(MessageCollection messages) =>
        messages.Select(m => $"{m.QualifiedName} {m.Id:X} {m.DataLength} {m.CanFlags:X} " + string.Join(" ", m.Signals.Select(s =>
            $"[{s.QualifiedName} {s.Startbit}|{s.Length} {s.Encoding} {s.DataType} {s.Factor} {s.Offset} {s.Minimum} {s.Maximum} {s.Unit} {s.Comment} {s.Mux} {string.Join(",", s.EnumValues)}]")))
        .ToList();

    /// <summary>
    /// Serves as both factory and logger: every category gets this same instance, so all log lines
    /// gather in one list; the lock guards the list when logging comes from more than one thread.
    /// </summary>
    private sealed class LogCapture : ILoggerFactory, ILogger
    {
        public List<string> Lines { get; } = [];
        public ILogger CreateLogger(string categoryName) => this;
        public void AddProvider(ILoggerProvider provider) { }
        public void Dispose() { }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (Lines)
                Lines.Add(formatter(state, exception));
        }
    }
}
