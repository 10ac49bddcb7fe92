/*
 * Replays CAN and LIN frames read from a log file onto channel nodes, pacing them by the gaps
 * between their timestamps. Settings are checked when the node is built and on each settings
 * change, and that check also works out the speed factors and opens a handle on the file.
 * ValidateConfiguration maps each log channel key to an output or LIN channel node taken from the
 * targets or sources. PreStart opens a LogFileReader. DoWorkAsync reads the first matching frame
 * and starts a timer, whose callback WriteMessage sends the frame, reads the next one and returns
 * the wait before the next send. When the reader hits the end of the file it starts over until the
 * iteration limit is reached, and PostStop then closes the reader and resumes watching the file.
 */
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Targets;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.Protos.Status;
using Kvaser.KvlcLib;
using Kvaser.KvmLib;
using Kvaser.Sdk.Can;
using Kvaser.Sdk.LogFile;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LinFrameFlags = Kvaser.Sdk.Lin.LinFrameFlags;
using StringsResources = CanKingService.Strings;

namespace CanKingService.DataFlows.Sources
{
  /// <summary>
  /// The State setter adds one to these values when it reports them as LogReplayState, so Stopped
  /// is sent as 1 and Started as 2.
  /// </summary>
  public enum LogReplayNodeState
  {
    Stopped, Started
  }

  public class LogReplayNode : SourceNode, ILogReplayNode
  {
    private readonly ILogger<LogReplayNode> _logger;
    private readonly ITimestampService _timestampService;
    private LogReplayNodeState _state;
    /// <summary>
    /// Keyed by the log channel number as text, matching the keys of ChannelIdentifiers; each value
    /// is either an OutChannelNode or a LinChannelNode.
    /// </summary>
    private readonly Dictionary<string, DataFlowNode> _outChannelNodes;
    private FileHandle _fileHandle;
    private LogFileReader _logFileReader;
    private LogFileFormat _fileFormat;
    /// <summary>
    /// The frame that the next WriteMessage call sends; ReadNextMessage sets it to null when no
    /// further frame could be chosen.
    /// </summary>
    private Kvmlib.LogMsg _currentMessage;
    private int _iterations;
    /// <summary>
    /// Set once any frame passes the filters after PreStart; if a whole pass of the file ends with
    /// it still false, ReadNextMessage stops and reports that nothing matched instead of rereading
    /// the file.
    /// </summary>
    private bool _firstMessageSent;
    private readonly Random _rnd;
    /// <summary>
    /// Speed multiplier for timestamp gaps, with a per-frame random factor drawn between the min
    /// and max; all three are set by ValidateConfigurationInternal.
    /// </summary>
    private double _timeFactor;
    private double _minTimeFactor;
    private double _maxTimeFactor;

    /// <summary>
    /// If any step throws, the catch disposes whatever was already opened, such as the file handle,
    /// before passing the exception on.
    /// </summary>
    public LogReplayNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager, ITimestampService timestampService, SourceNodeProperties nodeProperties) : base(loggerFactory, measurementManager, nodeProperties)
    {
      try
      {
        if (nodeProperties.SettingsCase != SourceNodeProperties.SettingsOneofCase.LogReplaySettings)
          throw measurementManager.CommandExceptionsService.InvalidSettings();

        _logger = loggerFactory.CreateLogger<LogReplayNode>();
        _timestampService = timestampService;
        _state = LogReplayNodeState.Stopped;
        _fileHandle = null;
        _logFileReader = null;
        _fileFormat = LogFileFormat.Unknown;
        _outChannelNodes = new Dictionary<string, DataFlowNode>();
        _rnd = new Random();

        // These flags are forced on here and again in the settings setter, because a new
        // properties value replaces them.
        nodeProperties.IsDataGenerator = true;
        nodeProperties.BaseNode.ReadOnlyConnections = true;

        // Throws on most invalid settings, but a log file path that is well formed yet missing on
        // disk only sets Errors, so the node is still built in that case.
        ValidateConfigurationInternal(true);

        UpdateDescription();
      }
      catch
      {
        Dispose();
        throw;
      }
    }

