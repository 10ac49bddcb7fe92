// Stand-in for the vendor's CAN/LIN database library: keeps databases in memory, reads DBC and LDF files and writes DBC files.
namespace Kvaser.KvadbLib;

/// <summary>
/// Databases reached through handles: messages, signals, attributes and LIN schedule tables.
/// </summary>
public static partial class Kvadblib
{
    /// <summary>Result of a call.</summary>
    public enum Status
    {
        OK = 0,
        ERR_NO_DATABASE = -2,
        ERR_PARAM = -3,
        ERR_NO_MSG = -4,
        ERR_NO_SIGNAL = -5,
        ERR_NO_ATTRIB = -6,
        ERR_NO_SCHEDULE = -7,
        ERR_DB_FILE_OPEN = -8,
        ERR_PARSE = -9,
        ERR_DB_FILE_WRITE = -10,
    }

    /// <summary>Message flags.</summary>
    [Flags]
    public enum MESSAGE
    {
        STANDARD = 0,
        EXT = 1,
        J1939 = 2,
        WAKEUP = 4,
    }

    /// <summary>Bus protocol of a database.</summary>
    public enum ProtocolType { CAN, CANFD, LIN }

    /// <summary>Byte order of a signal.</summary>
    public enum SignalEncoding { Intel, Motorola }

    /// <summary>Value representation of a signal.</summary>
    public enum SignalType { SIGNED, UNSIGNED, FLOAT, DOUBLE }

    /// <summary>Type of an attribute.</summary>
    public enum AttributeType { Int, Float, String, Enum, Hex }

    /// <summary>What an attribute belongs to.</summary>
    public enum AttributeOwner { DB, Message, Signal, Node }

    /// <summary>A database.</summary>
    public sealed class Hnd
    {
        internal string Name = "";
        internal ProtocolType Protocol;
        internal bool Created;
        internal readonly List<MessageHnd> Messages = [];
        internal readonly List<AttributeDefHnd> Definitions = [];
        internal readonly List<AttributeHnd> Attributes = [];
        internal readonly List<ScheduleTableHnd> Tables = [];
        internal int MessagePos, TablePos;
    }

    /// <summary>A message (frame).</summary>
    public sealed class MessageHnd(Hnd db)
    {
        internal readonly Hnd Db = db;
        internal string Name = "", Comment = "";
        internal int Id, Dlc;
        internal MESSAGE Flags;
        internal readonly List<SignalHnd> Signals = [];
        internal readonly List<AttributeHnd> Attributes = [];
        internal int SignalPos;
    }

    /// <summary>A signal of a message.</summary>
    public sealed class SignalHnd(MessageHnd msg)
    {
        internal readonly MessageHnd Msg = msg;
        internal string Name = "", Comment = "", Unit = "";
        internal SignalEncoding Encoding;
        internal SignalType Type = SignalType.UNSIGNED;
        internal int StartBit, Length;
        internal double Factor = 1, Offset, Min, Max;
        internal int Mux = -1;
        internal readonly SortedDictionary<int, string> Enums = [];
        internal int EnumPos;
    }

    /// <summary>An attribute definition.</summary>
    public sealed class AttributeDefHnd
    {
        internal string Name = "", Min = "0", Max = "0", Default = "";
        internal AttributeOwner Owner;
        internal AttributeType Type;
        internal readonly SortedDictionary<int, string> EnumNames = [];
    }

    /// <summary>An attribute value; an enumeration holds the index of its name.</summary>
    public sealed class AttributeHnd(AttributeDefHnd def, string value)
    {
        internal readonly AttributeDefHnd Def = def;
        internal string Value = value;
    }

    /// <summary>A LIN schedule table.</summary>
    public sealed class ScheduleTableHnd(Hnd db, string name)
    {
        internal readonly Hnd Db = db;
        internal readonly string Name = name;
        internal readonly List<ScheduleTableEntryHnd> Entries = [];
        internal int EntryPos;
    }

    /// <summary>A LIN schedule table entry: a frame and the delay after it in milliseconds.</summary>
    public sealed class ScheduleTableEntryHnd(MessageHnd msg, double delay)
    {
        internal readonly MessageHnd Msg = msg;
        internal readonly double Delay = delay;
    }

    // Kept per thread: a read and the query of its parse error run on one thread, and reads on
    // other threads do not overwrite it.
    [ThreadStatic]
    private static string? _lastParseError;

