using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Kvaser.Sdk.Can;
using Kvaser.KvadbLib;

namespace Kvaser.Sdk.Database;

/// <summary>
/// Represent a collection of messages with efficient lookup capabilities.
/// </summary>
public sealed class MessageCollection : Collection<Message>
{
    private const string FrameFormatAttributeName = "VFrameFormat";
    private const string BitrateSwitchAttributeName = "CANFD_BRS";

    private const int FrameFormatStandardCan = 0;
    private const int FrameFormatExtendedCan = 1;
    private const int FrameFormatStandardCanFd = 14;
    private const int FrameFormatExtendedCanFd = 15;
    private const int BitrateSwitchOff = 0;
    private const int BitrateSwitchOn = 1;

    private readonly Dictionary<string, Message> _messagesByQualifiedName = new Dictionary<string, Message>();
    private readonly Dictionary<int, Message> _messagesById = new Dictionary<int, Message>();
    private readonly Dictionary<int, Message> _messagesByPgn = new Dictionary<int, Message>();

    /// <summary>
    /// Initializes a new instance of the <see cref="MessageCollection"/> class.
    /// </summary>
    public MessageCollection()
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="MessageCollection"/> class.
    /// </summary>
    /// <param name="messages">The list that is wrapped by the new collection.</param>
    public MessageCollection(IList<Message> messages)
        : base(messages)
    {
        foreach (var message in messages)
            IndexMessage(message);
    }

    /// <summary>
    /// Attempt to retrieve the message from the collection corresponding to the specified qualified name.
    /// </summary>
    /// <param name="qualifiedName">Qualified name of the message.</param>
    /// <param name="message">When this method returns, contains the message associated with the specified qualified name, if the qualified name is found; otherwise, <c>null</c>. This parameter is passed uninitialized.</param>
    /// <returns><c>true</c> if the qualified name is found; otherwise, <c>false</c>.</returns>
    public bool TryGetMessageByQualifiedName(string qualifiedName, [MaybeNullWhen(false)] out Message message) => _messagesByQualifiedName.TryGetValue(qualifiedName, out message);

    /// <summary>
    /// Attempt to retrieve the CAN message from the collection corresponding to the specified ID and flags.
    /// </summary>
    /// <param name="id">ID number of the message.</param>
    /// <param name="flags">Message flags: standard or extended, CAN or CAN FD, with or without bitrate switch.</param>
    /// <param name="message">When this method returns, contains the message associated with the specified ID and flags, if the ID and flags are found; otherwise, <c>null</c>. This parameter is passed uninitialized.</param>
    /// <returns><c>true</c> if the ID and flags are found; otherwise, <c>false</c>.</returns>
    public bool TryGetMessageById(int id, CanFrameFlags flags, [MaybeNullWhen(false)] out Message message)
    {
        // CanFrameFlags is cast to int so that the key is built exactly as it was when the message
        // was inserted.
        var key = MessageHashCode(id, (int)flags);
        return _messagesById.TryGetValue(key, out message);
    }

    /// <summary>
    /// Attempt to retrieve the J1939 message from the collection corresponding to the specified PGN.
    /// </summary>
    /// <remarks>
    /// Since this method only has a PGN to go by, if there are multiple messages with the same
    /// PGN but differing priority, or source/destination, only one is returned.  Hence, it is recommended
    /// that this method only be used for <see cref="DatabaseType.J1939V1">J1939V1</see> databases (which are strictly PGN based).
    /// </remarks>
    /// <param name="id">PGN number (in high-to-low CAN ID order) of the message.</param>
    /// <param name="message">When this method returns, contains the message associated with the PGN, if the PGN is found; otherwise, <c>null</c>. This parameter is passed uninitialized.</param>
    /// <returns><c>true</c> if PGN is found; otherwise, <c>false</c>.</returns>
    public bool TryGetMessageByPgn(int id, [MaybeNullWhen(false)] out Message message)
    {
        // The id is reduced to a PGN here, so a J1939V1 PGN passed in directly would be shifted as
        // well; callers pass a CAN id in high-to-low order.
        var pgn = GetPgnFromId(id);
        return _messagesByPgn.TryGetValue(pgn, out message);
    }

