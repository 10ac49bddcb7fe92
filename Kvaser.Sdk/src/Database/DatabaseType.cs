namespace Kvaser.Sdk.Database;

/// <summary>
/// This enumeration lists the database types used when adding a database and as filter in Manager.DatabaseOpen.
/// </summary>
public enum DatabaseType
{
    /// <summary>
    /// The database is a standard CAN database.
    /// </summary>
    CAN = 0,

    /// <summary>
    /// The database is a J1939 version 1 database.
    /// </summary>
    J1939V1 = 1,

    /// <summary>
    /// The database is a J1939 version 2 database.
    /// </summary>
    J1939V2 = 2,

    /// <summary>
    /// The database is a LIN database
    /// </summary>
    LIN = 3
}