    public override SourceNodeProperties SourceNodeProperties
    {
      get => base.SourceNodeProperties;
      set
      {
        // Accepts only log replay settings for this same node; an equal value is ignored, so
        // nothing is validated again and the description is not rebuilt.
        if (value.SettingsCase == SourceNodeProperties.SettingsOneofCase.LogReplaySettings && value.BaseNode.Identifier == Identifier)
        {
          if (!Equals(SourceNodeProperties, value))
          {
            var oldSettings = base.SourceNodeProperties;
            base.SourceNodeProperties = value;
            base.SourceNodeProperties.IsDataGenerator = true;
            base.SourceNodeProperties.BaseNode.ReadOnlyConnections = true;

            // On failure the previous properties are put back before throwing, so the node keeps
            // its last valid settings.
            if (!ValidateConfigurationInternal(false))
            {
              base.SourceNodeProperties = oldSettings;
              throw MeasurementManager.CommandExceptionsService.InvalidSettings();
            }

            UpdateDescription();
          }
        }
        else
          throw MeasurementManager.CommandExceptionsService.InvalidSettings();
      }
    }

    public LogReplaySettings LogReplaySettings => SourceNodeProperties.LogReplaySettings;

    private LogReplayNodeState State
    {
      get => _state;
      set
      {
        if (_state != value)
        {
          _state = value;
          // Sent only when the state really changes, so repeated calls from DoWorkAsync or
          // PostStop do not repeat the status.
          MeasurementManager.StreamNode.SendStatus(Identifier, Name, new LogReplayStatus() { State = (LogReplayState) (_state + 1) });
        }
      }
    }

