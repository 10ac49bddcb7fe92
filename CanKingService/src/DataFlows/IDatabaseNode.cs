using Kvaser.CanKing.Protos.Frame;
using System.Diagnostics.CodeAnalysis;

namespace CanKingService.DataFlows;

/// <summary>
/// Interface for nodes that use the DBC parser.
/// </summary>
public interface IDatabaseNode
{
    /// <summary>
    /// Gets the current database as protos.
    /// </summary>
    FrameDefinitions FrameDefinitions { get; }

    /// <summary>
    /// Gets the database files currently in use.
    /// </summary>
    IEnumerable<string> DatabaseFiles { get; }

    /// <summary>
    /// Tries to parse signal values from a frame.
    /// </summary>
    /// <param name="qualifiedMessageName">The message name must already be qualified.</param>
    /// <param name="data">Frame data.</param>
    /// <param name="dataLength">Frame data length.</param>
    /// <param name="values">Gets the parsed values.</param>
    /// <returns>True if information was found, otherwise false.</returns>
    bool TryGetSignalValues(string qualifiedMessageName, byte[] data, int dataLength, [MaybeNullWhen(false)] out IList<SignalValue> values);

    /// <summary>
    /// Trys to set the data while inserting signals with new values.
    /// </summary>
    /// <param name="qualifiedMessageName">The message name must already be qualified.</param>
    /// <param name="data">Frame data.</param>
    /// <param name="dataLength">Frame data length.</param>
    /// <param name="values">Signal values to be inserted with ordinal numbers as key.</param>
    /// <param name="newValues">Gets the new values.</param>
    /// <returns>True configuration exists and if raw values are within limits false otherwise.</returns>
    bool TrySetSignalValues(string qualifiedMessageName, byte[] data, int dataLength, IEnumerable<SignalValue> values, [MaybeNullWhen(false)] out IList<SignalValue> newValues);

    /// <summary>
    /// Tries to parse signal value as a physical value from a frame.
    /// </summary>
    /// <param name="qualifiedSignalName">The signal name must already be qualified.</param>
    /// <param name="data">Frame data.</param>
    /// <param name="dataLength">Frame data length.</param>
    /// <param name="value">Gets the signal physical value.</param>
    /// <returns>True if information was found, otherwise false.</returns>
    bool TryGetSignalValuePhys(string qualifiedSignalName, byte[] data, int dataLength, out double value);

    /// <summary>
    /// Tries to set the data while inserting signal value as a physical value from a frame.
    /// </summary>
    /// <param name="qualifiedSignalName">The signal name must already be qualified.</param>
    /// <param name="data">Frame data.</param>
    /// <param name="dataLength">Frame data length.</param>
    /// <param name="value">Phys value to insert.</param>
    /// <param name="newValue">Gets the new value.</param>
    /// <returns>True configuration exists and if value is within limits false otherwise.</returns>
    bool TrySetSignalValuePhys(string qualifiedSignalName, byte[] data, int dataLength, double value, out double newValue);

    /// <summary>
    /// Tries to parse signal raw enum value from a frame.
    /// </summary>
    /// <param name="qualifiedSignalName">The signal name must already be qualified.</param>
    /// <param name="data">Frame data.</param>
    /// <param name="dataLength">Frame data length.</param>
    /// <param name="value">Gets the signal enum value.</param>
    /// <returns>True if information was found, otherwise false.</returns>
    bool TryGetSignalValueEnum(string qualifiedSignalName, byte[] data, int dataLength, [MaybeNullWhen(false)] out string value);

    /// <summary>
    /// Tries to set the data while inserting signal enum value from a frame.
    /// </summary>
    /// <param name="qualifiedSignalName">The signal name must already be qualified.</param>
    /// <param name="data">Frame data.</param>
    /// <param name="dataLength">Frame data length.</param>
    /// <param name="value">Enum value to insert.</param>
    /// <param name="newValue">Gets the new value.</param>
    /// <returns>True configuration exists and if raw values are within limits false otherwise.</returns>
    bool TrySetSignalValueEnum(string qualifiedSignalName, byte[] data, int dataLength, string value, [MaybeNullWhen(false)] out string newValue);
}
