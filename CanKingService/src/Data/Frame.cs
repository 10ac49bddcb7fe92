/*
 * Wraps one CAN or LIN frame from an SDK frame, a decoded protobuf message or raw fields, and
 * converts it to the protobuf wire form, to kvmlib log records, and to string keys used for
 * sorting and caching. Each constructor copies the payload, sets its fields and then hands the new
 * frame to a delta-time tracker, either the one supplied or the shared LiveDeltaTimes.
 * ToProtobufFrame and FrameExtensions.ToServiceFrame are near mirrors, but an error frame's id and
 * the channel number are not carried back. Properties and signal values live in concurrent
 * dictionaries, and the name setters swap atomically, so these can be filled from other threads
 * after construction.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Kvaser.CanKing.Protos.Frame;
using static Kvaser.KvmLib.Kvmlib;
using Kvaser.Sdk;
using Kvaser.Sdk.Can;
using Kvaser.Sdk.Lin;
using CanFrameProtobuf = Kvaser.CanKing.Protos.Frame.Frame;
using CanFrameFlagsProtobuf = Kvaser.CanKing.Protos.Frame.CanFrameFlags;
using LinFrameFlagsProtobuf = Kvaser.CanKing.Protos.Frame.LinFrameFlags;
using CanFrameFlags = Kvaser.Sdk.Can.CanFrameFlags;
using LinFrameFlags = Kvaser.Sdk.Lin.LinFrameFlags;

namespace CanKingService.Data;

public sealed class Frame
{
    /// <summary>
    /// Shared tracker used by every frame built without an explicit tracker, including all frames
    /// from the CanFrame and LinFrame constructors.
    /// </summary>
    public static readonly FrameDeltaTimeTracker LiveDeltaTimes = new();
   
    /// <summary>
    /// Free-form per-frame metadata, exported as protobuf properties; the LIN constructor fills
    /// these from MsgInfo.
    /// </summary>
    public ConcurrentDictionary<string, string> StringProperties { get; init; } = new();
    public ConcurrentDictionary<string, double> DoubleProperties { get; init; } = new();
    /// <summary>
    /// Text forms of signals, matched to DoubleSignalValues by qualified name; only entries whose
    /// key also exists there are exported.
    /// </summary>
    public ConcurrentDictionary<string, StringValue> StringSignalValues { get; init; } = new();
    public ConcurrentDictionary<string, DoubleValue> DoubleSignalValues { get; init; } = new();

    public Frame(string sourceId, string sourceName, int channelNumber, int id, byte[] data, int dataLength, int dlc,
        CanFrameFlags? canFrameFlags = null, LinFrameFlags? linFrameFlags = null, string? protocol = null, ulong timeUs = 0, FrameDeltaTimeTracker? deltaTimeTracker = null)
    {
        _deltaTimeTracker = deltaTimeTracker;
        _sourceId = sourceId;
        _sourceName = sourceName;
        ChannelNumber = channelNumber;
        Id = id;
        // Copies at most the shorter of dataLength and the array, so dataLength 8 over a 64-byte
        // buffer keeps 8 bytes, and zero or negative lengths give an empty payload.
        var copyLength = Math.Min(dataLength, data.Length);
        Data = copyLength > 0 ? data.AsSpan(0, copyLength).ToArray() : [];
        Dlc = dlc;
        CanFrameFlags = canFrameFlags;
        LinFrameFlags = linFrameFlags;
        TimeUs = timeUs;
        _protocol = protocol;
        
        // Runs last so the tracker sees a fully populated frame.
        UpdateDeltaTime();
    }

    public Frame(string sourceId, string sourceName, CanFrame canFrame)
    {
        _sourceId = sourceId;
        _sourceName = sourceName;
        ChannelNumber = canFrame.ChannelNumber;
        Id = canFrame.Id;
        Data = canFrame.DataLength > 0 ? canFrame.Data.AsSpan(0, canFrame.DataLength).ToArray() : [];
        Dlc = canFrame.Dlc;
        CanFrameFlags = canFrame.Flags;
        // Treats Time as seconds and truncates to whole microseconds, so 1.5 becomes 1_500_000.
        TimeUs = (ulong)(canFrame.Time * 1_000_000);
        UpdateDeltaTime();
    }

    public Frame(string sourceId, string sourceName, LinFrame linFrame)
    {
        _sourceId = sourceId;
        _sourceName = sourceName;
        ChannelNumber = linFrame.ChannelNumber;
        Id = linFrame.Id;
        Data = linFrame.DataLength > 0 ? linFrame.Data.AsSpan(0, linFrame.DataLength).ToArray() : [];
        // LIN has no separate length code, so the data length doubles as Dlc.
        Dlc = linFrame.DataLength;
        LinFrameFlags = linFrame.Flags;
        TimeUs = (ulong)(linFrame.Time * 1_000_000);

        if (linFrame.MsgInfo is not null)
        {
            DoubleProperties.TryAdd("LINMessageInfo.Bitrate", linFrame.MsgInfo.bitrate);
            DoubleProperties.TryAdd("LINMessageInfo.Checksum", linFrame.MsgInfo.checkSum);
            DoubleProperties.TryAdd("LINMessageInfo.FrameLength", linFrame.MsgInfo.frameLength);
            DoubleProperties.TryAdd("LINMessageInfo.IdPar", linFrame.MsgInfo.idPar);
            DoubleProperties.TryAdd("LINMessageInfo.SynchBreakLength", linFrame.MsgInfo.synchBreakLength);

            // Each value is followed by a space, so two byte times 10 and 20 give "10 20 " with a
            // trailing space, and an empty list gives "".
            var byteTimes = "";
            foreach (var bt  in linFrame.MsgInfo.byteTime)
            {
                byteTimes += bt + " ";
            }
            StringProperties.TryAdd("LINMessageInfo.ByteTimes", byteTimes);
            
            var synchEdgeTimes = "";
            foreach (var edgeTime  in linFrame.MsgInfo.synchEdgeTime)
            {
                synchEdgeTimes += edgeTime + " ";
            }
            StringProperties.TryAdd("LINMessageInfo.SynchEdgeTimes", synchEdgeTimes);
        }
        
        UpdateDeltaTime();
    }

    public string SourceId => _sourceId;

    public string SourceName => _sourceName;

    public int ChannelNumber { get; }

    public int Id { get; }

    public byte[] Data { get; }

    public int Dlc { get; }

    public CanFrameFlags? CanFrameFlags { get; }

    public LinFrameFlags? LinFrameFlags { get; }
    public ulong TimeUs { get; }
    public ulong? DeltaTimeUs { get; set; }
    public int? MuxValue { get; set; }
    /// <summary>
    /// Checked in order: any LIN flags give "LIN", CAN flags with FdFdf give "CAN FD", other CAN
    /// flags give "CAN", and otherwise the protocol string from the constructor or "None" is used.
    /// </summary>
    public string Protocol => LinFrameFlags.HasValue ? Protocols.LIN.ToString() : CanFrameFlags?.HasFlag(Kvaser.Sdk.Can.CanFrameFlags.FdFdf) ?? false ? Protocols.CAN_FD.ToString().Replace("_", " ") : CanFrameFlags is not null ? Protocols.CAN.ToString() : _protocol ?? Protocols.None.ToString();
    /// <summary>
    /// Null unless passed to the first constructor; UpdateDeltaTime then falls back to
    /// LiveDeltaTimes.
    /// </summary>
    readonly FrameDeltaTimeTracker? _deltaTimeTracker;
    readonly string _sourceId;
    readonly string _sourceName;
    readonly string? _protocol;
    string _messageName = string.Empty;
    string _matchedMessageQualifiedName = string.Empty;
    /// <summary>
    /// The name setters use Interlocked.Exchange so a reader on another thread sees either the old
    /// or the new string reference whole.
    /// </summary>
    public string MessageName { get => _messageName; set => Interlocked.Exchange(ref _messageName, value); }
    public string MatchedMessageQualifiedName { get => _matchedMessageQualifiedName; set => Interlocked.Exchange(ref _matchedMessageQualifiedName, value); }
    
    public bool StandardId => CanFrameFlags?.HasFlag(Kvaser.Sdk.Can.CanFrameFlags.Std) ?? false;
    public bool ExtendedId => CanFrameFlags?.HasFlag(Kvaser.Sdk.Can.CanFrameFlags.Ext) ?? false;
    /// <summary>
    /// True for the CAN error flag or any of four LIN error flags; ToProtobufFrame sends such
    /// frames with id -1.
    /// </summary>
    public bool ErrorFrame => (CanFrameFlags?.HasFlag(Kvaser.Sdk.Can.CanFrameFlags.ErrorFrame) ?? false)
                              || (LinFrameFlags?.HasFlag(Kvaser.Sdk.Lin.LinFrameFlags.ChecksumError) ?? false)
                              || (LinFrameFlags?.HasFlag(Kvaser.Sdk.Lin.LinFrameFlags.NoData) ?? false)
                              || (LinFrameFlags?.HasFlag(Kvaser.Sdk.Lin.LinFrameFlags.SynchError) ?? false)
                              || (LinFrameFlags?.HasFlag(Kvaser.Sdk.Lin.LinFrameFlags.BitError) ?? false);
    /// <summary>
    /// Local and remote transmit acknowledgements both count as transmitted for CAN.
    /// </summary>
    public bool Tx => (CanFrameFlags?.HasFlag(Kvaser.Sdk.Can.CanFrameFlags.TxAck) ?? false)
                      || (CanFrameFlags?.HasFlag(Kvaser.Sdk.Can.CanFrameFlags.LocalTxAck) ?? false)
                      || (LinFrameFlags?.HasFlag(Kvaser.Sdk.Lin.LinFrameFlags.Tx) ?? false);
    public bool Overrun => (CanFrameFlags?.HasFlag(Kvaser.Sdk.Can.CanFrameFlags.ErrHwOverrun) ?? false)
                           || (CanFrameFlags?.HasFlag(Kvaser.Sdk.Can.CanFrameFlags.ErrSwOverrun) ?? false);
    
    public CanFrameProtobuf ToProtobufFrame(string streamId, bool skipSignalValues = false)
    {
        // HashCode comes from the overridden GetHashCode, so frames with equal source, id, time,
        // direction and flags carry the same value.
        var proto = new CanFrameProtobuf() { Id = ErrorFrame ? -1 : Id, MessageName = MessageName, StreamId = streamId, SourceId = SourceId, SourceName = SourceName, TimeUs = TimeUs, Protocol = Protocol, FixedPosIdentifier = CalculateFixedModeSortableKey(Id, CanFrameFlags, LinFrameFlags, MuxValue, Tx, SourceId), Tx = Tx, Dlc = Dlc, HashCode = this.GetHashCode() };
        
        // Optional protobuf fields are set only when a value exists, so the receiver can tell
        // absence from zero through the Has properties.
        if (DeltaTimeUs is not null)
            proto.DeltaTimeUs = DeltaTimeUs.Value;
        if (MuxValue is not null)
            proto.MuxValue = MuxValue.Value;
        if (!string.IsNullOrEmpty(MatchedMessageQualifiedName))
            proto.MatchedMessageQualifiedName = MatchedMessageQualifiedName;
        
        for (var i = 0; i < Data.Length; i++)
            proto.Data.Add((uint)Data[i]);

        // When both flag sets are present, only the CAN flags are exported, and Protocol would
        // still report LIN.
        if (CanFrameFlags is not null)
        {
            proto.CanFrameFlags = new CanFrameFlagsProtobuf();
            // Every non-None enum member is tested with HasFlag and cast by number to the protobuf
            // enum, so both enums must share numeric values.
            foreach (var flag in Enum.GetValues<Kvaser.Sdk.Can.CanFrameFlags>().Where(f => f != Kvaser.Sdk.Can.CanFrameFlags.None))
            {
                if (CanFrameFlags is not null &&  CanFrameFlags.Value.HasFlag(flag))
                    proto.CanFrameFlags.Flags.Add((CanFrameFlag)flag);
            }
        }
        else if (LinFrameFlags is not null)
        {
            proto.LinFrameFlags = new LinFrameFlagsProtobuf();
            foreach (var flag in Enum.GetValues<Kvaser.Sdk.Lin.LinFrameFlags>().Where(f => f != Kvaser.Sdk.Lin.LinFrameFlags.None))
            {
                if (LinFrameFlags is not null && LinFrameFlags.Value.HasFlag(flag))
                    proto.LinFrameFlags.Flags.Add((LinFrameFlag)flag);
            }
        }
        
        // String properties go in first and double properties second into one map, so a key must
        // not appear in both dictionaries, because the map's Add rejects duplicate keys.
        foreach (var prop in StringProperties)
            proto.Properties.Add(prop.Key, new() { StringValue = prop.Value} );
        
        foreach (var prop in DoubleProperties)
            proto.Properties.Add(prop.Key, new() { DoubleValue = prop.Value} );

        // Signals are driven by DoubleSignalValues, so a signal present only in StringSignalValues
        // is never sent.
        if (!skipSignalValues)
        {
            foreach (var prop in DoubleSignalValues)
            {
                var signalValue = new SignalValue() { QualifiedName = prop.Key, Name = prop.Value.Name, Unit = prop.Value.Unit, DoubleValue = prop.Value.Value };
                if (StringSignalValues.TryGetValue(prop.Key, out var stringValue))
                    signalValue.StringValue = stringValue.Value;
                if (prop.Value.Decimals is not null)
                    signalValue.Decimals = prop.Value.Decimals.Value;
                proto.SignalValues.Add(signalValue);
            }
        }

        return proto;
    }

    /// <summary>
    /// Returns a CAN log record when CAN flags exist or alwaysAsCanMsg is set, a LIN record when
    /// only LIN flags exist, and null for a frame with neither.
    /// </summary>
    public LogMsg? ToLogMsg(int channel, bool alwaysAsCanMsg = false)
    {
        if (CanFrameFlags != null || alwaysAsCanMsg)
        {
            // Timestamp is microseconds times 1000, so 2500 becomes 2_500_000; dlc is the payload
            // byte count, not the stored Dlc.
            var canMsg = new LogCanMsg { id = Id, timeStamp = (long)TimeUs * 1000, channel = channel, dlc = Data.Length, flags = (int)(CanFrameFlags ?? 0) };
            // Ensures a LIN frame forced into a CAN record, or one acknowledged only locally,
            // still carries TxAck.
            if (Tx)
                canMsg.flags |= (int)Kvaser.Sdk.Can.CanFrameFlags.TxAck;
            // Assumes the record's data array holds at least Data.Length bytes.
            if (Data.Length != 0)
                Array.Copy(Data, 0, canMsg.data, 0, Data.Length);
            return canMsg;
        }
        
        if (LinFrameFlags != null)
        {
            var linMsg = new LogLinMsg { id = Id, timeStamp = (long)TimeUs * 1000, channel = channel, dlc = Data.Length, flags = (int)LinFrameFlags };
            if (Data.Length != 0)
                Array.Copy(Data, 0, linMsg.data, 0, Data.Length);
            return linMsg;
        }

        return null;
    }
    
    public override int GetHashCode()
    {
        return HashCode.Combine(SourceId, Id, TimeUs, Tx, CanFrameFlags, LinFrameFlags);
    }

    /// <summary>
    /// Can be called again after construction to resubmit this frame to the same tracker.
    /// </summary>
    public void UpdateDeltaTime()
    {
        (_deltaTimeTracker ?? LiveDeltaTimes).Update(this);
    }

    public string CalculateFixedModeSortableKey()
    {
        return CalculateFixedModeSortableKey(Id, CanFrameFlags, LinFrameFlags, MuxValue, Tx, SourceId);
    }

    /// <summary>
    /// Joins fixed-width fields so keys compare field by field: id, CAN flags, LIN flags and mux as
    /// 8 hex digits, then a direction character and the source id without dashes.
    /// </summary>
    public static string CalculateFixedModeSortableKey(int id, CanFrameFlags? canFrameFlags, LinFrameFlags? linFrameFlags, int? muxValue, bool? tx, string sourceId)
    {
        var canFlags = -1;
        // Direction and error-state bits are masked off so the same message keeps one key whether
        // sent or received; a missing flag set or mux becomes -1, printed as "ffffffff".
        if (canFrameFlags is not null)
            canFlags = (int)canFrameFlags & ~(int)(Kvaser.Sdk.Can.CanFrameFlags.TxAck | Kvaser.Sdk.Can.CanFrameFlags.LocalTxAck | Kvaser.Sdk.Can.CanFrameFlags.FdEsi);
        var linFlags = -1;
        if (linFrameFlags is not null)
            linFlags = (int)linFrameFlags & ~(int)Kvaser.Sdk.Lin.LinFrameFlags.Tx;
        var mux = muxValue ?? -1;
        // Null tx maps to 'f', true to '1', false to '0'.
        var txValue = tx is null ? 'f' : tx.Value ? '1' : '0';
        return $"{id:x8}{canFlags:x8}{linFlags:x8}{mux:x8}{txValue:x1}{sourceId.Replace("-", "")}";
    }

    /// <summary>
    /// Keys by decoded message name instead of raw id and flags; the name goes after a '|'
    /// separator, at the end, because its length varies.
    /// </summary>
    public static string CalculateMessageIdentityKey(string messageQualifiedName, int? muxValue, bool? tx, string sourceId)
    {
        var mux = muxValue ?? -1;
        var txValue = tx is null ? 'f' : tx.Value ? '1' : '0';
        return $"{mux:x8}{txValue:x1}{sourceId.Replace("-", "")}|{messageQualifiedName}";
    }

    /// <summary>
    /// Prefers the message identity key once a message has been matched and falls back to the
    /// raw-frame key; it uses the muxValue argument, not MuxValue, so the default null always keys
    /// as -1.
    /// </summary>
    public string CalculateEnvelopeCacheKey(int? muxValue = null)
    {
        if (!string.IsNullOrEmpty(MatchedMessageQualifiedName))
            return CalculateMessageIdentityKey(MatchedMessageQualifiedName, muxValue, Tx, SourceId);
        return CalculateFixedModeSortableKey(Id, CanFrameFlags, LinFrameFlags, muxValue, Tx, SourceId);
    }
}

public static class FrameExtensions
{
    public static Frame ToServiceFrame(this CanFrameProtobuf frame, string sourceId, string sourceName)
    {
        // A missing flag message stays null, which keeps Protocol and ErrorFrame consistent with
        // the sender.
        CanFrameFlags? canFrameFlags = frame.CanFrameFlags is null ? null : frame.CanFrameFlags.ToServiceFlags();
        LinFrameFlags? linFrameFlags = frame.LinFrameFlags is null ? null :  frame.LinFrameFlags.ToServiceFlags();
        var data = frame.Data.Select(d => (byte)d).ToArray();
        // Dlc is the position of the payload length in ValidCanFdDataLengths, or -1 when that
        // length is not listed.
        var dlc = Array.IndexOf(CanFrame.ValidCanFdDataLengths, data.Length);
        // A CAN XL frame (Xlf set) instead takes the data length minus one, which overrides
        // the table lookup.
        if (canFrameFlags != null && (canFrameFlags.Value.HasFlag(CanFrameFlags.XlXlf)) == true)
            dlc = data.Length - 1;
        // Channel becomes -1 because the protobuf form carries none, and an error frame's id of -1
        // turns into 0, so the true id is not recovered.
        var serviceFrame = new Frame(sourceId, sourceName, -1, frame.Id == -1 ? 0 : frame.Id, data, data.Length, dlc, canFrameFlags, linFrameFlags, frame.HasProtocol ? frame.Protocol : null, frame.TimeUs) { MessageName = frame.MessageName, MatchedMessageQualifiedName = frame.HasMatchedMessageQualifiedName ? frame.MatchedMessageQualifiedName : string.Empty  };
        // Assigned after construction, so it replaces any value set by the tracker during the
        // constructor's UpdateDeltaTime call.
        serviceFrame.DeltaTimeUs = frame.HasDeltaTimeUs ? frame.DeltaTimeUs : null;
        serviceFrame.MuxValue = frame.HasMuxValue ? frame.MuxValue : null;

        foreach (var prop in frame.Properties)
        {
            // Property values with neither a string nor a double set are dropped silently.
            switch (prop.Value.ValueCase)
            {
                case FramePropertyValue.ValueOneofCase.StringValue: 
                    serviceFrame.StringProperties[prop.Key] = prop.Value.StringValue;
                    break;
                case FramePropertyValue.ValueOneofCase.DoubleValue: 
                    serviceFrame.DoubleProperties[prop.Key] = prop.Value.DoubleValue;
                    break;
            }
        }

        foreach (var signal in frame.SignalValues)
        {
            serviceFrame.DoubleSignalValues[signal.QualifiedName] = new DoubleValue(signal.Name, signal.Unit, signal.DoubleValue) { Decimals = signal.HasDecimals ? signal.Decimals : null };
            if (signal.HasStringValue)
            {
                // A text form is stored only when the sender set one, matching how ToProtobufFrame
                // attaches it.
                serviceFrame.StringSignalValues[signal.QualifiedName] = new StringValue(signal.Name, signal.Unit, signal.StringValue ?? string.Empty);
            }
        }
        return serviceFrame;
    }

    /// <summary>
    /// ORs each listed flag by number into one value, reversing ToProtobufFrame's split; an empty
    /// list gives zero.
    /// </summary>
    public static CanFrameFlags ToServiceFlags(this CanFrameFlagsProtobuf thisFlags)
    {
        var flags = (CanFrameFlags)0;
                    
        foreach (var flag in thisFlags.Flags)
        {
            flags |= (CanFrameFlags)flag;
        }
        return flags;
    }
    
    /// <summary>
    /// Same numeric OR for LIN flags, so repeated entries have no extra effect.
    /// </summary>
    public static LinFrameFlags ToServiceFlags(this LinFrameFlagsProtobuf thisFlags)
    {
        var flags = (LinFrameFlags)0;
                    
        foreach (var flag in thisFlags.Flags)
        {
            flags |= (LinFrameFlags)flag;
        }
        return flags;
    }
}
