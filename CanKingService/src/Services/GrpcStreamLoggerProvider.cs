/*
 * Creates and caches one GrpcStreamLogger per category and keeps the list of subscribed stream
 * writers under a lock. Loggers pull the shared level and a copy of that list on every log call.
 */
namespace CanKingService.Services;

using System.Collections.Concurrent;
using System.Collections.Generic;
using CanKingService.Misc;
using Kvaser.CanKing.Protos.App;
using Microsoft.Extensions.Logging;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

[ProviderAlias("GrpcStream")]
public sealed class GrpcStreamLoggerProvider : ILoggerProvider {
    private readonly object _lock = new();
    private readonly List<StreamWriterSubscriber<LogMessage, LogMessages>> _writers = [];
    /// <summary>
    /// Category names are compared ignoring case, so "App" and "app" share one logger.
    /// </summary>
    private readonly ConcurrentDictionary<string, GrpcStreamLogger> _loggers = new(
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A single level for every logger from this provider; it is read on each log call.
    /// </summary>
    public LogLevel LogLevel { get; set; } = LogLevel.Information;

    public ILogger CreateLogger(string categoryName) => _loggers.GetOrAdd(
        categoryName,
        name => new GrpcStreamLogger(name, GetCurrentLogLevel, GetCurrentWriters)
    );

    public void AddWriter(StreamWriterSubscriber<LogMessage, LogMessages> writer) {
        lock (_lock) {
            _writers.Add(writer);
        }
    }

    public void RemoveWriter(StreamWriterSubscriber<LogMessage, LogMessages> writer) {
        lock (_lock) {
            _ = _writers.Remove(writer);
        }
    }

    private LogLevel GetCurrentLogLevel() => this.LogLevel;

    private IEnumerable<StreamWriterSubscriber<LogMessage, LogMessages>> GetCurrentWriters() {
        lock (_lock) {
            // The list is copied under the lock so loggers can iterate it while AddWriter and
            // RemoveWriter run.
            return _writers.ToArray();
        }
    }

    /// <summary>
    /// Only the logger cache is cleared; subscribed writers stay in the list.
    /// </summary>
    public void Dispose() => _loggers.Clear();
}
