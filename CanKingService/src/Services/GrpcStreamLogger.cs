/*
 * Implements ILogger for one category. Each call reads the minimum level and a snapshot of the
 * subscribed stream writers through callbacks supplied by the provider. It then turns the entry
 * into a protobuf LogMessage and writes that message to every subscriber.
 */
namespace CanKingService.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using CanKingService.Misc;
using Kvaser.CanKing.Protos.App;
using Microsoft.Extensions.Logging;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

/// <summary>
/// Logger per category. Writes LogMessage to the subscribed stream writers.
/// </summary>
public sealed class GrpcStreamLogger : ILogger {
    private readonly string _categoryName;
    /// <summary>
    /// These are callbacks rather than stored values, so later changes to the provider's level or
    /// subscriber list affect existing loggers without recreating them.
    /// </summary>
    private readonly Func<LogLevel> _getCurrentLogLevel;
    private readonly Func<IEnumerable<StreamWriterSubscriber<LogMessage, LogMessages>>>
            _getCurrentWriters;

    public GrpcStreamLogger(string categoryName,
                            Func<LogLevel> getCurrentLogLevel,
                            Func<IEnumerable<StreamWriterSubscriber<LogMessage, LogMessages>>>
                                    getCurrentWriters) {
        _categoryName = categoryName;
        _getCurrentLogLevel = getCurrentLogLevel;
        _getCurrentWriters = getCurrentWriters;
    }

    /// <summary>
    /// Scopes are not recorded; callers get null back, and disposing it with a using statement does
    /// nothing.
    /// </summary>
    public IDisposable BeginScope<TState>(TState state) => null!;

    /// <summary>
    /// For example, with the current level at Information, Debug is below it and rejected, while
    /// Warning passes. LogLevel.None is never enabled, whatever the threshold.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None && logLevel >= _getCurrentLogLevel();

    public void Log<TState>(LogLevel logLevel,
                            EventId eventId,
                            TState state,
                            Exception? exception,
                            Func<TState, Exception?, string> formatter) {
        if (!IsEnabled(logLevel)) {
            return;
        }

        IEnumerable<StreamWriterSubscriber<LogMessage, LogMessages>> writers
                = _getCurrentWriters();
        // Stopping before formatting means no message string is built when nobody is subscribed.
        if (!writers.Any()) {
            return;
        }

        // Time is wall-clock milliseconds since the Unix epoch. The exception reaches the message
        // only through whatever the formatter includes, and a null formatter result becomes an
        // empty string.
        LogMessage message = new() {
            Time = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            LogLevel = logLevel switch {
                LogLevel.Trace => Kvaser.CanKing.Protos.App.LogLevel.Trace,
                LogLevel.Debug => Kvaser.CanKing.Protos.App.LogLevel.Debug,
                LogLevel.Information => Kvaser.CanKing.Protos.App.LogLevel.Information,
                LogLevel.Warning => Kvaser.CanKing.Protos.App.LogLevel.Warning,
                LogLevel.Error => Kvaser.CanKing.Protos.App.LogLevel.Error,
                LogLevel.Critical => Kvaser.CanKing.Protos.App.LogLevel.Critical,
                LogLevel.None => Kvaser.CanKing.Protos.App.LogLevel.None,
                _ => Kvaser.CanKing.Protos.App.LogLevel.None // shouldn't happen
            },
            EventId = eventId.Id,
            CategoryName = _categoryName,
            Message = formatter(state, exception) ?? ""
        };

        // The same message instance is handed to each writer in the snapshot.
        foreach (StreamWriterSubscriber<LogMessage, LogMessages>? writer in writers) {
            writer.Write(message);
        }
    }
}
