// Stand-in for the vendor's database library: the DBC reader and writer.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Kvaser.KvadbLib;

public static partial class Kvadblib
{
    private const string Num = @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?";
    private const string Str = @"""((?:[^""\\]|\\.)*)""";
    private const string ValuePattern = @"(" + Num + "|" + @"""(?:[^""\\]|\\.)*""" + ")";

    private static readonly Regex BoRegex = new(@"^BO_\s+(\d+)\s+(\w+)\s*:\s*(\d+)\s+\w+\s*$");
    private static readonly Regex SgRegex = new(@"^SG_\s+(\w+)\s*(M|m\d+M?)?\s*:\s*(\d+)\|(\d+)@([01])([+-])\s*\(\s*(" + Num + @")\s*,\s*(" + Num + @")\s*\)\s*\[\s*(" + Num + @")\s*\|\s*(" + Num + @")\s*\]\s*" + Str + @"(\s+[\w,\s]*)?$");
    private static readonly Regex CmRegex = new(@"^CM_\s+(?:BO_\s+(\d+)\s+|SG_\s+(\d+)\s+(\w+)\s+|(?:BU_|EV_)\s+\w+\s+)?" + Str + @"\s*;$", RegexOptions.Singleline);
    private static readonly Regex ValRegex = new(@"^VAL_\s+(\d+)\s+(\w+)((?:\s+-?\d+\s+" + Str + @")*)\s*;$");
    private static readonly Regex ValEntryRegex = new(@"(-?\d+)\s+" + Str);
    private static readonly Regex ValTypeRegex = new(@"^SIG_VALTYPE_\s+(\d+)\s+(\w+)\s*:?\s*([0-3])\s*;$");
    private static readonly Regex DefRegex = new(@"^BA_DEF_\s+(?:(BU_|BO_|SG_|EV_)\s+)?""(\w+)""\s+(INT|HEX|FLOAT|STRING|ENUM)\s*(.*?)\s*;$");
    private static readonly Regex DefDefRegex = new(@"^BA_DEF_DEF_\s+""(\w+)""\s+" + ValuePattern + @"\s*;$");
    private static readonly Regex AttrRegex = new(@"^BA_\s+""(\w+)""\s+(?:BO_\s+(\d+)\s+|SG_\s+\d+\s+\w+\s+|(?:BU_|EV_)\s+\w+\s+)?" + ValuePattern + @"\s*;$");
    private static readonly Regex StrRegex = new(Str);

    private static readonly HashSet<string> Skipped =
    [
        "VERSION", "NS_", "BS_", "BU_", "VAL_TABLE_", "BO_TX_BU_", "EV_", "ENVVAR_DATA_", "SGTYPE_", "SGTYPE_VAL_",
        "SIG_GROUP_", "SG_MUL_VAL_", "BA_DEF_REL_", "BA_REL_", "BA_DEF_DEF_REL_", "BA_DEF_SGTYPE_", "BA_SGTYPE_",
        "SIG_TYPE_REF_", "SIGTYPE_VALTYPE_", "CAT_DEF_", "CAT_", "FILTER", "EV_DATA_", "BU_SG_REL_", "BU_EV_REL_", "BU_BO_REL_",
    ];

