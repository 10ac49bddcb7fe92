using Kvaser.KvadbLib;

namespace Kvaser.Sdk.Database;

/// <summary>
/// Contains information about a LIN schedule table.
/// </summary>
public sealed class ScheduleTable
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ScheduleTable" /> class.
    /// </summary>
    /// <param name="name">Section name.</param>
    /// <param name="qualifiedName">Section qualified name</param>
    public ScheduleTable(string name, string qualifiedName)
    {
        Name = name;
        QualifiedName = qualifiedName;
        Entries = [];
    }

    /// <summary>
    /// Gets the schedule table's name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the schedule table's qualified name.
    /// </summary>
    public string QualifiedName { get; }

    /// <summary>
    /// Gets schedule table entries.
    /// </summary>
    public List<ScheduleTableEntry> Entries { get; }

    /// <summary>
    /// Creates a schedule table from a kvadblib handle.
    /// </summary>
    /// <param name="tableHnd">Schedule table handle.</param>
    /// <returns>If the schedule table was successfully created, an object containing the
    /// schedule table properties; otherwise <c>null</c>.</returns>
    public static ScheduleTable? CreateFromHandle(Kvadblib.ScheduleTableHnd tableHnd)
    {
        var status = Kvadblib.GetScheduleTableName(tableHnd, out var name);
        if (status != Kvadblib.Status.OK)
            return null;

        status = Kvadblib.GetScheduleTableQualifiedName(tableHnd, out var qualifiedName);
        if (status != Kvadblib.Status.OK)
            return null;

        var table = new ScheduleTable(name, qualifiedName);
        // Iteration stops at the first status that is not OK, which also covers the end of the
        // list. Unreadable entries are skipped, so a table can be returned with fewer entries or
        // with none.
        status = Kvadblib.GetFirstScheduleTableEntry(tableHnd, out var entryHnd);
        while (status == Kvadblib.Status.OK)
        {
            if (ScheduleTableEntry.CreateFromHandle(entryHnd) is { } entry)
                table.Entries.Add(entry);
            status = Kvadblib.GetNextScheduleTableEntry(tableHnd, out entryHnd);
        }

        return table;
    }
}
