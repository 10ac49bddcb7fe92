using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Microsoft.Extensions.Logging;

namespace Kvaser.Sdk.Database
{
    /// <summary>
    /// Represents a cluster of CAN, LIN, and J1939 database.
    /// This class provides functionality to load, manage, and query messages and schedule tables from multiple database files.
    /// </summary>
    public sealed class DatabaseCluster : IDisposable
    {
        private readonly ILogger<DatabaseCluster> _logger = Logging.LoggerFactory.CreateLogger<DatabaseCluster>();

        private bool _disposedValue;
        /// <summary>
        /// Keyed by the file name string exactly as given, so two different spellings of the same
        /// path load the file twice.
        /// </summary>
        private readonly ConcurrentDictionary<string, Database> _databases = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseCluster"/> class.
        /// </summary>
        public DatabaseCluster()
        {
        }

        /// <summary>
        /// Adds a new database to the cluster.
        /// A path to the database file is required.
        /// </summary>
        /// <param name="filename">The path to the database file.</param>
        /// <returns>
        /// Returns true on success.
        /// Returns false if no database is added.
        /// Errors will be logged.
        /// </returns>
        /// <exception cref="ArgumentException">Filename is null or empty.</exception>
        public bool AddDatabase(string filename)
        {
            ObjectDisposedException.ThrowIf(_disposedValue, this);
            ArgumentException.ThrowIfNullOrEmpty(filename);
            
            // The file is fully loaded before the duplicate check, so adding an existing name
            // still parses the file once more.
            Database database = new(filename);
            if (!database.IsValid)
            {
                database.Dispose();
                Logging.LogErrorMsg(_logger, $"Failed to load database '{filename}'.");
                return false;
            }
            
            // On a duplicate name the earlier database stays in the cluster and the new copy is
            // released.
            if (!_databases.TryAdd(filename, database))
            {
                database.Dispose();
                Logging.LogWarningMsg(_logger, $"Database '{filename}' already exists in the cluster.");
            }

            // A duplicate still returns true, since the cluster then holds that file; false means
            // only a load failure.
            return true;
        }

        /// <summary>
        /// Gets all messages in the cluster.
        /// </summary>
        /// <returns>
        /// Collection of messages.
        /// </returns>
        public MessageCollection GetMessages()
        {
            ObjectDisposedException.ThrowIf(_disposedValue, this);
            MessageCollection collection = [];
            foreach (Database database in _databases.Values)
            {
                // Messages are concatenated without merging, so a message defined in several files
                // appears once per file.
                collection.AddRange(database.GetMessages());
            }
            return collection;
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
            ObjectDisposedException.ThrowIf(_disposedValue, this);
            // The first database holding a table of that name wins; dictionary enumeration order
            // is not the order files were added.
            foreach (Database database in _databases.Values)
            {
                ScheduleTable? scheduleTable = database.GetScheduleTable(name);
                if (scheduleTable is not null)
                {
                    return scheduleTable;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets all schedule tables in the cluster.
        /// </summary>
        /// <returns>
        /// Collection of schedule tables.
        /// </returns>
        public IEnumerable<ScheduleTable?> GetScheduleTables()
        {
            // The disposed check runs only when enumeration starts, because this method is an
            // iterator.
            ObjectDisposedException.ThrowIf(_disposedValue, this);
            foreach (Database database in _databases.Values)
            {
                foreach (ScheduleTable? scheduleTable in database.GetScheduleTables())
                {
                    yield return scheduleTable;
                }
            }
        }

        private void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Each database is disposed before the dictionary is cleared so no loaded
                    // handle is dropped without being closed.
                    foreach (Database database in _databases.Values)
                    {
                        database.Dispose();
                    }
                    _databases.Clear();
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