    /// <summary>Reads DBC text into the database; gives the error text, or null when it was read.</summary>
    private static string? ReadDbc(Hnd dh, string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        MessageHnd? msg = null;
        bool inNs = false, skipMsg = false;
        for (int i = 0; i < lines.Length; i++)
        {
            int lineNo = i + 1;
            string raw = lines[i];
            if (inNs && raw.Length > 0 && char.IsWhiteSpace(raw[0]))
                continue;
            string line = raw.Trim();
            if (line.Length == 0)
                continue;
            // A quoted text may go on over several lines.
            while (CountQuotes(line) % 2 == 1 && i + 1 < lines.Length)
                line += "\n" + lines[++i];
            string keyword = line.Split([' ', '\t', ':'], 2)[0];
            inNs = keyword == "NS_";
            Match m;
            switch (keyword)
            {
                case "BO_":
                    if (!(m = BoRegex.Match(line)).Success)
                        return $"line {lineNo}: malformed message '{line}'";
                    long rawId = long.Parse(m.Groups[1].Value, Inv);
                    int id = (int)(rawId & 0x7FFFFFFF);
                    // Ids beyond 29 bits hold signals that belong to no message.
                    skipMsg = id > 0x1FFFFFFF;
                    if (skipMsg)
                        continue;
                    AddMsg(dh, out msg);
                    msg.Name = m.Groups[2].Value;
                    msg.Id = id;
                    msg.Flags = (rawId & 0x80000000) != 0 ? MESSAGE.EXT : MESSAGE.STANDARD;
                    msg.Dlc = int.Parse(m.Groups[3].Value, Inv);
                    break;
                case "SG_":
                    if (!(m = SgRegex.Match(line)).Success)
                        return $"line {lineNo}: malformed signal '{line}'";
                    if (skipMsg)
                        continue;
                    if (msg is null)
                        return $"line {lineNo}: signal outside a message";
                    AddSignal(msg, out var sig);
                    sig.Name = m.Groups[1].Value;
                    string mux = m.Groups[2].Value;
                    sig.Mux = mux == "M" ? -2 : mux.StartsWith('m') ? int.Parse(mux.TrimStart('m').TrimEnd('M'), Inv) : -1;
                    sig.StartBit = int.Parse(m.Groups[3].Value, Inv);
                    sig.Length = int.Parse(m.Groups[4].Value, Inv);
                    sig.Encoding = m.Groups[5].Value == "1" ? SignalEncoding.Intel : SignalEncoding.Motorola;
                    sig.Type = m.Groups[6].Value == "-" ? SignalType.SIGNED : SignalType.UNSIGNED;
                    sig.Factor = double.Parse(m.Groups[7].Value, Inv);
                    sig.Offset = double.Parse(m.Groups[8].Value, Inv);
                    sig.Min = double.Parse(m.Groups[9].Value, Inv);
                    sig.Max = double.Parse(m.Groups[10].Value, Inv);
                    sig.Unit = Unescape(m.Groups[11].Value);
                    break;
                case "CM_":
                    if (!(m = CmRegex.Match(line)).Success)
                        return $"line {lineNo}: malformed comment '{line}'";
                    string comment = Unescape(m.Groups[4].Value);
                    if (m.Groups[1].Success && MsgByRawId(dh, m.Groups[1].Value) is { } cmMsg)
                        cmMsg.Comment = comment;
                    else if (m.Groups[2].Success && SignalByRawId(dh, m.Groups[2].Value, m.Groups[3].Value) is { } cmSig)
                        cmSig.Comment = comment;
                    break;
                case "VAL_":
                    if (!(m = ValRegex.Match(line)).Success)
                        return $"line {lineNo}: malformed value table '{line}'";
                    if (SignalByRawId(dh, m.Groups[1].Value, m.Groups[2].Value) is { } valSig)
                    {
                        foreach (Match e in ValEntryRegex.Matches(m.Groups[3].Value))
                            valSig.Enums[int.Parse(e.Groups[1].Value, Inv)] = Unescape(e.Groups[2].Value);
                    }
                    break;
                case "SIG_VALTYPE_":
                    if (!(m = ValTypeRegex.Match(line)).Success)
                        return $"line {lineNo}: malformed signal value type '{line}'";
                    if (SignalByRawId(dh, m.Groups[1].Value, m.Groups[2].Value) is { } typeSig && m.Groups[3].Value is "1" or "2")
                        typeSig.Type = m.Groups[3].Value == "1" ? SignalType.FLOAT : SignalType.DOUBLE;
                    break;
                case "BA_DEF_":
                    if (!(m = DefRegex.Match(line)).Success || ReadDefinition(dh, m) is not { } def)
                        return $"line {lineNo}: malformed attribute definition '{line}'";
                    dh.Definitions.Add(def);
                    break;
                case "BA_DEF_DEF_":
                    if (!(m = DefDefRegex.Match(line)).Success)
                        return $"line {lineNo}: malformed attribute default '{line}'";
                    if (dh.Definitions.Find(d => d.Name == m.Groups[1].Value) is { } defDef)
                        defDef.Default = AttributeText(defDef, m.Groups[2].Value);
                    break;
                case "BA_":
                    if (!(m = AttrRegex.Match(line)).Success)
                        return $"line {lineNo}: malformed attribute '{line}'";
                    if (dh.Definitions.Find(d => d.Name == m.Groups[1].Value) is not { } attrDef)
                        return $"line {lineNo}: attribute '{m.Groups[1].Value}' is not defined";
                    var attribute = new AttributeHnd(attrDef, AttributeText(attrDef, m.Groups[3].Value));
                    if (m.Groups[2].Success)
                        MsgByRawId(dh, m.Groups[2].Value)?.Attributes.Add(attribute);
                    else if (attrDef.Owner == AttributeOwner.DB)
                        dh.Attributes.Add(attribute);
                    break;
                default:
                    if (!Skipped.Contains(keyword))
                        return $"line {lineNo}: unexpected '{keyword}'";
                    break;
            }
        }
        return null;
    }

