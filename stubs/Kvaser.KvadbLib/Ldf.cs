// Stand-in for the vendor's database library: the LDF reader (frames, signals, encodings, schedule tables).
using System.Globalization;
using System.Text.RegularExpressions;

namespace Kvaser.KvadbLib;

public static partial class Kvadblib
{
    private static readonly Regex LdfTokenRegex = new(@"//[^\n]*|/\*.*?\*/|""(?:[^""\\]|\\.)*""|[\w.+-]+|\S", RegexOptions.Singleline);

    /// <summary>A statement: its words (without commas and colons), and its block when it has one.</summary>
    private sealed record LdfNode(List<string> Head, List<LdfNode>? Body);

    /// <summary>Reads LDF text into the database; gives the error text, or null when it was read (malformed numbers throw).</summary>
    private static string? ReadLdf(Hnd dh, string text)
    {
        var tokens = LdfTokenRegex.Matches(text).Select(m => m.Value).Where(t => !t.StartsWith("//") && !t.StartsWith("/*")).ToList();
        int pos = 0;
        var top = ParseLdfBlock(tokens, ref pos, nested: false);
        if (top.Count == 0 || top[0].Head.FirstOrDefault() != "LIN_description_file")
            return "not a LIN description file";
        dh.Protocol = ProtocolType.LIN;

        List<LdfNode> Section(string name) => top.Find(n => n.Head.FirstOrDefault() == name)?.Body ?? [];
        var sizes = Section("Signals").Concat(Section("Diagnostic_signals")).ToDictionary(n => n.Head[0], n => Int(n.Head[1]));
        var frames = Section("Frames").Select(n => (n, Dlc: Int(n.Head[3])))
            .Concat(Section("Diagnostic_frames").Select(n => (n, Dlc: 8)));
        var encodings = Section("Signal_encoding_types").ToDictionary(n => n.Head[0], n => n.Body ?? []);
        var representation = new Dictionary<string, List<LdfNode>>();
        foreach (var n in Section("Signal_representation"))
        {
            foreach (var signal in n.Head.Skip(1))
                representation[signal] = encodings.GetValueOrDefault(n.Head[0]) ?? [];
        }
        foreach (var (node, dlc) in frames)
        {
            AddMsg(dh, out var msg);
            msg.Name = node.Head[0];
            msg.Id = Int(node.Head[1]);
            msg.Dlc = dlc;
            foreach (var entry in node.Body ?? [])
            {
                AddSignal(msg, out var sig);
                sig.Name = entry.Head[0];
                sig.StartBit = Int(entry.Head[1]);
                sig.Length = sizes.TryGetValue(sig.Name, out int size) ? size : throw new FormatException($"signal '{sig.Name}' is not defined");
                sig.Max = Math.Pow(2, size) - 1;
                foreach (var value in representation.GetValueOrDefault(sig.Name) ?? [])
                    ApplyLdfEncoding(sig, value.Head);
            }
        }
        foreach (var table in Section("Schedule_tables"))
        {
            var th = new ScheduleTableHnd(dh, table.Head[0]);
            foreach (var entry in table.Body ?? [])
            {
                int delayAt = entry.Head.IndexOf("delay");
                if (delayAt > 0 && dh.Messages.Find(msg => msg.Name == entry.Head[0]) is { } msg)
                    th.Entries.Add(new ScheduleTableEntryHnd(msg, Double(entry.Head[delayAt + 1])));
            }
            dh.Tables.Add(th);
        }
        return null;
    }

    private static void ApplyLdfEncoding(SignalHnd sig, List<string> value)
    {
        if (value[0] == "logical_value")
        {
            sig.Enums[Int(value[1])] = value.Count > 2 ? value[2].Trim('"') : value[1];
        }
        else if (value[0] == "physical_value" && sig.Unit.Length == 0 && sig.Factor == 1 && sig.Offset == 0)
        {
            sig.Factor = Double(value[3]);
            sig.Offset = Double(value[4]);
            sig.Min = Double(value[1]) * sig.Factor + sig.Offset;
            sig.Max = Double(value[2]) * sig.Factor + sig.Offset;
            sig.Unit = value.Count > 5 ? value[5].Trim('"') : "";
        }
    }

    private static List<LdfNode> ParseLdfBlock(List<string> tokens, ref int pos, bool nested)
    {
        var nodes = new List<LdfNode>();
        var head = new List<string>();
        while (pos < tokens.Count)
        {
            string t = tokens[pos++];
            bool afterComma = pos > 1 && tokens[pos - 2] == ",";
            switch (t)
            {
                case "}":
                    if (!nested)
                        throw new FormatException("unexpected '}'");
                    if (head.Count > 0)
                        nodes.Add(new LdfNode(head, null));
                    return nodes;
                case ";":
                    nodes.Add(new LdfNode(head, null));
                    head = [];
                    break;
                case "{" when afterComma:
                    // An initial value given as a byte array: keep its words in the statement.
                    while (pos < tokens.Count && tokens[pos] != "}")
                        head.Add(tokens[pos++]);
                    pos++;
                    break;
                case "{":
                    nodes.Add(new LdfNode(head, ParseLdfBlock(tokens, ref pos, nested: true)));
                    head = [];
                    break;
                case "," or ":" or "=":
                    break;
                default:
                    head.Add(t);
                    break;
            }
        }
        if (nested)
            throw new FormatException("missing '}'");
        return nodes;
    }

    private static int Int(string text) =>
        text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.Parse(text[2..], NumberStyles.HexNumber, Inv)
            : int.Parse(text, Inv);

    private static double Double(string text) => double.Parse(text, NumberStyles.Float, Inv);
}