    /// <summary>
    /// Attempt to retrieve the signal from the collection corresponding to the specified qualified name.
    /// </summary>
    /// <param name="qualifiedName">Qualified name of the signal.</param>
    /// <param name="signal">When this method returns, contains the signal associated with the specified qualified name, if the qualified name is found; otherwise, <c>null</c>. This parameter is passed uninitialized.</param>
    /// <returns><c>true</c> if the qualified name is found; otherwise, <c>false</c>.</returns>
    public bool TryGetSignalByQualifiedName(string qualifiedName, [MaybeNullWhen(false)] out Signal signal)
    {
        signal = null;
        // Everything before the last dot is the message's qualified name. A name with no dot gives
        // an empty message name, and the lookup then fails.
        var parts = qualifiedName.Split('.');
        var messageQualifiedName = string.Join('.', parts[..^1]);
        if (!_messagesByQualifiedName.TryGetValue(messageQualifiedName, out var message))
            return false;

        signal = message.Signals.FirstOrDefault(s => s.QualifiedName == qualifiedName);
        return signal != null;
    }

    /// <summary>
    /// Saves a collection of messages to a set of KvaDB files in a destination directory.
    /// Messages are separated by database according to their <see cref="Message.QualifiedName">fully qualified name</see>.
    /// For example, saving <c>Messages.Engine.SteeringAngle</c>, will result in it being saved in a database
    /// file called <i>Engine.dbc</i> <i>(Messages is the database name that this message would be prefixed with because
    /// it exists at the top level of the database file)</i>.
    /// </summary>
    /// <param name="directory">Directory in which to save database file(s).</param>
    /// <param name="signals">Saves only the specified signals. If empty, then no filtering will be applied when saving the database.</param>
    /// <returns>Collection of files where messages saved successfully,
    /// or an empty collection if no messages could be saved.</returns>
    public IEnumerable<string> SaveToDirectory(string directory, params string[] signals)
    {
        try
        {
            // Signal filters are reduced to database and message names so that whole files and
            // messages can be skipped before any handle is opened.
            var databaseNames = signals
                .Select(static s => Signal.GetDatabaseName(s))
                .Distinct()
                .ToArray();
            var messageNames = signals
                .Select(static s => Signal.GetMessageName(s))
                .Distinct()
                .ToArray();

            // File names to KvaDB handle.
            var databaseFiles = new Dictionary<string, DatabaseFile>();
            // With an empty signal list both name arrays are empty, and every message in the
            // collection is saved.
            foreach (var message in this)
            {
                var databaseName = Message.GetDatabaseName(message.QualifiedName);
                if (databaseNames.Length > 0 && !databaseNames.Contains(databaseName))
                    continue;
                if (messageNames.Length > 0 && !messageNames.Contains(message.Name))
                    continue;

                var fileName = Path.Combine(directory, $"{databaseName}.dbc");
                if (!databaseFiles.TryGetValue(fileName, out var databaseFile))
                {
                    Kvadblib.Hnd newFileHnd;
                    var status = Kvadblib.Open(out newFileHnd);
                    // Failing to open the first handle returns at once; at that point no handles
                    // are held.
                    if (status != Kvadblib.Status.OK)
                        return Array.Empty<string>();

                    status = Kvadblib.Create(newFileHnd, databaseName, string.Empty);
                    if (status != Kvadblib.Status.OK)
                    {
                        Kvadblib.Close(newFileHnd);
                        // Handles already created are closed here so that none stay open on the
                        // early return.
                        foreach (var file in databaseFiles.Values)
                            Kvadblib.Close(file.Handle);
                        return Array.Empty<string>();
                    }

                    // LIN messages get a LIN file with no CAN frame-format attributes. The first
                    // message written to a file decides its kind.
                    databaseFile = new DatabaseFile(newFileHnd, message.DatabaseType != DatabaseType.LIN);
                    databaseFiles[fileName] = databaseFile;
                }
                var fileHnd = databaseFile.Handle;
                // A message or signal that fails any setter is deleted and skipped, so one bad
                // entry does not cancel the file.
                if (Kvadblib.AddMsg(fileHnd, out var messageHnd) != Kvadblib.Status.OK)
                    continue;

                if (Kvadblib.SetMsgName(messageHnd, message.Name) != Kvadblib.Status.OK)
                {
                    Kvadblib.DeleteMsg(fileHnd, messageHnd);
                    continue;
                }

                if (Kvadblib.SetMsgIdEx(messageHnd, message.Id) != Kvadblib.Status.OK)
                {
                    Kvadblib.DeleteMsg(fileHnd, messageHnd);
                    continue;
                }

                var msgFlags = message.IsExtended
                    ? Kvadblib.MESSAGE.EXT
                    : default;
                if (Kvadblib.SetMsgFlags(messageHnd, msgFlags) != Kvadblib.Status.OK)
                {
                    Kvadblib.DeleteMsg(fileHnd, messageHnd);
                    continue;
                }

                if (Kvadblib.SetMsgDlc(messageHnd, message.DataLength) != Kvadblib.Status.OK)
                {
                    Kvadblib.DeleteMsg(fileHnd, messageHnd);
                    continue;
                }

                if (databaseFile.IsCanDatabase)
                    WriteFrameFormatAttributes(databaseFile, messageHnd, message);

                // When a multiplexed signal is requested, its multiplexor is kept as well, so the
                // saved message can still select that signal.
                var filterMultiplexed = signals.Length > 0 && message.Signals.Any(s => s.IsMultiplexed && signals.Contains(s.QualifiedName));
                foreach (var signal in message.Signals)
                {
                    if (signals.Length > 0 &&
                        !signals.Contains(signal.QualifiedName) &&
                        (!filterMultiplexed || !signal.IsMultiplexor))
                        continue;

                    if (Kvadblib.AddSignal(messageHnd, out var signalHnd) != Kvadblib.Status.OK)
                        continue;

                    if (Kvadblib.SetSignalName(signalHnd, signal.Name) != Kvadblib.Status.OK)
                    {
                        Kvadblib.DeleteSignal(messageHnd, signalHnd);
                        continue;
                    }

                    if (Kvadblib.SetSignalComment(signalHnd, signal.Comment) != Kvadblib.Status.OK)
                    {
                        Kvadblib.DeleteSignal(messageHnd, signalHnd);
                        continue;
                    }

                    if (Kvadblib.SetSignalEncoding(signalHnd, signal.Encoding) != Kvadblib.Status.OK)
                    {
                        Kvadblib.DeleteSignal(messageHnd, signalHnd);
                        continue;
                    }

                    if (Kvadblib.SetSignalRepresentationType(signalHnd, signal.DataType) != Kvadblib.Status.OK)
                    {
                        Kvadblib.DeleteSignal(messageHnd, signalHnd);
                        continue;
                    }

                    if (Kvadblib.SetSignalValueSize(signalHnd, signal.Startbit, signal.Length) != Kvadblib.Status.OK)
                    {
                        Kvadblib.DeleteSignal(messageHnd, signalHnd);
                        continue;
                    }

                    if (Kvadblib.SetSignalUnit(signalHnd, signal.Unit) != Kvadblib.Status.OK)
                    {
                        Kvadblib.DeleteSignal(messageHnd, signalHnd);
                        continue;
                    }

                    // Mux state (1, -1) marks the signal as the multiplexor; all other signals
                    // keep their mux value.
                    var muxStatus = signal.IsMultiplexor
                        ? Kvadblib.SetSignalMuxState(signalHnd, 1, -1)
                        : Kvadblib.SetSignalMode(signalHnd, signal.Mux);
                    if (muxStatus != Kvadblib.Status.OK)
                    {
                        Kvadblib.DeleteSignal(messageHnd, signalHnd);
                        continue;
                    }

                    if (Kvadblib.SetSignalValueScaling(signalHnd, signal.Factor, signal.Offset) != Kvadblib.Status.OK)
                    {
                        Kvadblib.DeleteSignal(messageHnd, signalHnd);
                        continue;
                    }

                    if (Kvadblib.SetSignalValueLimits(signalHnd, signal.Minimum, signal.Maximum) != Kvadblib.Status.OK)
                    {
                        Kvadblib.DeleteSignal(messageHnd, signalHnd);
                        continue;
                    }

                    foreach (var enumValue in signal.EnumValues)
                    {
                        if (Kvadblib.AddEnumValue(signalHnd, enumValue.Key, enumValue.Value) != Kvadblib.Status.OK)
                        {
                            Kvadblib.DeleteSignal(messageHnd, signalHnd);
                            // A failed enum value removes the whole signal, and break stops the
                            // loop from using the deleted handle.
                            break;
                        }
                    }
                }
            }

            var invalidFiles = new List<string>();
            foreach (var databaseFile in databaseFiles)
            {
                if (databaseFile.Value.IsCanDatabase)
                {
                    // The protocol is set only once all messages are written, because CAN FD is
                    // detected per message while attributes are written.
                    var protocol = databaseFile.Value.ContainsCanFdMessages
                        ? Kvadblib.ProtocolType.CANFD
                        : Kvadblib.ProtocolType.CAN;
                    Kvadblib.SetProtocol(databaseFile.Value.Handle, protocol);
                }
                else
                {
                    Kvadblib.SetProtocol(databaseFile.Value.Handle, Kvadblib.ProtocolType.LIN);
                }

                if (Kvadblib.WriteFile(databaseFile.Value.Handle, databaseFile.Key) != Kvadblib.Status.OK)
                {
                    invalidFiles.Add(databaseFile.Key);
                }
                // Each handle is closed whether or not the write succeeded.
                Kvadblib.Close(databaseFile.Value.Handle);
            }

            // Only files that were written are returned; ones that failed to write are left out.
            return databaseFiles.Keys.Where(f => !invalidFiles.Contains(f));
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static void WriteFrameFormatAttributes(DatabaseFile databaseFile, Kvadblib.MessageHnd messageHnd, Message message)
    {
        var frameFormat = (message.IsCanFd, message.IsExtended) switch
        {
            (true, true) => FrameFormatExtendedCanFd,
            (true, false) => FrameFormatStandardCanFd,
            (false, true) => FrameFormatExtendedCan,
            (false, false) => FrameFormatStandardCan,
        };
        // Each attribute definition is created once per file and then reused for every later
        // message.
        databaseFile.FrameFormatDefinition ??= CreateEnumAttributeDefinition(
            databaseFile.Handle,
            FrameFormatAttributeName,
            [
                ("StandardCAN", FrameFormatStandardCan),
                ("ExtendedCAN", FrameFormatExtendedCan),
                ("StandardCAN_FD", FrameFormatStandardCanFd),
                ("ExtendedCAN_FD", FrameFormatExtendedCanFd),
            ],
            FrameFormatStandardCan);
        SetMsgEnumAttribute(messageHnd, databaseFile.FrameFormatDefinition, FrameFormatAttributeName, frameFormat);

        // Bitrate switch attribute should not be set for standard (non-CAN FD) messages.
        if (!message.IsCanFd)
            return;

        // One CAN FD message is enough to mark the whole file as CAN FD.
        databaseFile.ContainsCanFdMessages = true;
        databaseFile.BitrateSwitchDefinition ??= CreateEnumAttributeDefinition(
            databaseFile.Handle,
            BitrateSwitchAttributeName,
            [
                ("0", BitrateSwitchOff),
                ("1", BitrateSwitchOn),
            ],
            BitrateSwitchOn);
        SetMsgEnumAttribute(messageHnd, databaseFile.BitrateSwitchDefinition, BitrateSwitchAttributeName, message.IsBitrateSwitch ? BitrateSwitchOn : BitrateSwitchOff);
    }

    /// <summary>
    /// Returns null when any step fails, after deleting the partial definition, so the file never
    /// keeps a half-built enum.
    /// </summary>
    private static Kvadblib.AttributeDefHnd? CreateEnumAttributeDefinition(Kvadblib.Hnd fileHnd, string name, IEnumerable<(string EnumName, int EnumValue)> enumValues, int defaultValue)
    {
        var status = Kvadblib.AddAttributeDefinition(fileHnd, out var definitionHnd);
        if (status != Kvadblib.Status.OK)
            return null;

        status = Kvadblib.SetAttributeDefinitionName(definitionHnd, name);
        if (status == Kvadblib.Status.OK)
            status = Kvadblib.SetAttributeDefinitionOwner(definitionHnd, Kvadblib.AttributeOwner.Message);
        if (status == Kvadblib.Status.OK)
            status = Kvadblib.SetAttributeDefinitionType(definitionHnd, Kvadblib.AttributeType.Enum);
        foreach (var (enumName, enumValue) in enumValues)
        {
            if (status != Kvadblib.Status.OK)
                break;
            status = Kvadblib.AddAttributeDefinitionEnum(definitionHnd, enumName, enumValue);
        }
        if (status == Kvadblib.Status.OK)
            status = Kvadblib.SetAttributeDefinitionEnumDefault(definitionHnd, defaultValue);
        if (status != Kvadblib.Status.OK)
        {
            Kvadblib.DeleteAttributeDefinition(fileHnd, definitionHnd);
            return null;
        }

        return definitionHnd;
    }

    private static void SetMsgEnumAttribute(Kvadblib.MessageHnd messageHnd, Kvadblib.AttributeDefHnd? definitionHnd, string name, int value)
    {
        // A null definition means creation failed earlier, so the message is left without this
        // attribute.
        if (definitionHnd is null)
            return;

        // The existing attribute is reused when the message already has one; otherwise a new one
        // is added.
        if (Kvadblib.GetMsgAttributeByName(messageHnd, name, out var attributeHnd) != Kvadblib.Status.OK
            && Kvadblib.AddMsgAttribute(messageHnd, definitionHnd, out attributeHnd) != Kvadblib.Status.OK)
            return;

        Kvadblib.SetAttributeValueEnumeration(attributeHnd, value);
    }

    /// <inheritdoc/>
    public void AddRange(IEnumerable<Message> messages)
    {
        foreach (var message in messages)
            Add(message);
    }

    /// <inheritdoc/>
    protected override void ClearItems()
    {
        base.ClearItems();
        _messagesByQualifiedName.Clear();
        _messagesById.Clear();
        _messagesByPgn.Clear();
    }

    /// <inheritdoc/>
    protected override void InsertItem(int index, Message item)
    {
        base.InsertItem(index, item);
        IndexMessage(item);
    }

    private void IndexMessage(Message item)
    {
        _messagesByQualifiedName[item.QualifiedName] = item;

        // J1939 V1 CAN databases can map multiple messages to the same ID (based solely on PGN).
        if (item.DatabaseType != DatabaseType.J1939V1)
        {
            // The first message stored under a key keeps it, so a later duplicate is still in the
            // list but cannot be found by id.
            var key = MessageHashCode(item);
            if (!_messagesById.ContainsKey(key))
                _messagesById[key] = item;
        }

        if (item.IsJ1939)
        {
            // J1939V1 messages already carry the PGN as their id; other J1939 messages carry a
            // full 29-bit CAN id that must be reduced to a PGN first.
            var pgn = item.DatabaseType == DatabaseType.J1939V1
                ? item.Id
                : GetPgnFromId(item.Id);
            if (!_messagesByPgn.ContainsKey(pgn))
                _messagesByPgn[pgn] = item;
        }
    }

    /// <inheritdoc/>
    protected override void SetItem(int index, Message item)
    {
        // Remove the previous entry.
        var prev = Items[index];
        // The indexes are cleared before base.SetItem so that the removal still reads the keys of
        // the old item.
        _ = _messagesByQualifiedName.Remove(prev.QualifiedName);
        var key = MessageHashCode(prev);
        _ = _messagesById.Remove(key);
        if (prev.IsJ1939)
        {
            var pgn = prev.DatabaseType == DatabaseType.J1939V1
                ? prev.Id
                : GetPgnFromId(prev.Id);
            _ = _messagesByPgn.Remove(pgn);
        }

        // Set the new item (at this point both the new and previous items are referenced).
        base.SetItem(index, item);

        // Add the new entries.
        _messagesByQualifiedName[item.QualifiedName] = item;

        // J1939 V1 CAN databases can map multiple messages to the same ID (based solely on PGN).
        if (item.DatabaseType != DatabaseType.J1939V1)
        {
            // key is reused from the removal above and now holds the new item's hash.
            key = MessageHashCode(item);
            if (!_messagesById.ContainsKey(key))
                _messagesById[key] = item;
        }

        if (item.IsJ1939)
        {
            var pgn = item.DatabaseType == DatabaseType.J1939V1
                ? item.Id
                : GetPgnFromId(item.Id);
            if (!_messagesByPgn.ContainsKey(pgn))
                _messagesByPgn[pgn] = item;
        }
    }

    /// <inheritdoc/>
    protected override void RemoveItem(int index)
    {
        // Remove the previous entries.
        var item = Items[index];
        // Removing a key here drops it even when another message that shares it was never indexed,
        // so that message cannot be found by id or PGN afterwards.
        _ = _messagesByQualifiedName.Remove(item.QualifiedName);
        var key = MessageHashCode(item);
        _ = _messagesById.Remove(key);
        if (item.IsJ1939)
        {
            var pgn = item.DatabaseType == DatabaseType.J1939V1
                ? item.Id
                : GetPgnFromId(item.Id);
            _ = _messagesByPgn.Remove(pgn);
        }

        base.RemoveItem(index);
    }

    private static int GetPgnFromId(int id)
    {
        // Bits 16-23 hold the PDU format byte; below 0xF0 (PDU1) the low byte is a destination
        // address and is masked off, from 0xF0 up (PDU2) it is the group extension and is kept.
        // Example: id 0x18EF1234 gives PF 0xEF, so the PGN is 0xEF1200 & 0x3FF00 = 0xEF00; id
        // 0x18FEF100 gives PF 0xFE and PGN 0xFEF1.
        var pgnMask = ((id >> 16) & 0xFF) < 0xF0 ? 0x3FF00 : 0x3FFFF;
        // Shifting by 8 drops the source address byte, and the 0x3 in the mask keeps the data page
        // and extended data page bits above the PDU format byte.
        return (id >> 8) & pgnMask;
    }

    private static int MessageHashCode(Message item)
    {
        return MessageHashCode(item.Id, item.CanFlags);
    }

    private static int MessageHashCode(int id, int flags)
    {
        // Only the extended and FD bits take part in the key, so a bitrate switch or any other
        // flag never changes which entry a lookup finds.
        int isExtended = (flags & (int)CanFrameFlags.Ext) == (int)CanFrameFlags.Ext ? 1 : 0;
        int isFd = (flags & (int)CanFrameFlags.FdFdf) == (int)CanFrameFlags.FdFdf ? 1 : 0;

        // This is a hashed key, not a unique one: two different id and flag combinations that hash
        // alike share one slot, and the first one stored wins.
        return HashCode.Combine(id, isExtended, isFd);
    }

    private sealed class DatabaseFile
    {
        public DatabaseFile(Kvadblib.Hnd handle, bool isCanDatabase)
        {
            Handle = handle;
            IsCanDatabase = isCanDatabase;
        }

        public Kvadblib.Hnd Handle { get; }

        public bool IsCanDatabase { get; }

        public Kvadblib.AttributeDefHnd? FrameFormatDefinition { get; set; }

        public Kvadblib.AttributeDefHnd? BitrateSwitchDefinition { get; set; }

        public bool ContainsCanFdMessages { get; set; }
    }
}