    private static AttributeDefHnd? ReadDefinition(Hnd dh, Match m)
    {
        var def = new AttributeDefHnd
        {
            Name = m.Groups[2].Value,
            Owner = m.Groups[1].Value switch
            {
                "BO_" => AttributeOwner.Message,
                "SG_" => AttributeOwner.Signal,
                "" => AttributeOwner.DB,
                _ => AttributeOwner.Node,
            },
            Type = Enum.Parse<AttributeType>(m.Groups[3].Value, ignoreCase: true),
        };
        string rest = m.Groups[4].Value;
        if (def.Type == AttributeType.Enum)
        {
            int index = 0;
            foreach (Match e in StrRegex.Matches(rest))
                def.EnumNames[index++] = Unescape(e.Groups[1].Value);
        }
        else if (def.Type != AttributeType.String)
        {
            var limits = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (limits.Length != 2)
                return null;
            (def.Min, def.Max) = (limits[0], limits[1]);
        }
        return def;
    }

    /// <summary>The stored text of an attribute value: unquoted, and for an enumeration the index of the name.</summary>
    private static string AttributeText(AttributeDefHnd def, string value)
    {
        string text = value.StartsWith('"') ? Unescape(value[1..^1]) : value;
        if (def.Type == AttributeType.Enum && value.StartsWith('"'))
            return def.EnumNames.FirstOrDefault(e => e.Value == text, new(-1, "")).Key.ToString(Inv);
        return text;
    }

    private static MessageHnd? MsgByRawId(Hnd dh, string rawId)
    {
        long id = long.Parse(rawId, Inv);
        var flags = (id & 0x80000000) != 0 ? MESSAGE.EXT : MESSAGE.STANDARD;
        return dh.Messages.Find(msg => msg.Id == (int)(id & 0x7FFFFFFF) && (msg.Flags & MESSAGE.EXT) == flags);
    }

    private static SignalHnd? SignalByRawId(Hnd dh, string rawId, string name) =>
        MsgByRawId(dh, rawId)?.Signals.Find(s => s.Name == name);

    private static int CountQuotes(string text) => text.Replace("\\\"", "").Count(c => c == '"');

    private static string Unescape(string text) => text.Replace("\\\"", "\"").Replace("\\\\", "\\");

    private static string Quote(string text) => $"\"{text.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";

    private static string RawId(MessageHnd msg) => ((uint)msg.Id | (msg.Flags.HasFlag(MESSAGE.EXT) ? 0x80000000 : 0)).ToString(Inv);

    private static string N(double value) => value.ToString("R", Inv);

