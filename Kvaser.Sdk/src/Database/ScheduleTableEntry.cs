using Kvaser.KvadbLib;

namespace Kvaser.Sdk.Database;

/// <summary>
/// Contains information about a LIN schedule table entry.
/// </summary>
public sealed class ScheduleTableEntry
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ScheduleTableEntry" /> class.
    /// </summary>
    /// <param name="message">Parent LIN message.</param>
    /// <param name="delay">Delay time (in milliseconds).</param>
    public ScheduleTableEntry(Message message, double delay)
    {
        Message = message;
        Delay = delay;
    }

    /// <summary>
    /// Gets the schedule table entry's associated message.
    /// </summary>
    public Message Message { get; }

    /// <summary>
    /// Gets the schedule table entry's delay (in milliseconds).
    /// </summary>
    public double Delay { get; }

    /// <summary>
    /// Creates a schedule table entry from a kvadblib handle.
    /// </summary>
    /// <param name="entryHnd">Schedule table entry handle.</param>
    /// <returns>If the schedule table entry was successfully created, an object containing the
    /// schedule table entry properties; otherwise <c>null</c>.</returns>
    public static ScheduleTableEntry? CreateFromHandle(Kvadblib.ScheduleTableEntryHnd entryHnd)
    {
        // Any failed read makes the entry null, so one unreadable entry never produces a partial
        // object.
        if (Kvadblib.GetScheduleTableEntryDelay(entryHnd, out var delay) != Kvadblib.Status.OK)
            return null;

        if (Kvadblib.GetScheduleTableEntryMsg(entryHnd, out var msgHnd) != Kvadblib.Status.OK)
            return null;

        // The message is always read as LIN, since schedule tables exist only in LIN databases.
        if (Message.CreateFromHandle(msgHnd, DatabaseType.LIN) is not { } message)
            return null;

        return new ScheduleTableEntry(message, delay);
    }
}