    /// <summary>
    /// Rebuilds the channel map and fails on the first mapping it cannot resolve, leaving entries
    /// resolved before it in the map.
    /// </summary>
    public override bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<ITargetNode> targets)
    {
      var keys = LogReplaySettings.ChannelIdentifiers.Keys.ToArray();
      var mappedChannelIdentifiersArray = LogReplaySettings.ChannelIdentifiers.Values.ToArray();

      // Log channels no longer present in the settings lose any channel resolved earlier.
      foreach (var staleKey in _outChannelNodes.Keys.Where(k => !LogReplaySettings.ChannelIdentifiers.ContainsKey(k)).ToList())
        _outChannelNodes.Remove(staleKey);

      foreach (var channelNumber in keys.Select((value, index) => new { index, value }))
      {
        // A blank mapping turns that log channel off, so its frames are skipped during replay.
        if (string.IsNullOrWhiteSpace(mappedChannelIdentifiersArray[channelNumber.index]))
        {
          if (_outChannelNodes.ContainsKey(channelNumber.value))
            _outChannelNodes.Remove(channelNumber.value);
        }
        else
        {
          // Searched in this order: output channel targets by identifier, then by name, then the
          // OutChannelNode of a CAN channel source by identifier, then by name. SingleOrDefault
          // throws if two nodes share the name.
          var targetNode =
            targets.OfType<OutChannelNode>()
              .FirstOrDefault(ch => ch.Identifier == mappedChannelIdentifiersArray[channelNumber.index]) ??
            targets.OfType<OutChannelNode>()
              .SingleOrDefault(ch => ch.Name == mappedChannelIdentifiersArray[channelNumber.index]) ??
            sources.OfType<CanChannelNode>().FirstOrDefault(ch =>
              ch.Identifier == mappedChannelIdentifiersArray[channelNumber.index])?.OutChannelNode ??
            sources.OfType<CanChannelNode>().SingleOrDefault(ch =>
              ch.Name == mappedChannelIdentifiersArray[channelNumber.index])?.OutChannelNode;

          // A LIN channel source is searched only when no CAN output was found.
          LinChannelNode linChannelNode = targetNode != null ? null :
            sources.OfType<LinChannelNode>().FirstOrDefault(ch => ch.Identifier == mappedChannelIdentifiersArray[channelNumber.index]) ??
            sources.OfType<LinChannelNode>().SingleOrDefault(ch => ch.Name == mappedChannelIdentifiersArray[channelNumber.index]);

          if (((DataFlowNode)targetNode ?? linChannelNode) is not { } dataFlowNode)
          {
            Errors = MeasurementManager.StringsService[nameof(StringsResources.ChannelNotFound)];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
            return false;
          }

          _outChannelNodes[channelNumber.value] = dataFlowNode;
        }
      }

      // Even with every mapping resolved, a map left empty means nothing could be replayed.
      if (_outChannelNodes.Count == 0)
      {
        Errors = MeasurementManager.StringsService[nameof(StringsResources.ChannelNotFound)];
        _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
        return false;
      }

      if (ValidateConfigurationInternal())
      {
        Errors = string.Empty;
        return true;
      }

      return false;
    }

    /// <summary>
    /// Checks run in this order: path given, path well formed, file exists, some channel mapped,
    /// extension supported, speed range valid, file handle opened. Only the file-exists check never
    /// throws when throwOnError is set.
    /// </summary>
    private bool ValidateConfigurationInternal(bool throwOnError = false)
    {
      if (string.IsNullOrWhiteSpace(LogReplaySettings.LogFile))
      {
        Errors = MeasurementManager.StringsService[nameof(StringsResources.NoLogFileSpecified)];
        _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
        if (throwOnError)
          throw MeasurementManager.CommandExceptionsService.InvalidSettings();

        return false;
      }

      var validPath = false;

      try
      {
        // Accepts only absolute paths; an ArgumentException from the Path calls leaves validPath
        // false.
        if (System.IO.Path.IsPathRooted(LogReplaySettings.LogFile) &&
            LogReplaySettings.LogFile.IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0 &&
            System.IO.Path.GetFileName(LogReplaySettings.LogFile).IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0)
        {
          validPath = true;
        }
      }
      catch (ArgumentException)
      {
      }

      if (!validPath)
      {
        Errors = MeasurementManager.StringsService[nameof(StringsResources.MissingPathToLogFile)];
        _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
        if (throwOnError)
          throw MeasurementManager.CommandExceptionsService.InvalidSettings();

        return false;
      }

      if (!FileSystemHelper.FileExists(LogReplaySettings.LogFile, _logger))
      {
        Errors = MeasurementManager.StringsService[nameof(StringsResources.MissingPathToLogFile)];
        _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
        return false;
      }

      if (LogReplaySettings.ChannelIdentifiers.Values.All(string.IsNullOrWhiteSpace))
      {
        Errors = MeasurementManager.StringsService[nameof(StringsResources.NoOutputChannelSpecified)];
        _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
        if (throwOnError)
          throw MeasurementManager.CommandExceptionsService.InvalidSettings();

        return false;
      }

      // The extension is compared without its dot and ignoring case, so "LOG.KME50" matches a
      // format with the extension "kme50".
      var fileExtension = System.IO.Path.GetExtension(LogReplaySettings.LogFile).Replace(".", "");
      var logFileFormats = MeasurementManager.GetLogFileFormats(true, false, true);

      var format = logFileFormats.Formats.FirstOrDefault(f => f.Extension
        .Equals(fileExtension, StringComparison.CurrentCultureIgnoreCase));

      if (format == null)
      {
        Errors = MeasurementManager.StringsService[nameof(StringsResources.FileFormatNotSupported)];
        _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
        if (throwOnError)
          throw MeasurementManager.CommandExceptionsService.InvalidSettings();

        return false;
      }

      _fileFormat = format.Format;
      if (LogReplaySettings.HasTimeFactor)
      {
        // TimeFactor is a percentage: with IncreaseSpeed set or absent, 30 gives 0.7 and shortens
        // gaps; with IncreaseSpeed present and false it gives 1.3 and lengthens them.
        _timeFactor = LogReplaySettings.HasIncreaseSpeed && !LogReplaySettings.IncreaseSpeed ?
          1 + (LogReplaySettings.TimeFactor / 100d) :
          1 - (LogReplaySettings.TimeFactor / 100d);

        // The variances widen the range around the factor, for example 0.7 with lower 0.1 and
        // higher 0.2 gives factors from 0.6 to 0.9.
        var lowerVariance = LogReplaySettings.HasLowerVariance ? LogReplaySettings.LowerVariance : 0;
        _minTimeFactor = _timeFactor - lowerVariance;

        var higherVariance = LogReplaySettings.HasHigherVariance ? LogReplaySettings.HigherVariance : 0;
        _maxTimeFactor = _timeFactor + higherVariance;
      }
      else
      {
        _timeFactor = 0;
        _minTimeFactor = 0;
        _maxTimeFactor = 0;
      }

      // Negative variances can push the minimum above the maximum, and that range is rejected.
      if (_minTimeFactor > _maxTimeFactor)
      {
        Errors = MeasurementManager.StringsService[nameof(StringsResources.InvalidNodeSettings)];
        _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
        if (throwOnError)
          throw MeasurementManager.CommandExceptionsService.InvalidSettings();

        return false;
      }

      try
      {
        // A new handle is made only when the path changes (ignoring case), so validating again
        // with the same file keeps the existing one.
        if (_fileHandle == null ||
            !string.Equals(LogReplaySettings.LogFile, _fileHandle.OriginalFilePath, StringComparison.OrdinalIgnoreCase))
        {
          _fileHandle?.Dispose();

          _fileHandle = new FileHandle(LogReplaySettings.LogFile, _logger);

          // Clearing the handle here makes PreStart skip opening a reader; a later validation with
          // the same path then creates a new handle.
          _fileHandle.FileDeleted += (s, e) =>
          {
            Errors = MeasurementManager.StringsService[nameof(StringsResources.MissingPathToLogFile)];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);

            _fileHandle?.Dispose();
            _fileHandle = null;
          };
        }
      }
      catch (Exception ex)
      {
        Errors = MeasurementManager.StringsService[nameof(StringsResources.CouldNotOpenFile), LogReplaySettings.LogFile];
        _logger.LogError(ex, "{ErrorDescription}", Errors);
        if (throwOnError)
          throw MeasurementManager.CommandExceptionsService.InvalidSettings();

        return false;
      }

      return true;
    }

    public override void PreStart()
    {
      // Passes count from 1; ReadNextMessage raises this each time the reader hits end of file.
      _iterations = 1;
      _firstMessageSent = false;
      State = LogReplayNodeState.Stopped;
      if (HasErrors || Disabled)
        return;

      if (_fileHandle == null)
        return;

      var fileFormat = (Kvlclib.FileFormat)_fileFormat;

      try
      {
        // Watching is stopped while the reader holds the file, and PostStop starts it again.
        _fileHandle.StopWatching();

        _logFileReader = new LogFileReader(_fileHandle.FilePath, fileFormat);
      }
      catch (Exception e)
      {
        Errors = MeasurementManager.StringsService[nameof(StringsResources.CouldNotOpenFile), _fileHandle.FilePath];
        _logger.LogError(e, "{ErrorDescription}", Errors);
        return;
      }

      Errors = string.Empty;
    }

    public override void PostStop()
    {
      // Also called from DoWorkAsync and WriteMessage's path when the replay runs out, so it must
      // tolerate a reader that is already null.
      if (_logFileReader?.IsOpen == true)
        _logFileReader.Close();

      _logFileReader?.Dispose();
      _logFileReader = null;

      _fileHandle?.StartWatching();

      State = LogReplayNodeState.Stopped;
    }

    protected override async Task DoWorkAsync(CancellationToken cancellationToken = default)
    {
      if (HasErrors || Disabled)
        return;

      State = LogReplayNodeState.Started;

      // An Iterations value of -1 means no limit; otherwise _iterations counts the passes already
      // begun.
      if (LogReplaySettings.Iterations != -1 && _iterations > LogReplaySettings.Iterations)
      {
        PostStop();
        return;
      }

      if (!ReadNextMessage())
      {
        PostStop();
        return;
      }

      // Reached when reading stopped without a frame but ReadNextMessage still reported
      // success; the node stays Started and sends nothing.
      if (_currentMessage == null)
        return;

      double delay = 0;

      switch (LogReplaySettings.SendFirstMessageMode)
      {
        case LogReplaySettings.Types.SendFistMessageMode.Immediately:
          break;

        case LogReplaySettings.Types.SendFistMessageMode.WithOriginalTimestamp:
          // A non-zero SampleRateMs takes the place of the frame's own timestamp, which is divided
          // by 1,000,000 to give milliseconds.
          delay = LogReplaySettings.SampleRateMs != 0
            ? LogReplaySettings.SampleRateMs
            : (_currentMessage.timeStamp / 1_000_000);

          break;

        case LogReplaySettings.Types.SendFistMessageMode.AfterOffset:
          delay = LogReplaySettings.HasTimeOffsetMs
            ? LogReplaySettings.TimeOffsetMs
            : 0;

          break;
      }

      var now = _timestampService.ElapsedMilliseconds;
      // The delay is measured from the start of the measurement: a first send due at 5000 ms when
      // 1200.7 ms have passed waits 3800 ms, and one already past waits 0.
      delay = delay >= now ? (delay - (long)now) : 0;

      // WriteMessage is the callback and the computed delay the first wait; each TimeSpan it
      // returns is used as the next wait. The timer is disposed when this method returns.
      using var timer = HighPerformanceTimer.StartVariableTimer(WriteMessage, TimeSpan.FromMilliseconds(delay));

      // Keeps the method, and with it the timer, alive until cancellation; cancellation exceptions
      // are swallowed so the loop ends on its next check.
      while (!cancellationToken.IsCancellationRequested)
      {
        try
        {
          await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* continue */ }
        catch (AggregateException ex) when (ex.InnerExceptions.Any(static e => e is OperationCanceledException)) { /* continue */ }
        catch (Exception e)
        {
          _logger.LogError(AppLogEvents.Error, e, "Exception thrown while processing data: {message}", e.Message);
        }
      }
    }

    /// <summary>
    /// Updates the description for this node
    /// </summary>
    public override void UpdateDescription()
    {
      Description = new List<string>(1) { LogReplaySettings.LogFile };
    }

    private bool ReadNextMessage()
    {
      _currentMessage = null;

      // Loops until a frame passes every filter or reading has to stop; returns true only when
      // _currentMessage was set.
      while (_logFileReader is { IsOpen: true, IsEOF: false })
      {
        var log = _logFileReader.ReadNextEvent();
        // A null event at end of file ends a pass: the counter goes up, then the reader is reset
        // and reading carries on, unless the limit is reached or the pass found nothing.
        if (log == null && _logFileReader.IsEOF)
        {
          _iterations++;

          if (LogReplaySettings.Iterations != -1 && _iterations > LogReplaySettings.Iterations)
          {
            _currentMessage = null;
            break;
          }

          if (!_firstMessageSent)
          {
            Errors = MeasurementManager.StringsService[nameof(StringsResources.NoMatchingMessagesFound), LogReplaySettings.LogFile ?? string.Empty];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
            _currentMessage = null;
            break;
          }

          if (string.IsNullOrWhiteSpace(LogReplaySettings.LogFile))
          {
            Errors = MeasurementManager.StringsService[nameof(StringsResources.MissingPathToLogFile)];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
            _currentMessage = null;
            break;
          }

          // If Reset leaves the reader closed, the replay stops with an open error.
          _logFileReader.Reset();
          if (_logFileReader.IsOpen)
            continue;

          Errors = MeasurementManager.StringsService[nameof(StringsResources.CouldNotOpenFile), LogReplaySettings.LogFile ?? string.Empty];
          _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
          break;
        }

        // A null event before end of file is treated as unreadable input and stops reading.
        if (log == null)
        {
          Errors = MeasurementManager.StringsService[nameof(StringsResources.CouldNotParseFile), LogReplaySettings.LogFile ?? string.Empty];
          _logger.LogWarning(AppLogEvents.Warning, "{ErrorDescription}", Errors);
          break;
        }

        if (log.GetType() != typeof(Kvmlib.LogMsg) &&
            log.GetType() != typeof(Kvmlib.LogCanMsg) &&
            log.GetType() != typeof(Kvmlib.LogLinMsg))
        {
          continue;
        }

        var logMessage = (Kvmlib.LogMsg)log;
        if (logMessage.channel < 0 || logMessage.dlc < 0 || logMessage.timeStamp < 0)
        {
          Errors = MeasurementManager.StringsService[nameof(StringsResources.FileContainedInvalidData), LogReplaySettings.LogFile ?? string.Empty];
          _logger.LogWarning(AppLogEvents.Warning, "{ErrorDescription}", Errors);
          continue;
        }

        // When bit 31 of the identifier is set it is cleared and the extended flag is set instead,
        // so 0x80000123 becomes 0x123 with Ext.
        if ((logMessage.id & 0x80000000L) != 0)
        {
          logMessage.id &= 0x7FFFFFFF;
          logMessage.flags |= (int)CanFrameFlags.Ext;
        }

        // Frames on log channels with no mapping are skipped, so WriteMessage can index the map
        // without checking.
        if (!_outChannelNodes.ContainsKey(logMessage.channel.ToString()))
          continue;

        // A frame counts as local if it is a LIN frame with the Tx flag or has bit 0x40 set; the
        // transceiver mode below keeps only local or only received frames.
        var isLocalFrame = log is Kvmlib.LogLinMsg && (logMessage.flags & (int)LinFrameFlags.Tx) != 0 || (logMessage.flags & 0x40) != 0;
        var isErrorFrame = log is Kvmlib.LogLinMsg && ((logMessage.flags & (int)LinFrameFlags.ChecksumError) != 0 || (logMessage.flags & (int)LinFrameFlags.ParityError) != 0 || (logMessage.flags & (int)LinFrameFlags.SynchError) != 0 || (logMessage.flags & (int)LinFrameFlags.BitError) != 0) ||
                           (logMessage.flags & (int)CanFrameFlags.ErrorFrame) != 0;

        if (isErrorFrame && !LogReplaySettings.IncludeErrorFrames)
          continue;

        if (LogReplaySettings.TransceiverMode == LogReplaySettings.Types.TransceiverMode.Receive && isLocalFrame)
          continue;

        if (LogReplaySettings.TransceiverMode == LogReplaySettings.Types.TransceiverMode.Transmit && !isLocalFrame)
          continue;

        _currentMessage = logMessage;
        Errors = string.Empty;
        _firstMessageSent = true;
        break;
      }

      return _currentMessage != null;
    }

    private TimeSpan WriteMessage()
    {
      var callbackStart = Stopwatch.GetTimestamp();

      // Returning 100 ms keeps the timer polling while there is no frame to send.
      if (_currentMessage == null)
        return TimeSpan.FromMilliseconds(100);

      var node = _outChannelNodes[_currentMessage.channel.ToString()];
      // Read before ReadNextMessage replaces _currentMessage, because the next gap is measured
      // from this frame.
      var previousTimestamp = _currentMessage.timeStamp / 1_000_000;

      if (node is OutChannelNode outChannelNode)
      {
        outChannelNode.Write(_currentMessage.id, _currentMessage.data, _currentMessage.dlc, (CanFrameFlags)_currentMessage.flags);
      }
      else if (node is LinChannelNode linChannelNode)
      {
        // LIN frames with bit 0x08 set are sent as a header request for that identifier, without
        // data.
        if ((_currentMessage.flags & 0x08) != 0)
          linChannelNode.RequestMessage(_currentMessage.id);
        else
          linChannelNode.Write(_currentMessage.id, _currentMessage.data, _currentMessage.dlc);
      }

      if (!ReadNextMessage())
        return TimeSpan.FromMilliseconds(100);

      // With frames at 1000 ms and 1010 ms the gap is 10 ms; after a wrap to the file start the
      // gap is negative and the clamp below turns it into 0.
      double delay = LogReplaySettings.SampleRateMs != 0 ?
        LogReplaySettings.SampleRateMs : (_currentMessage.timeStamp / 1_000_000) - previousTimestamp;

      if (LogReplaySettings.HasTimeFactor)
      {
        // Draws a factor evenly in [_minTimeFactor, _maxTimeFactor); taking off _timeFactor and adding it
        // back keeps that range, so a 10 ms gap at factors 0.7 to 1.0 becomes 7 to 10 ms.
        var random = (_rnd.NextDouble() * (_maxTimeFactor - _minTimeFactor) + _minTimeFactor) - _timeFactor;
        delay *= _timeFactor + random;
      }

      var callbackDuration = Stopwatch.GetElapsedTime(callbackStart);

      // Subtracts the time spent in this callback, so a 10 ms gap after 0.3 ms of work waits 9.7
      // ms; a result below zero is sent at once.
      delay = delay - callbackDuration.TotalMilliseconds >= 0 ? delay - callbackDuration.TotalMilliseconds : 0;

      return TimeSpan.FromMilliseconds(delay);
    }

    /// <summary>
    /// Also reached from the constructor's catch, so both fields may still be null.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      if (disposing)
      {
        _logFileReader?.Dispose();
        _logFileReader = null;

        _fileHandle?.Dispose();
        _fileHandle = null;
      }
    }
  }
}