    /// <summary>The database as DBC text.</summary>
    private static string WriteDbc(Hnd dh)
    {
        var sb = new StringBuilder("VERSION \"\"\n\nNS_ :\n\nBS_:\n\nBU_:\n");
        foreach (var msg in dh.Messages)
        {
            sb.Append($"\nBO_ {RawId(msg)} {msg.Name}: {msg.Dlc} Vector__XXX\n");
            foreach (var s in msg.Signals)
            {
                string mux = s.Mux == -2 ? " M" : s.Mux >= 0 ? $" m{s.Mux}" : "";
                string order = s.Encoding == SignalEncoding.Intel ? "1" : "0";
                string sign = s.Type == SignalType.SIGNED ? "-" : "+";
                sb.Append($" SG_ {s.Name}{mux} : {s.StartBit}|{s.Length}@{order}{sign} ({N(s.Factor)},{N(s.Offset)}) [{N(s.Min)}|{N(s.Max)}] {Quote(s.Unit)} Vector__XXX\n");
            }
        }
        sb.Append('\n');
        foreach (var msg in dh.Messages)
        {
            if (msg.Comment.Length > 0)
                sb.Append($"CM_ BO_ {RawId(msg)} {Quote(msg.Comment)};\n");
            foreach (var s in msg.Signals.Where(s => s.Comment.Length > 0))
                sb.Append($"CM_ SG_ {RawId(msg)} {s.Name} {Quote(s.Comment)};\n");
        }

        var definitions = dh.Definitions.ToList();
        var attributes = dh.Attributes.ToList();
        if (!definitions.Exists(d => d.Name == "BusType"))
        {
            var busType = new AttributeDefHnd { Name = "BusType", Type = AttributeType.String };
            definitions.Add(busType);
            attributes.Add(new AttributeHnd(busType, dh.Protocol switch
            {
                ProtocolType.CANFD => "CAN FD",
                ProtocolType.LIN => "LIN",
                _ => "CAN",
            }));
        }
        foreach (var def in definitions)
        {
            string owner = def.Owner switch
            {
                AttributeOwner.Message => "BO_ ",
                AttributeOwner.Signal => "SG_ ",
                AttributeOwner.Node => "BU_ ",
                _ => "",
            };
            string type = def.Type switch
            {
                AttributeType.String => "STRING ",
                AttributeType.Enum => "ENUM " + string.Join(",", Enumerable.Range(0, def.EnumNames.Count == 0 ? 0 : def.EnumNames.Keys.Max() + 1)
                    .Select(i => Quote(def.EnumNames.GetValueOrDefault(i, "reserved")))),
                _ => $"{def.Type.ToString().ToUpperInvariant()} {def.Min} {def.Max}",
            };
            sb.Append($"BA_DEF_ {owner}\"{def.Name}\" {type};\n");
        }
        foreach (var def in definitions.Where(d => d.Default.Length > 0 || d.Type == AttributeType.String))
            sb.Append($"BA_DEF_DEF_ \"{def.Name}\" {DefaultText(def)};\n");
        foreach (var attribute in attributes)
            sb.Append($"BA_ \"{attribute.Def.Name}\" {ValueText(attribute)};\n");
        foreach (var msg in dh.Messages)
        {
            foreach (var attribute in msg.Attributes)
                sb.Append($"BA_ \"{attribute.Def.Name}\" BO_ {RawId(msg)} {ValueText(attribute)};\n");
        }
        foreach (var msg in dh.Messages)
        {
            foreach (var s in msg.Signals.Where(s => s.Enums.Count > 0))
                sb.Append($"VAL_ {RawId(msg)} {s.Name}{string.Concat(s.Enums.Reverse().Select(e => $" {e.Key} {Quote(e.Value)}"))} ;\n");
        }
        foreach (var msg in dh.Messages)
        {
            foreach (var s in msg.Signals.Where(s => s.Type is SignalType.FLOAT or SignalType.DOUBLE))
                sb.Append($"SIG_VALTYPE_ {RawId(msg)} {s.Name} : {(s.Type == SignalType.FLOAT ? 1 : 2)};\n");
        }
        return sb.ToString();
    }

    private static string DefaultText(AttributeDefHnd def) => def.Type switch
    {
        AttributeType.Enum => Quote(def.EnumNames.GetValueOrDefault(int.Parse(def.Default, Inv), "")),
        AttributeType.String => Quote(def.Default),
        _ => def.Default,
    };

    private static string ValueText(AttributeHnd attribute) =>
        attribute.Def.Type == AttributeType.String ? Quote(attribute.Value) : attribute.Value;
}
