/*
 * Maps between database message definitions, CAN frames and their protobuf forms: it decodes a
 * frame's payload into physical and enum signal values, encodes requested values back into a
 * payload, and converts a whole message collection to and from frame definitions. Both decode
 * paths share one cached plan per message, which puts the multiplexor first and the other signals
 * in start-bit order. The multiplexor value is read before any multiplexed signal, because it
 * decides which of them are decoded. Display precision comes from each signal's factor and offset
 * and is attached to every decoded or converted value.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using CanKingService.Data;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Signal;
using Kvaser.KvadbLib;
using Kvaser.Sdk.Database;
using Frame = CanKingService.Data.Frame;

namespace CanKingService.Misc
{
    public static class DatabaseExtensions
    {
        /// <summary>
        /// Precomputed decode order for one message, so repeated decodes skip the signal filtering,
        /// sorting and precision work.
        /// </summary>
        private sealed class MessageDecodePlan
        {
            /// <summary>
            /// Signal count of the message when the plan was built; a different live count makes
            /// GetDecodePlan rebuild the plan.
            /// </summary>
            public required int SignalCount { get; init; }
            public required PlannedSignal? Multiplexor { get; init; }
            /// <summary>
            /// Non-multiplexor signals sorted by start bit, each paired with its display decimals.
            /// </summary>
            public required PlannedSignal[] Signals { get; init; }
        }

        private readonly record struct PlannedSignal(Signal Signal, int? Decimals);

        // Per-corpus caches, share the same lifecycle as the parsed Message instances:
        // when a MessageCollection becomes unreachable, both the Message and its plan are collected.
        private static readonly ConditionalWeakTable<Message, MessageDecodePlan> DecodePlans = new ConditionalWeakTable<Message, MessageDecodePlan>();

        /// <summary>
        /// Upper bound on the decimals reported for a signal, whatever its factor and offset
        /// produce.
        /// </summary>
        internal const int MaxSignalValueDecimals = 9;

        /// <summary>
        /// Gives the larger of the decimal counts of factor and offset, capped at nine. For
        /// example, factor 0.25 (two decimals) and offset 0.5 (one) give 2, and factor 1 with
        /// offset 0 gives 0.
        /// </summary>
        internal static int? GetValueDecimals(this Signal signal)
        {
            // Floating-point signals have no discrete decimal resolution.
            if (signal.DataType is Kvadblib.SignalType.FLOAT or Kvadblib.SignalType.DOUBLE)
            {
                return null;
            }

            int decimals = Math.Max(GetDecimalCount(signal.Factor), GetDecimalCount(signal.Offset));
            return Math.Min(decimals, MaxSignalValueDecimals);
        }

        private static int GetDecimalCount(double value)
        {
            double absoluteValue = Math.Abs(value);
            // NaN, infinities, zero and magnitudes of 1e15 or more count as zero decimals and are
            // never converted to decimal.
            if (!double.IsFinite(absoluteValue) || absoluteValue == 0 || absoluteValue >= 1e15)
            {
                return 0;
            }

            // Bits 16 to 23 of the fourth element of decimal.GetBits hold the scale, meaning the
            // digits after the point: 0.25 has scale 2.
            return (decimal.GetBits((decimal)absoluteValue)[3] >> 16) & 0xff;
        }

        /// <summary>
        /// Caches plans per Message instance in a weak table, so a plan is dropped together with
        /// its message and never outlives it.
        /// </summary>
        private static MessageDecodePlan GetDecodePlan(Message message)
        {
            // Re-plan when the message's signal count no longer matches the cached plan.
            if (DecodePlans.TryGetValue(message, out var cached) && cached.SignalCount == message.Signals.Count)
            {
                return cached;
            }

            // When several signals are flagged as multiplexor, only the first becomes the plan's
            // multiplexor, and none of them goes into Signals.
            Signal? multiplexor = message.Signals.FirstOrDefault(s => s.IsMultiplexor);
            var plan = new MessageDecodePlan
            {
                SignalCount = message.Signals.Count,
                Multiplexor = multiplexor != null ? new PlannedSignal(multiplexor, multiplexor.GetValueDecimals()) : null,
                Signals = message.Signals
                    .Where(s => !s.IsMultiplexor)
                    .OrderBy(s => s.Startbit)
                    .Select(s => new PlannedSignal(s, s.GetValueDecimals()))
                    .ToArray(),
            };
            // AddOrUpdate, not Add, because a stale plan for the same message may already be
            // stored.
            DecodePlans.AddOrUpdate(message, plan);

            return plan;
        }

        /// <summary>
        /// Signals that are not multiplexed are never excluded. A multiplexed signal is kept only
        /// when the multiplexor decoded and its value equals the signal's Mux: with mux value 3, a
        /// signal whose Mux is 2 is skipped, and with no mux value every multiplexed signal is
        /// skipped.
        /// </summary>
        private static bool IsExcludedByMux(Signal signal, double? muxSignalValue)
        {
            if (!signal.IsMultiplexed)
            {
                return false;
            }

            return muxSignalValue == null || muxSignalValue != signal.Mux;
        }

        /// <summary>
        /// Builds the protobuf value from a raw double and an optional enum label. Precision is
        /// computed from the signal here rather than taken from a cached plan.
        /// </summary>
        internal static SignalValue ToProtobufSignalValue(this Signal signal, double doubleValue, string? stringValue)
        {
            var result = new SignalValue
            {
                Name = signal.Name,
                QualifiedName = signal.QualifiedName,
                Unit = signal.Unit,
                DoubleValue = doubleValue
            };

            // A blank label leaves StringValue unset rather than sending an empty string.
            if (!string.IsNullOrWhiteSpace(stringValue))
            {
                result.StringValue = stringValue;
            }

            int? decimals = GetValueDecimals(signal);
            // Float and double signals yield no decimals, so the field stays unset for them.
            if (decimals.HasValue)
            {
                result.Decimals = decimals.Value;
            }

            return result;
        }

        internal static Frame DecodeSignalValues(this MessageCollection? messages, Frame message, bool usePgnLookup)
        {
            return DecodeSignalValues(messages, message, usePgnLookup, out _);
        }

        /// <summary>
        /// Fills in the frame passed in and returns that same object. A frame that already has a
        /// MessageName counts as decoded, and like a missing database it comes back untouched with
        /// an empty matched name.
        /// </summary>
        internal static Frame DecodeSignalValues(this MessageCollection? messages, Frame message, bool usePgnLookup, out string matchedMessageQualifiedName)
        {
            matchedMessageQualifiedName = string.Empty;
            if (messages == null || !string.IsNullOrWhiteSpace(message.MessageName))
            {
                return message;
            }

            // Looks up by id and frame flags first, with a null flag value treated as 0. Only when
            // that fails, and the caller allows it, is the id tried as a PGN.
            if (!messages.TryGetMessageById(message.Id, message.CanFrameFlags ?? 0, out var msgDef) &&
                !(usePgnLookup && messages.TryGetMessageByPgn(message.Id, out msgDef)))
            {
                return message;
            }

            message.MessageName = msgDef.Name;
            matchedMessageQualifiedName = msgDef.QualifiedName;
            message.MatchedMessageQualifiedName = msgDef.QualifiedName;

            MessageDecodePlan plan = GetDecodePlan(msgDef);
            ReadOnlySpan<byte> payload = message.Data.AsSpan();
            // The frame's full data length is passed on, so signals that lie beyond the payload
            // fail to decode and are left out.
            int dataLength = message.Data.Length;

            // The multiplexor is evaluated first so that muxed signals can be gated on
            // its decoded value. When the multiplexor itself cannot be decoded the
            // muxed signals are skipped.
            double? muxSignalValue = null;
            PlannedSignal? multiplexor = plan.Multiplexor;
            if (multiplexor.HasValue &&
                multiplexor.Value.Signal.TryGetSignalValuePhys(payload, dataLength, out double muxValue))
            {
                muxSignalValue = muxValue;
                Store(message, multiplexor.Value, muxValue, payload, dataLength);
            }

            // Each multiplexed signal is gated on the mux value decoded above. Signals that fail
            // to decode are left out silently rather than stored as zero.
            foreach (PlannedSignal planned in plan.Signals)
            {
                if (IsExcludedByMux(planned.Signal, muxSignalValue))
                {
                    continue;
                }

                if (planned.Signal.TryGetSignalValuePhys(payload, dataLength, out double physValue))
                {
                    Store(message, planned, physValue, payload, dataLength);
                }
            }

            if (muxSignalValue != null)
            {
                // Casting to int drops any fractional part of the multiplexor's physical value.
                message.MuxValue = (int)muxSignalValue.Value;
            }

            return message;
        }

        /// <summary>
        /// Writes one decoded signal into the frame's dictionaries, keyed by qualified name, so a
        /// later signal with the same qualified name replaces an earlier one. The string entry is
        /// added only when an enum label exists and is not blank.
        /// </summary>
        private static void Store(Frame frame, PlannedSignal planned, double doubleValue, ReadOnlySpan<byte> data, int dataLength)
        {
            Signal signal = planned.Signal;
            frame.DoubleSignalValues[signal.QualifiedName] = new DoubleValue(signal.Name, signal.Unit, doubleValue)
            {
                IsMultiplexed = signal.IsMultiplexed,
                Decimals = planned.Decimals
            };
            if (signal.TryGetSignalValueEnum(data, dataLength, out string? stringValue) && !string.IsNullOrWhiteSpace(stringValue))
            {
                frame.StringSignalValues[signal.QualifiedName] = new StringValue(signal.Name, signal.Unit, stringValue);
            }
        }

        /// <summary>
        /// Same multiplexing rules as the frame overload, but it returns the values in a list
        /// instead of changing a frame. The multiplexor, when decoded, comes first, and the other
        /// signals follow in start-bit order. muxSignalValue is null when there is no multiplexor
        /// or it fails to decode.
        /// </summary>
        internal static IList<(Signal Signal, double DoubleValue, string? StringValue)> DecodeSignalValues(this Message message, ReadOnlySpan<byte> data, int dataLength, out double? muxSignalValue)
        {
            var result = new List<(Signal Signal, double DoubleValue, string? StringValue)>();
            MessageDecodePlan plan = GetDecodePlan(message);

            muxSignalValue = null;
            PlannedSignal? multiplexor = plan.Multiplexor;
            if (multiplexor.HasValue &&
                multiplexor.Value.Signal.TryGetSignalValuePhys(data, dataLength, out double muxValue))
            {
                muxSignalValue = muxValue;
                result.Add(multiplexor.Value.Signal.TryGetSignalValueEnum(data, dataLength, out string? stringValue)
                    ? (multiplexor.Value.Signal, muxValue, stringValue)
                    : (multiplexor.Value.Signal, muxValue, null));
            }

            foreach (PlannedSignal planned in plan.Signals)
            {
                Signal signal = planned.Signal;
                if (IsExcludedByMux(signal, muxSignalValue))
                {
                    continue;
                }

                if (signal.TryGetSignalValuePhys(data, dataLength, out double physValue))
                {
                    result.Add(signal.TryGetSignalValueEnum(data, dataLength, out string? stringValue)
                        ? (signal, physValue, stringValue)
                        : (signal, physValue, null));
                }
            }

            return result;
        }

        /// <summary>
        /// Writes each requested value into data in place, in input order, so a later signal whose
        /// bits overlap an earlier one overwrites it. It returns one tuple per input with the value
        /// actually encoded, or a fallback when writing fails.
        /// </summary>
        internal static IList<(Signal Signal, double DoubleValue, string? StringValue)> EncodeSignalValues(this IEnumerable<(Signal Signal, double DoubleValue, string? StringValue)> signalValues, byte[] data, int dataLength)
        {
            var result = new List<(Signal Signal, double DoubleValue, string? StringValue)>();
            // Holds the physical value reported by TrySetSignalValuePhys, which is what gets
            // returned instead of the requested value.
            double actualPhys = 0;
            foreach ((Signal signal, double doubleValue, string? stringValue) in signalValues)
            {
                double? physToWrite = null;
                // A non-blank label takes priority over the number; a blank label writes
                // doubleValue as given.
                if (!string.IsNullOrWhiteSpace(stringValue))
                {
                    // A phys value that round-trips to exactly the requested enum label wins.
                    if (signal.EnumValues.TryGetValue((int)doubleValue, out string? knownEnumValue) &&
                        stringValue == knownEnumValue)
                    {
                        physToWrite = doubleValue;
                    }
                    else
                    {
                        // When no entry has this label, FirstOrDefault yields a pair with a null
                        // Value, which cannot equal a non-blank label. physToWrite then stays
                        // null, and the signal falls to the read-back branch.
                        KeyValuePair<int, string> matchingEnumEntry = signal.EnumValues
                            .FirstOrDefault(x => x.Value == stringValue);
                        if (matchingEnumEntry.Value == stringValue)
                        {
                            physToWrite = matchingEnumEntry.Key;
                        }
                    }
                }
                else
                {
                    physToWrite = doubleValue;
                }

                if (physToWrite.HasValue && signal.TrySetSignalValuePhys(data, dataLength, physToWrite.Value, out actualPhys))
                {
                    result.Add(signal.TryGetSignalValueEnum(data, dataLength, out string? actualStr)
                        ? (signal, actualPhys, actualStr)
                        : (signal, actualPhys, null));
                }
                // Attempt to just read the current value if it exists (maybe it was preloaded)
                else if (signal.TryGetSignalValuePhys(data, dataLength, out double existingPhys))
                {
                    result.Add(signal.TryGetSignalValueEnum(data, dataLength, out string? existingStr)
                        ? (signal, existingPhys, existingStr)
                        : (signal, existingPhys, null));
                }
                else
                {
                    // When nothing could be written or read, the caller's request is echoed back
                    // unchanged.
                    result.Add((signal, doubleValue, stringValue));
                }
            }
            return result;
        }

        /// <summary>
        /// Converts every message to its protobuf definition and tags each one with the same source
        /// identifiers; a null collection gives an empty result.
        /// </summary>
        internal static FrameDefinitions ToFrameDefinitions(this MessageCollection? messages, params string[] sourceIdentifiers)
        {
            if (messages == null)
            {
                return new FrameDefinitions();
            }

            var result = new FrameDefinitions();
            foreach (Message message in messages)
            {
                var frameDefinition = new FrameDefinition
                {
                    Id = message.Id,
                    MessageName = message.Name,
                    MessageQualifiedName = message.QualifiedName,
                    DataLength = message.DataLength,
                    CanFrameFlags = new CanFrameFlags()
                };
                frameDefinition.SourceIdentifiers.AddRange(sourceIdentifiers);
                // Each SDK flag bit set in message.CanFlags is added to the definition, converted
                // to the protobuf flag by its numeric value.
                foreach (var flag in Enum.GetValues<Kvaser.Sdk.Can.CanFrameFlags>())
                {
                    // Zero is the None value, which has no bit of its own; testing it
                    // with & would never match anyway.
                    if (flag == Kvaser.Sdk.Can.CanFrameFlags.None)
                    {
                        continue; // Skip None as it is not a flag visible on the frame but set by default.
                    }

                    if ((message.CanFlags & (int)flag) != 0)
                    {
                        frameDefinition.CanFrameFlags.Flags.Add((CanFrameFlag)flag);
                    }
                }

                // Signals are emitted in start-bit order, the same order the decode plan uses.
                foreach (var signal in message.Signals.OrderBy(s => s.Startbit))
                {
                    var signalDefinition = new SignalDefinition
                    {
                        Name = signal.Name,
                        QualifiedName = signal.QualifiedName,
                        Comment = signal.Comment,
                        Encoding = (SignalEncoding)signal.Encoding,
                        DataType = signal.DataType switch
                        {
                            Kvadblib.SignalType.SIGNED => SignalType.Signed,
                            Kvadblib.SignalType.UNSIGNED => SignalType.Unsigned,
                            _ => SignalType.Floating,
                        },
                        Startbit = signal.Startbit,
                        Length = signal.Length,
                        Unit = signal.Unit,
                        Offset = signal.Offset,
                        Factor = signal.Factor,
                        MinValue = signal.Minimum,
                        MaxValue = signal.Maximum,
                        IsMultiplexed = signal.IsMultiplexed,
                        IsMultiplexor = signal.IsMultiplexor
                    };
                    signalDefinition.EnumValues.Add(signal.EnumValues);
                    if (signal.IsMultiplexed)
                    {
                        // MultiplexValue is set only for multiplexed signals, so on the way back
                        // HasMultiplexValue shows whether it was given.
                        signalDefinition.MultiplexValue = signal.Mux;
                    }
                    frameDefinition.Signals.Add(signalDefinition);
                }

                result.Items.Add(frameDefinition);
            }
            return result;
        }

        /// <summary>
        /// Rebuilds a message collection from definitions. Every message is created as a standard
        /// CAN message with flags OR-ed back from the listed flags; null input gives an empty
        /// collection.
        /// </summary>
        internal static MessageCollection ToMessageCollection(this FrameDefinitions frameDefinitions)
        {
            var result = new MessageCollection();
            if (frameDefinitions == null)
            {
                return result;
            }

            foreach (FrameDefinition frameDefinition in frameDefinitions.Items)
            {
                int canFlags = 0;
                foreach (var flag in Enum.GetValues<CanFrameFlag>())
                {
                    if (flag == CanFrameFlag.None)
                    {
                        continue; // Skip None as it is not a flag visible on the frame but set by default.
                    }

                    if (frameDefinition.CanFrameFlags.Flags.Contains(flag))
                    {
                        canFlags |= (int)flag;
                    }
                }

                // These are new Message instances, so no decode plan cached for a previous
                // collection is reused for them.
                var message = new Message(frameDefinition.Id, frameDefinition.MessageName, frameDefinition.MessageQualifiedName, frameDefinition.DataLength, Kvadblib.MESSAGE.STANDARD, canFlags, DatabaseType.CAN);
                foreach (var signalDefinition in frameDefinition.Signals)
                {
                    // Floating signals become DOUBLE when 64 bits long and FLOAT otherwise. The
                    // mux argument is -2 for a multiplexor, the multiplex value for a multiplexed
                    // signal that has one, and -1 in every other case.
                    var signal = new Signal(
                        signalDefinition.Name,
                        signalDefinition.QualifiedName,
                        signalDefinition.Comment,
                        (Kvadblib.SignalEncoding)signalDefinition.Encoding,
                        signalDefinition.DataType switch
                        {
                            SignalType.Signed => Kvadblib.SignalType.SIGNED,
                            SignalType.Unsigned => Kvadblib.SignalType.UNSIGNED,
                            _ => signalDefinition.Length == 64 ? Kvadblib.SignalType.DOUBLE : Kvadblib.SignalType.FLOAT,
                        },
                        signalDefinition.Startbit,
                        signalDefinition.Length,
                        signalDefinition.Unit,
                        signalDefinition.IsMultiplexor ? -2 : (signalDefinition.IsMultiplexed && signalDefinition.HasMultiplexValue ? signalDefinition.MultiplexValue : -1),
                        signalDefinition.Factor,
                        signalDefinition.Offset,
                        signalDefinition.MinValue,
                        signalDefinition.MaxValue,
                        signalDefinition.EnumValues.ToDictionary(ev => ev.Key, ev => ev.Value));
                    message.Signals.Add(signal);
                }

                result.Add(message);
            }

            return result;
        }
    }
}
