// Stand-in for the vendor log-converter library: CSV_SIGNAL, signal values decoded through the added DBC files.
using System.Globalization;
using Kvaser.KvadbLib;
using Kvaser.KvmLib;
using static Kvaser.KvlcLib.Kvlclib;

namespace Kvaser.KvlcLib;

/// <summary>A signal of an added database. Mux: -2 multiplexor, -1 plain, else the mux value.</summary>
internal sealed record DbSignal(string Name, string QualifiedName, string Unit, bool Motorola, Kvadblib.SignalType Type,
    int Start, int Length, double Factor, double Offset, int Mux, SortedDictionary<int, string> Enums);

/// <summary>A message of an added database, decoded on the channels in ChannelMask.</summary>
internal sealed record DbMessage(int Id, bool Extended, int ChannelMask, List<DbSignal> Signals)
{
    public bool Matches(Kvmlib.LogMsg m) => m.id == Id && m.channel is >= 0 and < 32 && ((ChannelMask >> m.channel) & 1) != 0
        && (m is Kvmlib.LogLinMsg || ((m.flags & 0x04) != 0) == Extended);

    /// <summary>Reads the messages and signals of a database file, or null when it can't be read.</summary>
    public static List<DbMessage>? Load(string path, int channelMask)
    {
        Kvadblib.Open(out Kvadblib.Hnd db);
        try
        {
            if (Kvadblib.Create(db, Path.GetFileNameWithoutExtension(path), path) != Kvadblib.Status.OK)
            {
                return null;
            }
            List<DbMessage> messages = [];
            for (var s = Kvadblib.GetFirstMsg(db, out var mh); s == Kvadblib.Status.OK; s = Kvadblib.GetNextMsg(db, out mh))
            {
                Kvadblib.GetMsgIdEx(mh, out int id);
                Kvadblib.GetMsgFlags(mh, out Kvadblib.MESSAGE flags);
                List<DbSignal> signals = [];
                for (var t = Kvadblib.GetFirstSignal(mh, out var sh); t == Kvadblib.Status.OK; t = Kvadblib.GetNextSignal(mh, out sh))
                {
                    Kvadblib.GetSignalName(sh, out string name);
                    Kvadblib.GetSignalQualifiedName(sh, out string qualifiedName);
                    Kvadblib.GetSignalUnit(sh, out string unit);
                    Kvadblib.GetSignalEncoding(sh, out Kvadblib.SignalEncoding encoding);
                    Kvadblib.GetSignalRepresentationType(sh, out Kvadblib.SignalType type);
                    Kvadblib.GetSignalValueSize(sh, out int start, out int length);
                    Kvadblib.GetSignalValueScaling(sh, out double factor, out double offset);
                    Kvadblib.GetSignalMode(sh, out int mux);
                    SortedDictionary<int, string> enums = [];
                    for (var e = Kvadblib.GetFirstEnumValue(sh, out int value, out string text); e == Kvadblib.Status.OK;
                         e = Kvadblib.GetNextEnumValue(sh, out value, out text))
                    {
                        enums[value] = text;
                    }
                    signals.Add(new DbSignal(name, qualifiedName, unit, encoding == Kvadblib.SignalEncoding.Motorola, type,
                        start, length, factor, offset, mux, enums));
                }
                messages.Add(new DbMessage(id, flags.HasFlag(Kvadblib.MESSAGE.EXT), channelMask, signals));
            }
            return messages;
        }
        finally
        {
            Kvadblib.Close(db);
        }
    }
}

/// <summary>
/// Writes one CSV row per message that an added database knows: the time, unless only signals are asked
/// for the channel, id, DLC and data, then one column per database signal, filled for the signals of that message.
/// </summary>
internal sealed class SignalWriter(string path, Converter converter) : TextLogWriter(path, converter)
{
    private readonly (DbMessage Message, DbSignal Signal)[] _columns =
        [.. converter.Messages.SelectMany(m => m.Signals.Select(s => (m, s)))];

    private bool OnlySignals => C[Property.WriteOnlySignals, 1] != 0;

    protected override void WriteHeader()
    {
        string[] lead = OnlySignals ? ["Time"] : ["Time", "Chn", "Identifier", "DLC", "Data"];
        bool unitsRow = C[Property.WriteUnitsOnOwnRow, 0] != 0;
        Row([.. lead, .. _columns.Select(c => (C[Property.WriteFormattedNames, 0] != 0 ? c.Signal.QualifiedName : c.Signal.Name)
            + (unitsRow || c.Signal.Unit.Length == 0 ? "" : $" [{c.Signal.Unit}]"))]);
        if (unitsRow)
        {
            Row([.. lead.Select((_, i) => i == 0 ? "s" : ""), .. _columns.Select(c => c.Signal.Unit)]);
        }
    }

    protected override void WriteEvent(Kvmlib.Log log)
    {
        if (log is not Kvmlib.LogMsg m)
        {
            return;
        }
        string?[] values = [.. _columns.Select(c => c.Message.Matches(m) ? Value(c.Message, c.Signal, m) : null)];
        if (values.All(v => v is null))
        {
            return;
        }
        string time = Time(m.timeStamp);
        string[] lead = OnlySignals ? [time] : [time, m.channel.ToString(), Id(m), m.dlc.ToString(), string.Join(' ', Data(m))];
        Row([.. lead, .. values.Select(v => v ?? "")]);
    }

    private string? Value(DbMessage message, DbSignal signal, Kvmlib.LogMsg m)
    {
        if (signal.Mux >= 0 && (message.Signals.FirstOrDefault(s => s.Mux == -2) is not { } mux || Raw(mux, m) != signal.Mux))
        {
            return null;
        }
        if (Raw(signal, m) is not { } raw)
        {
            return null;
        }
        if (C[Property.UseEnumName, 0] != 0 && signal.Enums.TryGetValue((int)raw, out string? name))
        {
            return name;
        }
        double value = signal.Type switch
        {
            Kvadblib.SignalType.FLOAT => BitConverter.Int32BitsToSingle((int)raw),
            Kvadblib.SignalType.DOUBLE => BitConverter.Int64BitsToDouble(raw),
            Kvadblib.SignalType.SIGNED => raw,
            _ => (ulong)raw,
        };
        int decimals = (int)Math.Clamp(C[Property.NumberOfDataDecimals, 4], 0, 15);
        return (value * signal.Factor + signal.Offset).ToString("F" + decimals, CultureInfo.InvariantCulture).Replace('.', DecimalChar);
    }

    /// <summary>The raw bits (sign-extended for signed signals), or null when the data is too short.</summary>
    private static long? Raw(DbSignal s, Kvmlib.LogMsg m)
    {
        ulong value = 0;
        int length = Math.Min(m.dlc, m.data.Length), bit = s.Start;
        for (int i = 0; i < s.Length; i++)
        {
            int at = s.Motorola ? bit : s.Start + i;
            if (at / 8 >= length)
            {
                return null;
            }
            ulong b = (ulong)(m.data[at / 8] >> (at % 8)) & 1;
            if (s.Motorola)
            {
                value = value << 1 | b;
                bit = bit % 8 == 0 ? bit + 15 : bit - 1;
            }
            else
            {
                value |= b << i;
            }
        }
        if (s.Type == Kvadblib.SignalType.SIGNED && s.Length < 64 && ((value >> (s.Length - 1)) & 1) != 0)
        {
            value |= ~0UL << s.Length;
        }
        return (long)value;
    }
}
