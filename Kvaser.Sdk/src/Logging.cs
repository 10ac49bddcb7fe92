/*
 * Provides a settable, process-wide logger factory and ILogger extension methods whose bodies the
 * LoggerMessage source generator produces, each logging one caller-supplied string at a fixed
 * level.
 */
namespace Kvaser.Sdk;

using Kvaser.KvlcLib;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Concurrent;

public static partial class Logging
{
  /// <summary>
  /// Starts as the null factory, so loggers created before a real factory is assigned discard
  /// everything.
  /// </summary>
  public static ILoggerFactory LoggerFactory { get; set; } = NullLoggerFactory.Instance;

  /// <summary>
  /// The caller's whole string becomes the message; the error and debug methods below work the same
  /// way.
  /// </summary>
  [LoggerMessage(
    EventId = 1001,
    Level = LogLevel.Warning,
    Message = "{Warning}")]
  internal static partial void LogWarningMsg(this ILogger logger, string warning);

  [LoggerMessage(
    EventId = 1002,
    Level = LogLevel.Error,
    Message = "{Error}")]
  internal static partial void LogErrorMsg(this ILogger logger, string error);

  [LoggerMessage(
    Level = LogLevel.Debug,
    Message = "{Debug}")]
  internal static partial void LogDebugMsg(this ILogger logger, string debug);

  /// <summary>
  /// These four prefix the text with the library name.
  /// </summary>
  [LoggerMessage(
    EventId = 1004,
    Level = LogLevel.Warning,
    Message = "Canlib warning: {Error}")]
  internal static partial void LogCanlibWarning(this ILogger logger, string error);

  [LoggerMessage(
    EventId = 1005,
    Level = LogLevel.Error,
    Message = "Canlib error: {Error}")]
  internal static partial void LogCanlibError(this ILogger logger, string error);

  [LoggerMessage(
    EventId = 1006,
    Level = LogLevel.Warning,
    Message = "Linlib warning: {Error}")]
  internal static partial void LogLinlibWarning(this ILogger logger, string error);

  [LoggerMessage(
    EventId = 1007,
    Level = LogLevel.Error,
    Message = "Linlib error: {Error}")]
  internal static partial void LogLinlibError(this ILogger logger, string error);
}