    /// <summary>Gives the text of a status.</summary>
    public static Status GetErrorText(Status status, out string text)
    {
        text = status switch
        {
            Status.OK => "No error",
            Status.ERR_NO_DATABASE => "No database",
            Status.ERR_PARAM => "Invalid parameter",
            Status.ERR_NO_MSG => "No such message",
            Status.ERR_NO_SIGNAL => "No such signal",
            Status.ERR_NO_ATTRIB => "No such attribute",
            Status.ERR_NO_SCHEDULE => "No such schedule table",
            Status.ERR_DB_FILE_OPEN => "Could not open the database file",
            Status.ERR_PARSE => "Could not parse the database file",
            Status.ERR_DB_FILE_WRITE => "Could not write the database file",
            _ => "General error",
        };
        return Status.OK;
    }

    /// <summary>Opens a database handle.</summary>
    public static Status Open(out Hnd dh)
    {
        dh = new Hnd();
        return Status.OK;
    }

    /// <summary>Releases a database handle.</summary>
    public static Status Close(Hnd dh)
    {
        dh.Created = false;
        dh.Messages.Clear();
        dh.Definitions.Clear();
        dh.Attributes.Clear();
        dh.Tables.Clear();
        return Status.OK;
    }

    /// <summary>Creates an empty database named <paramref name="dbName"/>, or reads it from <paramref name="file"/> (.ldf as LIN, else DBC).</summary>
    public static Status Create(Hnd dh, string dbName, string file)
    {
        Close(dh);
        dh.Name = dbName;
        if (!string.IsNullOrEmpty(file))
        {
            string text;
            try
            {
                text = File.ReadAllText(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Status.ERR_DB_FILE_OPEN;
            }
            _lastParseError = "";
            bool ldf = string.Equals(Path.GetExtension(file), ".ldf", StringComparison.OrdinalIgnoreCase);
            string? error;
            try
            {
                error = ldf ? ReadLdf(dh, text) : ReadDbc(dh, text);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
                error = e.Message;
            }
            if (error is not null)
            {
                _lastParseError = $"{Path.GetFileName(file)}: {error}";
                Close(dh);
                return Status.ERR_PARSE;
            }
        }
        dh.Created = true;
        return Status.OK;
    }

    /// <summary>Gives the text of the last parse error.</summary>
    public static Status GetLastParseError(out string text)
    {
        text = _lastParseError ?? "";
        return Status.OK;
    }

    /// <summary>Writes the database as a DBC file.</summary>
    public static Status WriteFile(Hnd dh, string file)
    {
        if (!dh.Created)
            return Status.ERR_NO_DATABASE;
        try
        {
            File.WriteAllText(file, WriteDbc(dh));
            return Status.OK;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Status.ERR_DB_FILE_WRITE;
        }
    }

    /// <summary>Sets the bus protocol of the database.</summary>
    public static Status SetProtocol(Hnd dh, ProtocolType protocol)
    {
        dh.Protocol = protocol;
        return Status.OK;
    }

    /// <summary>Gives the first message.</summary>
    public static Status GetFirstMsg(Hnd dh, out MessageHnd mh) => Next(dh.Messages, dh.MessagePos = 0, out mh, Status.ERR_NO_MSG);

    /// <summary>Gives the next message.</summary>
    public static Status GetNextMsg(Hnd dh, out MessageHnd mh) => Next(dh.Messages, ++dh.MessagePos, out mh, Status.ERR_NO_MSG);

    /// <summary>Adds a message.</summary>
    public static Status AddMsg(Hnd dh, out MessageHnd mh)
    {
        mh = new MessageHnd(dh);
        dh.Messages.Add(mh);
        return Status.OK;
    }

    /// <summary>Deletes a message.</summary>
    public static Status DeleteMsg(Hnd dh, MessageHnd mh) => dh.Messages.Remove(mh) ? Status.OK : Status.ERR_NO_MSG;

    /// <summary>Gives the identifier (without the extended flag).</summary>
    public static Status GetMsgIdEx(MessageHnd mh, out int id)
    {
        id = mh.Id;
        return Status.OK;
    }

    /// <summary>Sets the identifier (without the extended flag).</summary>
    public static Status SetMsgIdEx(MessageHnd mh, int id)
    {
        mh.Id = id;
        return Status.OK;
    }

    /// <summary>Gives the message flags; J1939 follows from the frame format or the database's J1939 attributes.</summary>
    public static Status GetMsgFlags(MessageHnd mh, out MESSAGE flags)
    {
        bool ext = mh.Flags.HasFlag(MESSAGE.EXT);
        bool j1939 = EnumName(mh, "VFrameFormat") == "J1939PG"
            || DbValue(mh.Db, "J1939PGN") == "1"
            || (ext && string.Equals(DbValue(mh.Db, "ProtocolType"), "J1939", StringComparison.OrdinalIgnoreCase));
        flags = mh.Flags | (j1939 ? MESSAGE.J1939 : 0);
        return Status.OK;
    }

    /// <summary>Sets the message flags.</summary>
    public static Status SetMsgFlags(MessageHnd mh, MESSAGE flags)
    {
        mh.Flags = flags;
        return Status.OK;
    }

    /// <summary>Gives the CAN frame flags: standard (0x2) or extended (0x4), CAN FD (0x10000) and bit rate switch (0x20000).</summary>
    public static Status GetCanMsgFlags(MessageHnd mh, out int flags)
    {
        flags = mh.Flags.HasFlag(MESSAGE.EXT) ? 0x4 : 0x2;
        if (EnumName(mh, "VFrameFormat")?.EndsWith("CAN_FD", StringComparison.Ordinal) == true)
            flags |= MsgValue(mh, "CANFD_BRS") == "1" ? 0x30000 : 0x10000;
        return Status.OK;
    }

    /// <summary>Gives the data length in bytes.</summary>
    public static Status GetMsgDlc(MessageHnd mh, out int dlc)
    {
        dlc = mh.Dlc;
        return Status.OK;
    }

    /// <summary>Sets the data length in bytes.</summary>
    public static Status SetMsgDlc(MessageHnd mh, int dlc)
    {
        if (dlc < 0 || dlc > 64)
            return Status.ERR_PARAM;
        mh.Dlc = dlc;
        return Status.OK;
    }

    /// <summary>Gives the message name.</summary>
    public static Status GetMsgName(MessageHnd mh, out string name)
    {
        name = mh.Name;
        return Status.OK;
    }

    /// <summary>Gives the message name prefixed with the database name.</summary>
    public static Status GetMsgQualifiedName(MessageHnd mh, out string name)
    {
        name = $"{mh.Db.Name}.{mh.Name}";
        return Status.OK;
    }

    /// <summary>Sets the message name.</summary>
    public static Status SetMsgName(MessageHnd mh, string? name)
    {
        if (!IsIdentifier(name))
            return Status.ERR_PARAM;
        mh.Name = name!;
        return Status.OK;
    }

    /// <summary>Gives an attribute set on the message.</summary>
    public static Status GetMsgAttributeByName(MessageHnd mh, string name, out AttributeHnd ah) => Find(mh.Attributes, name, out ah);

    /// <summary>Adds an attribute, with the definition's default value, to the message.</summary>
    public static Status AddMsgAttribute(MessageHnd mh, AttributeDefHnd adh, out AttributeHnd ah)
    {
        ah = new AttributeHnd(adh, adh.Default);
        mh.Attributes.Add(ah);
        return Status.OK;
    }

    /// <summary>Gives the first signal.</summary>
    public static Status GetFirstSignal(MessageHnd mh, out SignalHnd sh) => Next(mh.Signals, mh.SignalPos = 0, out sh, Status.ERR_NO_SIGNAL);

    /// <summary>Gives the next signal.</summary>
    public static Status GetNextSignal(MessageHnd mh, out SignalHnd sh) => Next(mh.Signals, ++mh.SignalPos, out sh, Status.ERR_NO_SIGNAL);

    /// <summary>Adds a signal.</summary>
    public static Status AddSignal(MessageHnd mh, out SignalHnd sh)
    {
        sh = new SignalHnd(mh);
        mh.Signals.Add(sh);
        return Status.OK;
    }

    /// <summary>Deletes a signal.</summary>
    public static Status DeleteSignal(MessageHnd mh, SignalHnd sh) => mh.Signals.Remove(sh) ? Status.OK : Status.ERR_NO_SIGNAL;

    /// <summary>Gives the signal name.</summary>
    public static Status GetSignalName(SignalHnd sh, out string name)
    {
        name = sh.Name;
        return Status.OK;
    }

    /// <summary>Gives the signal name prefixed with the qualified message name.</summary>
    public static Status GetSignalQualifiedName(SignalHnd sh, out string name)
    {
        name = $"{sh.Msg.Db.Name}.{sh.Msg.Name}.{sh.Name}";
        return Status.OK;
    }

    /// <summary>Sets the signal name.</summary>
    public static Status SetSignalName(SignalHnd sh, string? name)
    {
        if (!IsIdentifier(name))
            return Status.ERR_PARAM;
        sh.Name = name!;
        return Status.OK;
    }

    /// <summary>Gives the signal comment.</summary>
    public static Status GetSignalComment(SignalHnd sh, out string comment)
    {
        comment = sh.Comment;
        return Status.OK;
    }

    /// <summary>Sets the signal comment.</summary>
    public static Status SetSignalComment(SignalHnd sh, string? comment)
    {
        sh.Comment = comment ?? "";
        return Status.OK;
    }

    /// <summary>Gives the signal unit.</summary>
    public static Status GetSignalUnit(SignalHnd sh, out string unit)
    {
        unit = sh.Unit;
        return Status.OK;
    }

    /// <summary>Sets the signal unit.</summary>
    public static Status SetSignalUnit(SignalHnd sh, string? unit)
    {
        sh.Unit = unit ?? "";
        return Status.OK;
    }

    /// <summary>Gives the byte order.</summary>
    public static Status GetSignalEncoding(SignalHnd sh, out SignalEncoding encoding)
    {
        encoding = sh.Encoding;
        return Status.OK;
    }

    /// <summary>Sets the byte order.</summary>
    public static Status SetSignalEncoding(SignalHnd sh, SignalEncoding encoding)
    {
        sh.Encoding = encoding;
        return Status.OK;
    }

    /// <summary>Gives the value representation.</summary>
    public static Status GetSignalRepresentationType(SignalHnd sh, out SignalType type)
    {
        type = sh.Type;
        return Status.OK;
    }

    /// <summary>Sets the value representation.</summary>
    public static Status SetSignalRepresentationType(SignalHnd sh, SignalType type)
    {
        sh.Type = type;
        return Status.OK;
    }

    /// <summary>Gives the start bit, as a DBC file gives it (for Motorola the most significant bit), and the length in bits.</summary>
    public static Status GetSignalValueSize(SignalHnd sh, out int startbit, out int length)
    {
        startbit = sh.StartBit;
        length = sh.Length;
        return Status.OK;
    }

    /// <summary>Sets the start bit and the length in bits.</summary>
    public static Status SetSignalValueSize(SignalHnd sh, int startbit, int length)
    {
        if (startbit < 0 || length < 1 || length > 64)
            return Status.ERR_PARAM;
        sh.StartBit = startbit;
        sh.Length = length;
        return Status.OK;
    }

    /// <summary>Gives the multiplexing: -2 for the multiplexor, -1 when not multiplexed, else the mux value.</summary>
    public static Status GetSignalMode(SignalHnd sh, out int mux)
    {
        mux = sh.Mux;
        return Status.OK;
    }

    /// <summary>Sets the multiplexing as <see cref="GetSignalMode"/> gives it.</summary>
    public static Status SetSignalMode(SignalHnd sh, int mux)
    {
        if (mux < -2)
            return Status.ERR_PARAM;
        sh.Mux = mux;
        return Status.OK;
    }

    /// <summary>Makes the signal the multiplexor (<paramref name="multiplexor"/> = 1) or gives it a mux value.</summary>
    public static Status SetSignalMuxState(SignalHnd sh, int multiplexor, int muxValue) => SetSignalMode(sh, multiplexor == 1 ? -2 : muxValue);

    /// <summary>Gives factor and offset.</summary>
    public static Status GetSignalValueScaling(SignalHnd sh, out double factor, out double offset)
    {
        factor = sh.Factor;
        offset = sh.Offset;
        return Status.OK;
    }

    /// <summary>Sets factor and offset.</summary>
    public static Status SetSignalValueScaling(SignalHnd sh, double factor, double offset)
    {
        sh.Factor = factor;
        sh.Offset = offset;
        return Status.OK;
    }

    /// <summary>Gives the physical minimum and maximum.</summary>
    public static Status GetSignalValueLimits(SignalHnd sh, out double min, out double max)
    {
        min = sh.Min;
        max = sh.Max;
        return Status.OK;
    }

    /// <summary>Sets the physical minimum and maximum.</summary>
    public static Status SetSignalValueLimits(SignalHnd sh, double min, double max)
    {
        sh.Min = min;
        sh.Max = max;
        return Status.OK;
    }

    /// <summary>Adds a named value to the signal's value table.</summary>
    public static Status AddEnumValue(SignalHnd sh, int value, string name)
    {
        sh.Enums[value] = name;
        return Status.OK;
    }

    /// <summary>Gives the first entry of the signal's value table.</summary>
    public static Status GetFirstEnumValue(SignalHnd sh, out int value, out string name) => EnumAt(sh, sh.EnumPos = 0, out value, out name);

    /// <summary>Gives the next entry of the signal's value table.</summary>
    public static Status GetNextEnumValue(SignalHnd sh, out int value, out string name) => EnumAt(sh, ++sh.EnumPos, out value, out name);

    /// <summary>Adds an attribute definition.</summary>
    public static Status AddAttributeDefinition(Hnd dh, out AttributeDefHnd adh)
    {
        adh = new AttributeDefHnd();
        dh.Definitions.Add(adh);
        return Status.OK;
    }

    /// <summary>Deletes an attribute definition.</summary>
    public static Status DeleteAttributeDefinition(Hnd dh, AttributeDefHnd adh) => dh.Definitions.Remove(adh) ? Status.OK : Status.ERR_NO_ATTRIB;

    /// <summary>Sets the name of an attribute definition.</summary>
    public static Status SetAttributeDefinitionName(AttributeDefHnd adh, string name)
    {
        if (!IsIdentifier(name))
            return Status.ERR_PARAM;
        adh.Name = name;
        return Status.OK;
    }

    /// <summary>Sets what an attribute definition belongs to.</summary>
    public static Status SetAttributeDefinitionOwner(AttributeDefHnd adh, AttributeOwner owner)
    {
        adh.Owner = owner;
        return Status.OK;
    }

    /// <summary>Sets the type of an attribute definition.</summary>
    public static Status SetAttributeDefinitionType(AttributeDefHnd adh, AttributeType type)
    {
        adh.Type = type;
        return Status.OK;
    }

    /// <summary>Adds a name with its value to an enumeration definition.</summary>
    public static Status AddAttributeDefinitionEnum(AttributeDefHnd adh, string name, int value)
    {
        if (adh.Type != AttributeType.Enum || value < 0)
            return Status.ERR_PARAM;
        adh.EnumNames[value] = name;
        return Status.OK;
    }

    /// <summary>Sets the default value of an enumeration definition.</summary>
    public static Status SetAttributeDefinitionEnumDefault(AttributeDefHnd adh, int value)
    {
        if (!adh.EnumNames.ContainsKey(value))
            return Status.ERR_PARAM;
        adh.Default = value.ToString(Inv);
        return Status.OK;
    }

    /// <summary>Sets the value of an enumeration attribute.</summary>
    public static Status SetAttributeValueEnumeration(AttributeHnd ah, int value)
    {
        if (!ah.Def.EnumNames.ContainsKey(value))
            return Status.ERR_PARAM;
        ah.Value = value.ToString(Inv);
        return Status.OK;
    }

    /// <summary>Gives a database attribute set in the file.</summary>
    public static Status GetAttributeByName(Hnd dh, string name, out AttributeHnd ah) => Find(dh.Attributes, name, out ah);

    /// <summary>Gives the type of an attribute.</summary>
    public static Status GetAttributeType(AttributeHnd ah, out AttributeType type)
    {
        type = ah.Def.Type;
        return Status.OK;
    }

    /// <summary>Gives the value of an integer (or enumeration) attribute.</summary>
    public static Status GetAttributeValueInt(AttributeHnd ah, out int value) => ParseInt(ah.Value, out value);

    /// <summary>Gives the value of an attribute as text.</summary>
    public static Status GetAttributeValueString(AttributeHnd ah, out string value)
    {
        value = ah.Value;
        return Status.OK;
    }

    /// <summary>Gives an attribute definition.</summary>
    public static Status GetAttributeDefinitionByName(Hnd dh, string name, out AttributeDefHnd adh)
    {
        adh = dh.Definitions.Find(d => d.Name == name)!;
        return adh is null ? Status.ERR_NO_ATTRIB : Status.OK;
    }

    /// <summary>Gives the type of an attribute definition.</summary>
    public static Status GetAttributeDefinitionType(AttributeDefHnd adh, out AttributeType type)
    {
        type = adh.Type;
        return Status.OK;
    }

    /// <summary>Gives default, minimum and maximum of an integer definition.</summary>
    public static Status GetAttributeDefinitionInt(AttributeDefHnd adh, out int def, out int min, out int max)
    {
        min = max = 0;
        var status = ParseInt(adh.Default, out def);
        if (status == Status.OK)
            status = ParseInt(adh.Min, out min);
        if (status == Status.OK)
            status = ParseInt(adh.Max, out max);
        return status;
    }

    /// <summary>Gives the default of a definition as text.</summary>
    public static Status GetAttributeDefinitionString(AttributeDefHnd adh, out string def)
    {
        def = adh.Default;
        return Status.OK;
    }

    /// <summary>Gives a schedule table by name.</summary>
    public static Status GetScheduleTableByName(Hnd dh, string name, out ScheduleTableHnd th)
    {
        th = dh.Tables.Find(t => t.Name == name)!;
        return th is null ? Status.ERR_NO_SCHEDULE : Status.OK;
    }

    /// <summary>Gives the first schedule table.</summary>
    public static Status GetFirstScheduleTable(Hnd dh, out ScheduleTableHnd th) => Next(dh.Tables, dh.TablePos = 0, out th, Status.ERR_NO_SCHEDULE);

    /// <summary>Gives the next schedule table.</summary>
    public static Status GetNextScheduleTable(Hnd dh, out ScheduleTableHnd th) => Next(dh.Tables, ++dh.TablePos, out th, Status.ERR_NO_SCHEDULE);

    /// <summary>Gives the schedule table name.</summary>
    public static Status GetScheduleTableName(ScheduleTableHnd th, out string name)
    {
        name = th.Name;
        return Status.OK;
    }

    /// <summary>Gives the schedule table name prefixed with the database name.</summary>
    public static Status GetScheduleTableQualifiedName(ScheduleTableHnd th, out string name)
    {
        name = $"{th.Db.Name}.{th.Name}";
        return Status.OK;
    }

    /// <summary>Gives the first schedule table entry.</summary>
    public static Status GetFirstScheduleTableEntry(ScheduleTableHnd th, out ScheduleTableEntryHnd eh) => Next(th.Entries, th.EntryPos = 0, out eh, Status.ERR_NO_SCHEDULE);

    /// <summary>Gives the next schedule table entry.</summary>
    public static Status GetNextScheduleTableEntry(ScheduleTableHnd th, out ScheduleTableEntryHnd eh) => Next(th.Entries, ++th.EntryPos, out eh, Status.ERR_NO_SCHEDULE);

    /// <summary>Gives the delay of an entry in milliseconds.</summary>
    public static Status GetScheduleTableEntryDelay(ScheduleTableEntryHnd eh, out double delay)
    {
        delay = eh.Delay;
        return Status.OK;
    }

    /// <summary>Gives the frame of an entry.</summary>
    public static Status GetScheduleTableEntryMsg(ScheduleTableEntryHnd eh, out MessageHnd mh)
    {
        mh = eh.Msg;
        return Status.OK;
    }

    private static Status Next<T>(List<T> items, int pos, out T item, Status none)
    {
        item = pos < items.Count ? items[pos] : default!;
        return pos < items.Count ? Status.OK : none;
    }

    private static Status EnumAt(SignalHnd sh, int pos, out int value, out string name)
    {
        (value, name) = pos < sh.Enums.Count ? sh.Enums.ElementAt(pos) : default(KeyValuePair<int, string>);
        name ??= "";
        return pos < sh.Enums.Count ? Status.OK : Status.ERR_PARAM;
    }

    private static Status Find(List<AttributeHnd> attributes, string name, out AttributeHnd ah)
    {
        ah = attributes.Find(a => a.Def.Name == name)!;
        return ah is null ? Status.ERR_NO_ATTRIB : Status.OK;
    }

    private static Status ParseInt(string text, out int value) =>
        int.TryParse(text, System.Globalization.NumberStyles.Integer, Inv, out value) ? Status.OK : Status.ERR_PARAM;

    private static bool IsIdentifier(string? name) =>
        !string.IsNullOrEmpty(name) && !char.IsDigit(name[0]) && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>Value of a database attribute, or else its definition's default.</summary>
    private static string? DbValue(Hnd dh, string name) =>
        dh.Attributes.Find(a => a.Def.Name == name)?.Value ?? dh.Definitions.Find(d => d.Name == name)?.Default;

    /// <summary>Value of a message attribute, or else its definition's default.</summary>
    private static string? MsgValue(MessageHnd mh, string name) =>
        mh.Attributes.Find(a => a.Def.Name == name)?.Value ?? mh.Db.Definitions.Find(d => d.Name == name)?.Default;

    private static string? EnumName(MessageHnd mh, string name)
    {
        var def = mh.Db.Definitions.Find(d => d.Name == name);
        return def is not null && int.TryParse(MsgValue(mh, name), out int index) ? def.EnumNames.GetValueOrDefault(index) : null;
    }

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
}
