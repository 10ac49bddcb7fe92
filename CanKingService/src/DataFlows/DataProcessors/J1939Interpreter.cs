/*
 * Adds J1939 fields to frames with extended identifiers. It reads bit fields of the 29-bit
 * identifier and stores them as frame properties, and frames with standard identifiers pass
 * through unchanged. The frame is changed in place and returned.
 */
using CanKingService.Data;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
using System.Diagnostics.CodeAnalysis;


namespace CanKingService.DataFlows.DataProcessors;


[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Follow J1939 naming conventions - not csharp naming rules")]
internal sealed class J1939Interpreter : IProtocolInterpreter
{
    private readonly MeasurementManager _measurementManager;
    private readonly J1939InterpreterSettings _j1939InterpreterSettings;


    /// <summary>
    /// These keys are the ones written in ParseFrame, and FramePropertyNames lists them under
    /// "J1939 Interpreter".
    /// </summary>
    private static readonly string[] framePropertyNames = ["J1939.PGN", "J1939.Source",
                                                           "J1939.Destination", "J1939.Priority"];


    public J1939Interpreter(MeasurementManager measurementManager, J1939InterpreterSettings settings)
    {
        _measurementManager = measurementManager;
        _j1939InterpreterSettings = settings;
    }


    public IDictionary<string, string[]> FramePropertyNames => new Dictionary<string, string[]> { { "J1939 Interpreter", framePropertyNames } };


    public Frame? ParseFrame(Frame message)
    {
        // Only extended identifiers carry the J1939 fields.
        if (message.ExtendedId)
        {
            int sourceAddress = message.Id & 0xFF; // J1939/21, Section 5.1.1.
            int pduFormat = (message.Id >> 16) & 0xFF; // J1939/21, Section 5.1.2.1
            int destinationAddress = (message.Id >> 8) & 0xFF; // J1939/21, Section 5.1.5.
            int priority = (message.Id >> 26) & 0b111; // J1939/21, Section 5.1.3.
            // The mask drops the destination byte for PDU1. Example: Id 0x18EA2100 has format 0xEA
            // (234), so PGN = 0xEA00, destination 0x21 and priority 6. Id 0x18FEF100 has format
            // 0xFE, so PGN = 0xFEF1.
            int parameterGroupNumber = (message.Id >> 8) & (pduFormat < 240 ? 0x3FF00 : 0x3FFFF); // J1939/21, Section 5.1.9.


            // J1939/21, Section 5.1.2.1.
            // PDU1 format
            if (pduFormat < 240)
            {
                // TryAdd keeps any value a frame already has under a key, so these properties are
                // never overwritten.
                message.DoubleProperties.TryAdd("J1939.Destination", destinationAddress);
            }
            // PDU2 format messages are always sent to all (global) destinations.
            else
            {
                // A text value marks the broadcast case, stored under the same key as the numeric
                // destination.
                message.StringProperties.TryAdd("J1939.Destination", _measurementManager.StringsService["InterpreterJ1939All"]);
            }


            message.DoubleProperties.TryAdd("J1939.PGN", parameterGroupNumber);
            message.DoubleProperties.TryAdd("J1939.Source", sourceAddress);
            message.DoubleProperties.TryAdd("J1939.Priority", priority);


            return message;
        }


        // Frames with standard identifiers are returned unchanged.
        return message;
    }


    /// <summary>
    /// Returns a list with descriptive strings.
    /// </summary>
    public IList<string> UpdateDescription()
    {
        return ["J1939 Interpreter"];
    }
}
