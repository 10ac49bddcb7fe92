using CanKingService.Data;
using CanKingService.DataFlows.Sources;

namespace CanKingService.DataFlows.DataProcessors;

/// <summary>
/// A protocol interpreter is used to add payload interpretations to frames.
/// This interface must be implemented by all protocol interpreters.
/// </summary>
public interface IProtocolInterpreter
{
    /// <summary>
    /// Gets all property names available. The key is the qualified message name.
    /// </summary>
    IDictionary<string, string[]> FramePropertyNames { get; }

    /// <summary>
    /// Parses the frame and adds interpreted values.
    /// </summary>
    /// <param name="message">The frame to interpret.</param>
    /// <returns>Returns the frame.</returns>
    Frame ParseFrame(Frame message);

    /// <summary>
    /// Updates the description text of the data processor that uses the protocol interpreter.
    /// </summary>
    /// <returns>The description text lines.</returns>
    IList<string> UpdateDescription();
}
