/*
 * Loads a CAN, LIN or J1939 database file through the Kvadblib handle API and classifies it. The
 * constructor opens a handle, parses the file into it, and then sets DatabaseType. A name ending
 * in .ldf gives LIN; anything else is classified by attribute lookups on the loaded handle. If
 * loading fails, the constructor does not throw: the handle stays null, IsValid is false, and
 * every query returns an empty result or null. The static GetDatabaseType(string) classifies a
 * file without loading it, by matching its lines as text. Dispose closes the handle once and
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Logging;

using Kvaser.KvadbLib;

namespace Kvaser.Sdk.Database
{
    /// <summary>
    /// Represents a CAN, LIN, or J1939 database.
    /// This class provides functionality to load, manage, and query messages and schedule tables from a database file.
    /// </summary>
    public sealed class Database : IDisposable
    {
        private readonly ILogger<Database> _logger = Logging.LoggerFactory.CreateLogger<Database>();

        /// <summary>
        /// Guards Dispose so the native Close runs at most once, however often Dispose is called.
        /// </summary>
        private bool _disposedValue;
        /// <summary>
        /// Null means that open or parse failed, or that the instance was disposed. Every query
        /// checks it before touching the library.
        /// </summary>
        private Kvadblib.Hnd? _dbHandle;

        /// <summary>
        /// Regex for J1939 PGN attribute values.
        /// </summary>
        private static readonly Regex J1939PgnAttrRegex =
            new Regex(@"^BA_\s+""J1939PGN""\s+1\s*;$", RegexOptions.Compiled);

        /// <summary>
        /// Regex for J1939 PGN attribute definitions.
        /// </summary>
        private static readonly Regex J1939PgnAttrDefRegex =
            new Regex(@"^BA_DEF_\s+""J1939PGN""\s+INT\s+0\s+1\s*;$", RegexOptions.Compiled);

        /// <summary>
        /// Regex for J1939 PGN attribute default values.
        /// </summary>
        private static readonly Regex J1939PgnAttrDefDefaultRegex =
            new Regex(@"^BA_DEF_DEF_\s+""J1939PGN""\s+1\s*;$", RegexOptions.Compiled);

        /// <summary>
        /// Regex for ProtocolType attribute values.
        /// </summary>
        private static readonly Regex ProtocolTypeAttrRegex =
            new Regex(@"^BA_\s+""ProtocolType""\s+""J1939""\s*;$", RegexOptions.Compiled);

        /// <summary>
        /// Regex for ProtocolType attribute definitions.
        /// </summary>
        private static readonly Regex ProtocolTypeAttrDefRegex =
            new Regex(@"^BA_DEF_\s+""ProtocolType""\s+STRING\s+;\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Regex for ProtocolType attribute default values.
        /// </summary>
        private static readonly Regex ProtocolTypeAttrDefDefaultRegex =
            new Regex(@"^BA_DEF_DEF_\s+""ProtocolType""\s+""J1939""\s*;$", RegexOptions.Compiled);

        /// <summary>
        /// Initializes a new instance of the <see cref="Database"/> class.
        /// </summary>
        /// <param name="filename">The path to the database file.</param>
        /// <exception cref="ArgumentException">Filename is null or empty.</exception>
        public Database(string filename)
        {
            // Runs before any native call, so a bad argument throws instead of producing an
            // invalid instance.
            ArgumentException.ThrowIfNullOrEmpty(filename);

            Kvadblib.Status status;

            status = Kvadblib.Open(out Kvadblib.Hnd db);
            // On failure the constructor returns without throwing. DatabaseType keeps its default
            // value, and IsValid reports the failure.
            if (status.HasError(nameof(Kvadblib.Open), null, out string? statusText))
            {
                Logging.LogErrorMsg(_logger, statusText!);
                _dbHandle = null;
                return;
            }
            // Stored before Create because Create and the later attribute lookups read the field
            // rather than the local.
            _dbHandle = db;

            // The database is named after the file without its extension. For example,
            // "C:\dbs\engine.dbc" is named "engine".
            status = Kvadblib.Create(_dbHandle, Path.GetFileNameWithoutExtension(filename), filename);
            if (status.HasError(nameof(Kvadblib.Create), null, out statusText))
            {
                Logging.LogErrorMsg(_logger, $"KvaDbLib error: {statusText}");
                // Only parse errors have extra detail. It is fetched from the library and logged
                // after the general status text.
                if (status == Kvadblib.Status.ERR_PARSE)
                {
                    status = Kvadblib.GetLastParseError(out string lastParseError);
                    lastParseError = lastParseError.Trim();
                    Logging.LogErrorMsg(_logger, lastParseError);
                }

                // The opened handle is closed here because the instance will not own it. Clearing
                // the field keeps IsValid false.
                Kvadblib.Close(db);
                _dbHandle = null;
                return;
            }

            // The extension check ignores case, so "bus.LDF" becomes LIN without any lookup. Other
            // files need the parsed handle, so this step must follow a successful Create.
            DatabaseType = string.Equals(Path.GetExtension(filename), ".ldf", 
                                         StringComparison.OrdinalIgnoreCase)
                                 ? DatabaseType.LIN
                                 : GetDatabaseType();
        }

        /// <summary>
        /// Callers such as the cluster check this after construction, because a failed load does
        /// not throw.
        /// </summary>
        public bool IsValid => _dbHandle is not null;

        /// <summary>
        /// Set only in the constructor. After a failed load it keeps the enum's default value.
        /// </summary>
        public DatabaseType DatabaseType { get; private set; }

        /// <summary>
        /// Get the database type from the provided database file.
        /// </summary>
        /// <param name="filename">The path to the database file.</param>
        /// <returns>The database type.</returns>
        /// <exception cref="ArgumentException">Filename is null or empty.</exception>
        /// <exception cref="FileNotFoundException">File not found error.</exception>
        public static DatabaseType GetDatabaseType(string filename)
        {
            ArgumentException.ThrowIfNullOrEmpty(filename);
            // The file must exist even for the extension-only cases below. The exception carries
            // no file name.
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException();
            }

            if (string.Equals(Path.GetExtension(filename), ".ldf", StringComparison.OrdinalIgnoreCase))
            {
                return DatabaseType.LIN;
            }

            // Only .dbc files are scanned. Any other extension, such as ".kdb", returns CAN
            // without reading the file.
            if (!string.Equals(Path.GetExtension(filename), ".dbc", StringComparison.OrdinalIgnoreCase))
            {
                return DatabaseType.CAN;
            }

            // The database is probably a DBC.
            bool haveJ1939PgnAttrVal = false;
            bool haveJ1939PgnAttrDef = false;
            bool haveJ1939PgnAttrDefDef = false;

            bool haveProtocolTypeAttrVal = false;
            bool haveProtocolTypeAttrDef = false;
            bool haveProtocolTypeAttrDefDef = false;

            // ReadLines streams the file one line at a time. The patterns are anchored with ^ and
            // $, so a match needs the whole line to be that statement, and leading whitespace
            // fails. Because of the continue statements, each line sets at most one flag.
            foreach (string line in File.ReadLines(filename))
            {
                if (J1939PgnAttrRegex.IsMatch(line))
                {
                    haveJ1939PgnAttrVal = true;
                    continue;
                }
                if (J1939PgnAttrDefRegex.IsMatch(line))
                {
                    haveJ1939PgnAttrDef = true;
                    continue;
                }
                if (J1939PgnAttrDefDefaultRegex.IsMatch(line))
                {
                    haveJ1939PgnAttrDefDef = true;
                    continue;
                }

                if (ProtocolTypeAttrRegex.IsMatch(line))
                {
                    haveProtocolTypeAttrVal = true;
                    continue;
                }
                if (ProtocolTypeAttrDefRegex.IsMatch(line))
                {
                    haveProtocolTypeAttrDef = true;
                    continue;
                }
                if (ProtocolTypeAttrDefDefaultRegex.IsMatch(line))
                {
                    haveProtocolTypeAttrDefDef = true;
                    continue;
                }
            }

            // An attribute value line alone is enough for J1939V1; otherwise both the definition
            // and the default line are needed. A file with only BA_DEF_ "J1939PGN" INT 0 1; stays
            // CAN unless a ProtocolType rule matches.
            if (haveJ1939PgnAttrVal || (haveJ1939PgnAttrDef && haveJ1939PgnAttrDefDef))
            {
                return DatabaseType.J1939V1;
            }

            // The PGN rules are checked first, so a file that matches both families is reported as
            // J1939V1.
            if (haveProtocolTypeAttrVal || (haveProtocolTypeAttrDef && haveProtocolTypeAttrDefDef))
            {
                return DatabaseType.J1939V2;
            }

            return DatabaseType.CAN;
        }

        /// <summary>
        /// Gets all messages in the database.
        /// </summary>
        /// <returns>
        /// MessageCollection.
        /// Empty in case of an error.
        /// </returns>
        public MessageCollection GetMessages()
        {
            // Logs and returns an empty collection, so callers cannot tell a failed load from a
            // database with no messages.
            if (_dbHandle is null)
            {
                Logging.LogErrorMsg(_logger, "Database handle is null.");
                return new MessageCollection();
            }

            MessageCollection messageCollection = new MessageCollection();

            Kvadblib.Status status;

            // Iteration uses first/next calls and stops at the first non-OK status. That status is
            // treated as the end of the list.
            status = Kvadblib.GetFirstMsg(_dbHandle, out Kvadblib.MessageHnd messageHandle);
            while (status == Kvadblib.Status.OK)
            {
                // Each message is tagged with this database's type. Messages that CreateFromHandle
                // rejects with null are skipped and not logged.
                Message? message = Message.CreateFromHandle(messageHandle, DatabaseType);
                if (message is not null)
                {
                    messageCollection.Add(message);
                }

                status = Kvadblib.GetNextMsg(_dbHandle, out messageHandle);
            }

            return messageCollection;
        }

        /// <summary>
        /// Gets a schedule table by name.
        /// </summary>
        /// <param name="name">The name of the schedule table.</param>
        /// <returns>
        /// ScheduleTable or null in case of an error.
        /// </returns>
        public ScheduleTable? GetScheduleTable(string name)
        {
            if (_dbHandle is null)
            {
                Logging.LogErrorMsg(_logger, "Database handle is null.");
                return null;
            }

            // Non-LIN databases return null without logging, just as a name that is not found
            // does.
            if (DatabaseType != DatabaseType.LIN)
            {
                return null;
            }

            Kvadblib.Status status = Kvadblib.GetScheduleTableByName(_dbHandle, name,
                                                                     out Kvadblib.ScheduleTableHnd scheduleTableHnd);
            // Returns null either when the library cannot find the name or when CreateFromHandle
            // rejects the handle.
            return status == Kvadblib.Status.OK ? ScheduleTable.CreateFromHandle(scheduleTableHnd)
                                                : null;
        }

        /// <summary>
        /// Gets all schedule tables in the database.
        /// </summary>
        /// <returns>
        /// Collection of schedule tables.
        /// </returns>
        public IEnumerable<ScheduleTable> GetScheduleTables()
        {
            // This is an iterator, so these checks and the log entry run on the first MoveNext,
            // not when the method is called.
            if (_dbHandle is null)
            {
                Logging.LogErrorMsg(_logger, "Database handle is null.");
                yield break;
            }

            if (DatabaseType != DatabaseType.LIN)
            {
                yield break;
            }

            Kvadblib.Status status;

            // Same first/next walk as GetMessages. Tables that CreateFromHandle turns into null
            // are skipped.
            status = Kvadblib.GetFirstScheduleTable(_dbHandle, out Kvadblib.ScheduleTableHnd scheduleTableHnd);
            while (status == Kvadblib.Status.OK)
            {
                ScheduleTable? scheduleTable = ScheduleTable.CreateFromHandle(scheduleTableHnd);
                if (scheduleTable is not null)
                {
                    // Results are produced lazily and the handle is read between them, so
                    // enumerate fully before disposing the database.
                    yield return scheduleTable;
                }

                status = Kvadblib.GetNextScheduleTable(_dbHandle, out scheduleTableHnd);
            }
        }

        /// <summary>
        /// Tries four lookups in a fixed order, and the first name the library finds decides the
        /// result. If that name's type or value does not match, the result is CAN and later lookups
        /// are not tried. For example, a "J1939PGN" attribute with value 0 gives CAN even if
        /// "ProtocolType" is "J1939". It relies on _dbHandle being set, which the constructor
        /// ensures.
        /// </summary>
        private DatabaseType GetDatabaseType()
        {
            // Try attribute name "J1939PGN".
            if (Kvadblib.GetAttributeByName(_dbHandle!, "J1939PGN", out Kvadblib.AttributeHnd attributeHnd) == Kvadblib.Status.OK)
            {
                // Needs an Int attribute whose value is exactly 1. Any failed call in the chain
                // short-circuits to CAN.
                if (Kvadblib.GetAttributeType(attributeHnd, out Kvadblib.AttributeType type) == Kvadblib.Status.OK &&
                    type == Kvadblib.AttributeType.Int &&
                    Kvadblib.GetAttributeValueInt(attributeHnd, out int val) == Kvadblib.Status.OK &&
                    val == 1)
                {
                    return DatabaseType.J1939V1;
                }
                return DatabaseType.CAN;
            }

            // Try attribute definition name "J1939PGN".
            if (Kvadblib.GetAttributeDefinitionByName(_dbHandle!, "J1939PGN", out Kvadblib.AttributeDefHnd attributeDefHnd) == Kvadblib.Status.OK)
            {
                // Only the definition's default value must be 1; the minimum and maximum are read
                // but ignored.
                if (Kvadblib.GetAttributeDefinitionType(attributeDefHnd, out Kvadblib.AttributeType type) == Kvadblib.Status.OK &&
                    type == Kvadblib.AttributeType.Int &&
                    Kvadblib.GetAttributeDefinitionInt(attributeDefHnd, out int defaultValue,
                                                       out int minValue, out int maxValue) == Kvadblib.Status.OK &&
                    defaultValue == 1)
                {
                    return DatabaseType.J1939V1;
                }
                return DatabaseType.CAN;
            }

            // Try attribute name "ProtocolType".
            if (Kvadblib.GetAttributeByName(_dbHandle!, "ProtocolType", out attributeHnd) == Kvadblib.Status.OK)
            {
                // This comparison ignores case, so "j1939" matches here. The text patterns used by
                // the static method are case-sensitive.
                if (Kvadblib.GetAttributeType(attributeHnd, out Kvadblib.AttributeType type) == Kvadblib.Status.OK &&
                    type == Kvadblib.AttributeType.String &&
                    Kvadblib.GetAttributeValueString(attributeHnd, out string strVal) == Kvadblib.Status.OK &&
                    strVal.Equals("J1939", StringComparison.OrdinalIgnoreCase))
                {
                    return DatabaseType.J1939V2;
                }
                return DatabaseType.CAN;
            }

            // Try attribute definition name "ProtocolType".
            if (Kvadblib.GetAttributeDefinitionByName(_dbHandle!, "ProtocolType", out attributeDefHnd) == Kvadblib.Status.OK)
            {
                // For the definition, the string default must equal "J1939", again ignoring case.
                if (Kvadblib.GetAttributeDefinitionType(attributeDefHnd, out Kvadblib.AttributeType type) == Kvadblib.Status.OK &&
                    type == Kvadblib.AttributeType.String &&
                    Kvadblib.GetAttributeDefinitionString(attributeDefHnd, out string strDefaultValue) == Kvadblib.Status.OK &&
                    strDefaultValue.Equals("J1939", StringComparison.OrdinalIgnoreCase))
                {
                    return DatabaseType.J1939V2;
                }
                return DatabaseType.CAN;
            }

            // None of the two attribute names is known to the library, so the file is treated as
            // plain CAN.
            return DatabaseType.CAN;
        }

        private void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                // A handle that is already null, for example after a failed load, is skipped, so
                // Close never gets a null handle.
                if (disposing && _dbHandle is not null)
                {
                    Kvadblib.Status status = Kvadblib.Close(_dbHandle);
                    // The field is cleared before the status is checked, so a failed Close still
                    // leaves IsValid false and is only logged.
                    _dbHandle = null;
                    if (status.HasError(nameof(Kvadblib.Close), null, out string? statusText))
                    {
                        Logging.LogErrorMsg(_logger, statusText!);
                    }
                }
                // Set on every path, including disposing false, so later calls do nothing.
                _disposedValue = true;
            }
        }

        /// <summary>
        /// Safe to call repeatedly; only the first call closes the handle.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
