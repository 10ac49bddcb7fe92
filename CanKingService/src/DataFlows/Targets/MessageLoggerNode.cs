/*
 * Writes CAN frames that reach this target node into a log file, opening and closing files as the
 * configured start and stop triggers fire. Each file goes through a small state machine.
 * StartNewLoggerIfStopped creates the file, writes its format properties and enters PreStart. A
 * matching start trigger or start timeout moves it to Started, and a stop trigger or stop timeout
 * moves it back to Stopped, which closes and saves the file and, with auto restart, opens the next
 * one. OnFrames and both timer callbacks change state only under _stateLock, while
 * _triggerTimerLock guards the single pending timer; in this class the timer lock is taken inside
 * the state lock or apart from it, never around it. Until PreStart has run the state is Stopped
 * and every frame is dropped.
 */
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.Protos.Status;
using Kvaser.Sdk.LogFile;
using CanKingService.Misc;
using CanKingService.Services;
using CanKingService.Data;
using MeasurementManager = CanKingService.Services.MeasurementManager;
using Property = Kvaser.KvlcLib.Kvlclib.Property;
using Microsoft.Extensions.Logging;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.DataProcessors;
using Kvaser.KvmLib;

namespace CanKingService.DataFlows.Targets;

public sealed class MessageLoggerNode : TargetNode
{
    /// <summary>
    /// Type codes sent with trigger events to the log writer: frame triggers write
    /// TRIGVAR_TYPE_MSG_ID, signal triggers TRIGVAR_TYPE_SIGVAL, either timeout TRIGVAR_TYPE_TIMER,
    /// and a start with no start triggers configured TRIGVAR_TYPE_STARTUP.
    /// </summary>
    private const int TRIGVAR_TYPE_MSG_ID = 0;
    private const int TRIGVAR_TYPE_SIGVAL = 3;
    private const int TRIGVAR_TYPE_TIMER = 5;
    private const int TRIGVAR_TYPE_STARTUP = 9;

    private readonly ILogger<MessageLoggerNode> _logger;
    private readonly ITimestampService _timestampService;
    /// <summary>
    /// Guards _triggerTimer, which is replaced from frame processing, from PostStop and from the
    /// timer callbacks themselves.
    /// </summary>
    private readonly AsyncLock _triggerTimerLock = new AsyncLock();
    /// <summary>
    /// Held across each frame batch and each timer callback, so state changes and file writes from
    /// those threads do not interleave.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Changed only through State, so that every real change reaches the GUI.
    /// </summary>
    private CanMessageLoggerState _state;
    /// <summary>
    /// Owns the current log file; its error callback copies the writer's errors into this node's
    /// Errors.
    /// </summary>
    private readonly ServiceLogFileWriter _logFileWriter;
    /// <summary>
    /// At most one one-shot timer is pending: the start timeout while in PreStart or the stop
    /// timeout while Started; arming either one disposes the previous one.
    /// </summary>
    private IDisposable? _triggerTimer;
    /// <summary>
    /// Null means no CAN identifiers were configured, so every frame passes.
    /// </summary>
    private CanMessageFilter? _messageFilter;

    public MessageLoggerNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager, TargetNodeProperties nodeProperties, ITimestampService timestampService) : base(loggerFactory, measurementManager, nodeProperties)
    {
        // If any step throws, the catch disposes what was already built and rethrows the
        // exception.
        try
        {
            if (nodeProperties.SettingsCase != TargetNodeProperties.SettingsOneofCase.MessageLoggerSettings)
                throw measurementManager.CommandExceptionsService.InvalidSettings();

            _logger = loggerFactory.CreateLogger<MessageLoggerNode>();
            _timestampService = timestampService;
            _state = CanMessageLoggerState.Stopped;

            _logFileWriter = new ServiceLogFileWriter(_logger, measurementManager.StringsService,
                errors => Errors = errors);

            // A filter is built only when standard or extended identifier text is present; with
            // both empty, _messageFilter stays null and every frame passes.
            if (nodeProperties.MessageLoggerSettings.CanMessageFilter is not null &&
                (!string.IsNullOrEmpty(nodeProperties.MessageLoggerSettings.CanMessageFilter.StdCanIds) ||
                 !string.IsNullOrEmpty(nodeProperties.MessageLoggerSettings.CanMessageFilter.ExtCanIds)))
            {
                _messageFilter = new CanMessageFilter(measurementManager.CommandExceptionsService, nodeProperties.MessageLoggerSettings.CanMessageFilter);
            }

            // Throws for a missing file name, a missing or non-rooted path, or an unwritable
            // directory; a directory that does not exist only sets Errors, so construction still
            // succeeds in that case.
            ValidateConfigurationInternal(throwOnError: true);
            UpdateDescription();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public override TargetNodeProperties TargetNodeProperties
    {
        get => base.TargetNodeProperties;
        set
        {
            // Rejects settings of another kind or for a different node identifier; settings equal
            // to the current ones return without rebuilding anything.
            if (value.SettingsCase != TargetNodeProperties.SettingsOneofCase.MessageLoggerSettings ||
                value.BaseNode.Identifier != Identifier)
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();

            if (!base.TargetNodeProperties.Equals(value))
            {
                // Recreate the message filter
                if (value.MessageLoggerSettings.CanMessageFilter is not null &&
                    (!string.IsNullOrEmpty(value.MessageLoggerSettings.CanMessageFilter.StdCanIds) ||
                     !string.IsNullOrEmpty(value.MessageLoggerSettings.CanMessageFilter.ExtCanIds)))
                {
                    _messageFilter = new CanMessageFilter(MeasurementManager.CommandExceptionsService, value.MessageLoggerSettings.CanMessageFilter);
                }
                else
                {
                    _messageFilter = null;
                }

                // The new properties are swapped in first because ValidateConfigurationInternal
                // reads them through MessageLoggerSettings; on failure the old properties and a
                // matching filter are restored before throwing, so the node keeps its previous
                // configuration.
                var bckpNodeProperties = base.TargetNodeProperties;
                base.TargetNodeProperties = value;

                if (!ValidateConfigurationInternal(false))
                {
                    base.TargetNodeProperties = bckpNodeProperties;

                    // Recreate the message filter
                    if (bckpNodeProperties.MessageLoggerSettings.CanMessageFilter is not null &&
                        (!string.IsNullOrEmpty(bckpNodeProperties.MessageLoggerSettings.CanMessageFilter.StdCanIds) ||
                         !string.IsNullOrEmpty(bckpNodeProperties.MessageLoggerSettings.CanMessageFilter.ExtCanIds)))
                    {
                        _messageFilter = new CanMessageFilter(MeasurementManager.CommandExceptionsService, bckpNodeProperties.MessageLoggerSettings.CanMessageFilter);
                    }
                    else
                    {
                        _messageFilter = null;
                    }

                    throw MeasurementManager.CommandExceptionsService.InvalidSettings();
                }

                UpdateDescription();
            }
        }
    }

    public MessageLoggerSettings MessageLoggerSettings => TargetNodeProperties.MessageLoggerSettings;

    protected override bool DrainInputOnStop => true;

    /// <summary>
    /// The setter publishes a LoggerStatus only when the value actually changes; the status enum is
    /// the internal state's numeric value plus one, so internal value 0 is sent as 1.
    /// </summary>
    private CanMessageLoggerState State
    {
        get => _state;
        set
        {
            if (_state != value)
            {
                _state = value;

                // Notify the GUI that the state has changed
                MeasurementManager.StreamNode.SendStatus(Identifier, Name,
                    new LoggerStatus { State = (LoggerState)((int)_state + 1) });
            }
        }
    }

    /// <summary>
    /// Ascending channel numbers of the channel source nodes, refreshed by ValidateConfiguration; a
    /// frame's logged channel is its index in this list.
    /// </summary>
    private List<int> _sortedChannelNumbers = [];

    public override bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<ITargetNode> targets)
    {
        // Example: channel sources numbered 3, 1 and 7 give [1, 3, 7], so frames from channel 7
        // are logged as channel 2.
        _sortedChannelNumbers = sources.OfType<IChannelNode>().Select(static n => n.ChannelSettings.ChannelNumber).Order().ToList();

        // Errors is cleared only here, on success, because the internal check leaves any earlier
        // message in place when it passes.
        if (ValidateConfigurationInternal())
        {
            Errors = string.Empty;
            return true;
        }
        return false;
    }

    private bool ValidateConfigurationInternal(bool throwOnError = false)
    {
        if (string.IsNullOrWhiteSpace(MessageLoggerSettings.FileName))
        {
            Errors = MeasurementManager.StringsService["NoLogFileSpecified"];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);

            if (throwOnError)
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();

            return false;
        }

        string? directory = null;
        try
        {
            // Only a rooted path without invalid characters yields a directory. A relative name
            // such as logs/a.txt, or one that makes the Path calls throw, leaves directory null
            // and is reported as a missing path.
            if (Path.IsPathRooted(MessageLoggerSettings.FileName) &&
                MessageLoggerSettings.FileName.IndexOfAny(Path.GetInvalidPathChars()) < 0 &&
                Path.GetFileName(MessageLoggerSettings.FileName).IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            {
                directory = Path.GetDirectoryName(MessageLoggerSettings.FileName);
            }
        }
        catch (ArgumentException)
        {
        }
        catch (PathTooLongException)
        {
        }

        if (string.IsNullOrEmpty(directory))
        {
            Errors = MeasurementManager.StringsService["MissingPathToLogFile"];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);

            if (throwOnError)
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();

            return false;
        }

        // This check returns false without consulting throwOnError, so it never throws.
        if (!FileSystemHelper.DirectoryExists(directory, _logger))
        {
            Errors = MeasurementManager.StringsService["MissingPathToLogFile"];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
            return false;
        }

        if (!FileSystemHelper.IsDirectoryOfFileWritable(MessageLoggerSettings.FileName))
        {
            Errors = MeasurementManager.StringsService["MissingPermissionsToCreateFile"];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);

            if (throwOnError)
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();

            return false;
        }

        return true;
    }

    public override void PreStart()
    {
        base.PreStart();

        // Forcing Stopped lets StartNewLoggerIfStopped open a file even after an earlier run. A
        // stop time of 0 makes the first RTC event and any start timeout count from timestamp 0.
        lock (_stateLock)
        {
            State = CanMessageLoggerState.Stopped;
            StartNewLoggerIfStopped(stopTimeInUs: 0);
        }
    }

    public override void PostStop()
    {
        // The timer is cancelled before the state lock is taken, so no pending timeout is left to
        // fire after the file is closed below.
        using (_triggerTimerLock.Lock())
        {
            _triggerTimer?.Dispose();
            _triggerTimer = null;
        }

        base.PostStop();
        lock (_stateLock)
        {
            // Only a Started logger reports a stop message; PreStart means the file was created
            // but no start trigger had fired.
            if (State == CanMessageLoggerState.Started)
                _logger.LogInformation("{message}", MeasurementManager.StringsService["CanMessageLoggerStopped", Name]);
            State = CanMessageLoggerState.Stopped;
            // Setting Stopped first is what makes CloseFileIfLoggerHasStopped close and save the
            // current file.
            CloseFileIfLoggerHasStopped();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _logFileWriter.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The state lock is held for the whole batch, so a timer callback cannot change state between
    /// frames of one batch. Frames dropped while Stopped, or while PreStart waits for a start
    /// trigger, are not returned; the rest are returned only if they pass the filter.
    /// </summary>
    public override IList<Frame> OnFrames(IList<Frame> frames)
    {
        var framesOut = new List<Frame>();
        lock (_stateLock)
        foreach (var frame in frames)
        {
            var frameOut = CheckTriggersAndLogMessage(frame);
            if (frameOut is not null)
                framesOut.Add(frameOut);
        };
        return framesOut;
    }

    private Frame? CheckTriggersAndLogMessage(Frame frame)
    {
        // While Stopped a frame is neither logged nor forwarded downstream.
        if (State == CanMessageLoggerState.Stopped) return null;

        if (State == CanMessageLoggerState.PreStart)
        {
            // With no configured start trigger the logger starts on the first frame and records a
            // startup event at that frame's time.
            if (MessageLoggerSettings.StartTriggerSettings.Any(static trg => trg.TriggerCase != TriggerSettings.TriggerOneofCase.None))
            {
                // Example: with only a timeout start trigger, CheckTriggers never matches a frame,
                // so every frame is dropped here until the start timer moves the state to Started.
                if (!CheckTriggers(frame, MessageLoggerSettings.StartTriggersOperator,
                        MessageLoggerSettings.StartTriggerSettings,
                        out var triggerType)) return null;
                // triggerType stays null when a None entry matched, and then no trigger event is
                // written.
                if (triggerType != null) StreamToFile(triggerType.Value, frame.TimeUs);
            }
            else
            {
                StreamToFile(TRIGVAR_TYPE_STARTUP, frame.TimeUs);
            }

            State = CanMessageLoggerState.Started;
            _logger.LogInformation("{message}", MeasurementManager.StringsService["CanMessageLoggerStarted", Name]);
            // The stop timeout is measured from this frame's time, not from the moment the file
            // was created.
            CreateStopTriggerTimer(frame.TimeUs);
        }

        // Check stop trigger
        int? stopTriggerType = null;
        // The frame that started logging is also checked against the stop triggers, so one frame
        // can open and close the same file.
        if (MessageLoggerSettings.StopTriggerSettings.Any(static trg => trg.TriggerCase != TriggerSettings.TriggerOneofCase.None) &&
            CheckTriggers(frame, MessageLoggerSettings.StopTriggersOperator,
                MessageLoggerSettings.StopTriggerSettings, out stopTriggerType))
        {
            State = CanMessageLoggerState.Stopped;
            _logger.LogInformation("{message}", MeasurementManager.StringsService["CanMessageLoggerStopped", Name]);
        }

        // Check filter
        var passesFilter = _messageFilter is null || _messageFilter.PassFilter(frame);
        // A frame the filter rejects is still processed when it caused a stop, so that the stop
        // event is written and the file is closed.
        if (!passesFilter && State != CanMessageLoggerState.Stopped)
            return null;

        if (passesFilter) StreamToFile(frame);
        // The stop trigger event is written after the frame that caused it, so that frame is still
        // part of this file when it passes the filter.
        if (stopTriggerType is not null) StreamToFile(stopTriggerType.Value, frame.TimeUs);
        // Acts only if this frame's stop trigger fired; otherwise the file stays open.
        CloseFileIfLoggerHasStopped();

        // Check autorestart, only possible if there are start and/or stop triggers
        if (State == CanMessageLoggerState.Stopped && MessageLoggerSettings.AutoRestartAfterStop &&
            (MessageLoggerSettings.StartTriggerSettings.Any(static trg => trg.TriggerCase != TriggerSettings.TriggerOneofCase.None) ||
             MessageLoggerSettings.StopTriggerSettings.Any(static trg => trg.TriggerCase != TriggerSettings.TriggerOneofCase.None)))
        {
            // Restart requires configured triggers because without them no frame can stop the
            // logger. The next file's RTC event and start timeout are based on this frame's time.
            StartNewLoggerIfStopped(frame.TimeUs);
        }

        // A frame that passes the filter is forwarded downstream even when it is the frame that
        // stopped logging.
        return passesFilter ? frame : null;
    }

    /// <summary>
    /// Creates the next log file and enters PreStart; it does nothing unless the state is Stopped,
    /// the node has no errors and it is not disabled.
    /// </summary>
    private void StartNewLoggerIfStopped(ulong stopTimeInUs)
    {
        if (State != CanMessageLoggerState.Stopped) return;
        if (HasErrors || Disabled) return;

        // Writing to any previous file is stopped before a new file is created.
        _logFileWriter.StopWriting();

        // If creation fails the state stays Stopped, so frames are dropped until the next PreStart
        // or restart.
        if (!_logFileWriter.TryCreate((Kvaser.KvlcLib.Kvlclib.FileFormat)MessageLoggerSettings.FileFormat)) return;

        var logFileWriter = _logFileWriter.Writer!;
        // Each property below uses its optional setting when present and a fixed default
        // otherwise; for example an unset column separator gives ',' and an unset data byte limit
        // gives 64.
        logFileWriter.WriteProperty(Property.CREATION_DATE, DateTimeOffset.Now.ToUnixTimeSeconds());
        logFileWriter.WriteProperty(Property.FILL_BLANKS, 1);
        logFileWriter.WriteProperty(Property.WRITE_HEADER,
            MessageLoggerSettings.HasWriteFileHeader ? Convert.ToInt32(MessageLoggerSettings.WriteFileHeader) : 1);
        logFileWriter.WriteProperty(Property.DATA_IN_HEX,
            MessageLoggerSettings.HasWriteDataInHex ? Convert.ToInt32(MessageLoggerSettings.WriteDataInHex) : 1);
        logFileWriter.WriteProperty(Property.ID_IN_HEX,
            MessageLoggerSettings.HasWriteIdInHex ? Convert.ToInt32(MessageLoggerSettings.WriteIdInHex) : 1);
        logFileWriter.WriteProperty(Property.DECIMAL_CHAR,
            MessageLoggerSettings.HasDecimalSeparator &&
            MessageLoggerSettings.DecimalSeparator == DecimalChar.Comma
                ? ','
                : '.');
        logFileWriter.WriteProperty(Property.SEPARATOR_CHAR,
            MessageLoggerSettings.HasColSeparator &&
            MessageLoggerSettings.ColSeparator == Separator.Semicolon
                ? ';'
                : ',');
        logFileWriter.WriteProperty(Property.LIMIT_DATA_BYTES,
            MessageLoggerSettings.HasDataBytesConverterLimit
                ? MessageLoggerSettings.DataBytesConverterLimit
                : 64);
        // Size and time limits, like calendar time stamps below, are written only when their
        // setting is present; otherwise no value is sent.
        if (MessageLoggerSettings.HasSizeLimit)
            logFileWriter.WriteProperty(Property.SIZE_LIMIT, MessageLoggerSettings.SizeLimit);
        if (MessageLoggerSettings.HasTimeLimit)
            logFileWriter.WriteProperty(Property.TIME_LIMIT, MessageLoggerSettings.TimeLimit);
        logFileWriter.WriteProperty(Property.NUMBER_OF_TIME_DECIMALS,
            MessageLoggerSettings.HasNumberOfTimeDecimals
                ? MessageLoggerSettings.NumberOfTimeDecimals
                : 9);
        if (MessageLoggerSettings.HasUseCalendarTime)
            logFileWriter.WriteProperty(Property.CALENDAR_TIME_STAMPS, Convert.ToInt32(MessageLoggerSettings.UseCalendarTime));
        logFileWriter.WriteProperty(Property.TIMEZONE, MessageLoggerSettings.HasUseUtcTime ? Convert.ToInt32(MessageLoggerSettings.UseUtcTime) : 1);
        // FIRST_TRIGGER is 0 whenever a time reference other than None is set, and
        // START_OF_MEASUREMENT is 1 only for StartTiming, so an unset reference gives 1 and 0.
        logFileWriter.WriteProperty(Property.FIRST_TRIGGER,
            MessageLoggerSettings.HasTimeReference &&
            MessageLoggerSettings.TimeReference != TimeReference.None
                ? 0
                : 1);
        logFileWriter.WriteProperty(Property.START_OF_MEASUREMENT,
            MessageLoggerSettings.HasTimeReference &&
            MessageLoggerSettings.TimeReference == TimeReference.StartTiming
                ? 1
                : 0);

        // Writing is started before any event is queued, so the RTC event below belongs to the new
        // file.
        _logFileWriter.StartWriting();

        // Record the time which has elapsed since the last trigger event (i.e. stop trigger...)
        // before we created this file
        _logFileWriter.EnqueueRtcEvent(stopTimeInUs);

        // Now we are ready to enqueue all frames until we "stop"
        State = CanMessageLoggerState.PreStart;

        // Add a timeout trigger if any
        if (MessageLoggerSettings.StartTriggerSettings.FirstOrDefault(static trg => trg.HasTimeoutTrigger) is { } timeoutTrigger)
        {
            // Only the first start trigger with a timeout is armed. The delay subtracts the time
            // already spent since stopTimeInUs: a 5000 ms timeout, stopTimeInUs 2,000,000 and
            // 2,500,000 µs elapsed give 5000 − 500 = 4500 ms.
            using (_triggerTimerLock.Lock())
            {
                _triggerTimer?.Dispose();
                _triggerTimer = null;
                _triggerTimer = HighPerformanceTimer.StartOneShotTimer(() =>
                        {
                            // The callback clears its own timer entry first, outside the state
                            // lock. It then starts logging only if no frame trigger started it
                            // meanwhile, writing the timer event at the current timestamp and
                            // arming the stop timeout from there.
                            using (_triggerTimerLock.Lock())
                            {
                                _triggerTimer?.Dispose();
                                _triggerTimer = null;
                            }
                            lock (_stateLock)
                            if (State == CanMessageLoggerState.PreStart)
                            {
                                var timeUs = (ulong)_timestampService.ElapsedMicroseconds;
                                _logFileWriter.EnqueueTriggerEvent(TRIGVAR_TYPE_TIMER, timeUs);
                                State = CanMessageLoggerState.Started;
                                _logger.LogInformation("{message}", MeasurementManager.StringsService["CanMessageLoggerStarted", Name]);
                                CreateStopTriggerTimer(timeUs);
                            }
                        },
                        TimeSpan.FromMilliseconds(timeoutTrigger.TimeoutTrigger -
                                                  (_timestampService.ElapsedMicroseconds - stopTimeInUs) / 1000.0));
            }
        }
    }

    /// <summary>
    /// Arms the first stop timeout, if any, from startTimeInUs, which replaces the pending start
    /// timer. Example: 3000 ms armed at 1,000,000 µs with 1,000,000 µs elapsed waits the full 3000
    /// ms.
    /// </summary>
    private void CreateStopTriggerTimer(ulong startTimeInUs)
    {
        if (MessageLoggerSettings.StopTriggerSettings.FirstOrDefault(static trg => trg.HasTimeoutTrigger) is { } timeoutTrigger)
        {
            using (_triggerTimerLock.Lock())
            {
                _triggerTimer?.Dispose();
                _triggerTimer = null;
                _triggerTimer = HighPerformanceTimer.StartOneShotTimer(() =>
                        {
                            lock (_stateLock)
                            {
                                // A stop by a trigger frame before the timeout leaves the state other
                                // than Started, so a late callback does nothing.
                                if (State != CanMessageLoggerState.Started)
                                    return;

                                // State goes to Stopped and the timer event is queued before
                                // CloseFileIfLoggerHasStopped, so the event lands in the file
                                // being closed; a restart then uses this stop time as the new
                                // file's reference.
                                var stopTimeUs = (ulong)_timestampService.ElapsedMicroseconds;
                                State = CanMessageLoggerState.Stopped;
                                _logger.LogInformation("{message}",MeasurementManager.StringsService["CanMessageLoggerStopped", Name]);

                                _logFileWriter.EnqueueTriggerEvent(TRIGVAR_TYPE_TIMER, stopTimeUs);

                                using (_triggerTimerLock.Lock())
                                {
                                    _triggerTimer?.Dispose();
                                    _triggerTimer = null;
                                }

                                CloseFileIfLoggerHasStopped();

                                if (State == CanMessageLoggerState.Stopped && MessageLoggerSettings.AutoRestartAfterStop &&
                                    (MessageLoggerSettings.StartTriggerSettings.Any(static trg => trg.TriggerCase != TriggerSettings.TriggerOneofCase.None) ||
                                     MessageLoggerSettings.StopTriggerSettings.Any(static trg => trg.TriggerCase != TriggerSettings.TriggerOneofCase.None)))
                                {
                                    StartNewLoggerIfStopped(stopTimeUs);
                                }
                            }
                        },
                        TimeSpan.FromMilliseconds(timeoutTrigger.TimeoutTrigger -
                                                  (_timestampService.ElapsedMicroseconds - startTimeInUs) / 1000.0));
            }
        }
    }

    /// <summary>
    /// Acts only in Stopped: it stops writing, then saves under the configured file name, passing
    /// the configured FileConflictAction.
    /// </summary>
    private void CloseFileIfLoggerHasStopped()
    {
        if (State != CanMessageLoggerState.Stopped) return;

        _logFileWriter.StopWriting();
        _logFileWriter.CloseAndSave(MessageLoggerSettings.FileName, MessageLoggerSettings.FileConflictAction);
    }

    private void StreamToFile(Frame message)
    {
        // A channel not among the sources has IndexOf −1, which Math.Max turns into channel 0.
        var channel = Math.Max(0, _sortedChannelNumbers.IndexOf(message.ChannelNumber));
        var logMsg = message.ToLogMsg(channel, false);
        // Frames that ToLogMsg cannot convert are skipped without an error.
        if (logMsg is null) return;

        // The third argument is the inverse of the frame's Tx flag.
        _logFileWriter.Enqueue(message.TimeUs, true, !message.Tx, logMsg);
    }

    private void StreamToFile(int type, ulong timeInUs)
    {
        _logFileWriter.EnqueueTriggerEvent(type, timeInUs);
    }

    private void StreamRTCToFile(ulong timeInUs)
    {
        _logFileWriter.EnqueueRtcEvent(timeInUs);
    }

    /// <summary>
    /// Returns true when the trigger list fires for this frame and sets triggerType to the event
    /// code to write, or leaves it null.
    /// </summary>
    private bool CheckTriggers(Frame message, TriggerOperator triggersOperator, IList<TriggerSettings> triggers, out int? triggerType)
    {
        triggerType = null;

        // With AND, every frame and signal trigger must match this frame before the first match
        // below decides; the other triggers do not take part.
        if (triggersOperator == TriggerOperator.And && !triggers.All(trg => trg.TriggerCase switch
            {
                TriggerSettings.TriggerOneofCase.FrameReceivedTrigger => CheckFrameReceivedTrigger(message, trg.FrameReceivedTrigger),
                TriggerSettings.TriggerOneofCase.SignalValueTrigger => CheckSignalValueTrigger(message, trg.SignalValueTrigger),
                _ => true,
            }))
            return false;

        // Example with OR and [timeout 5000, frame trigger]: a matching frame skips the timeout
        // entry, matches the frame trigger, cancels the pending timer and reports
        // TRIGVAR_TYPE_MSG_ID.
        foreach (var trigger in triggers)
        {
            switch (trigger.TriggerCase)
            {
                case TriggerSettings.TriggerOneofCase.None:
                    // A None entry fires at once with triggerType null and ends the scan.
                    return true;

                case TriggerSettings.TriggerOneofCase.TimeoutTrigger:
                    // Timeout triggers never match a frame; they fire only through the timer.
                    break;

                case TriggerSettings.TriggerOneofCase.FrameReceivedTrigger:
                    if (CheckFrameReceivedTrigger(message, trigger.FrameReceivedTrigger))
                    {
                        // Cancelling the pending timer here keeps a later timeout from firing a
                        // second start or stop for the same transition.
                        using (_triggerTimerLock.Lock())
                        {
                            _triggerTimer?.Dispose();
                            _triggerTimer = null;
                        }
                        triggerType = TRIGVAR_TYPE_MSG_ID;
                        return true;
                    }
                    break;

                case TriggerSettings.TriggerOneofCase.SignalValueTrigger:
                    if (CheckSignalValueTrigger(message, trigger.SignalValueTrigger))
                    {
                        using (_triggerTimerLock.Lock())
                        {
                            _triggerTimer?.Dispose();
                            _triggerTimer = null;
                        }
                        triggerType = TRIGVAR_TYPE_SIGVAL;
                        return true;
                    }
                    break;
            }
        }
        return false;
    }

    private static bool CheckFrameReceivedTrigger(in Frame message, FrameReceivedTrigger trigger)
    {
        // An unset source id becomes empty, which matches any source.
        return CheckFrameReceivedTrigger(
            message,
            trigger.FrameId,
            trigger.FrameIdType,
            trigger.HasSourceId ? trigger.SourceId : string.Empty);
    }

    private static bool CheckFrameReceivedTrigger(in Frame message, string frameId, string frameIdType, string sourceId)
    {
        if (!string.IsNullOrEmpty(sourceId))
        {
            if (message.SourceId != sourceId) return false;
        }

        // Any frame id type other than "extended" is treated as standard. Example: id text parsing
        // to 256 with a standard type matches a standard frame with Id 256 but not an extended
        // frame with the same Id; text that fails to parse never matches.
        if (frameIdType == "extended")
        {
            if (message.ExtendedId && StringToIntConverter.TryParse(frameId, out int parsedId) &&
                message.Id == parsedId)
            {
                return true;
            }
        }
        else
        {
            if (message.StandardId && StringToIntConverter.TryParse(frameId, out int parsedId) &&
                message.Id == parsedId)
            {
                return true;
            }
        }

        return false;
    }

    private static bool CheckSignalValueTrigger(in Frame message, SignalValueTrigger trigger)
    {
        if (!CheckFrameReceivedTrigger(
                message,
                trigger.FrameId,
                trigger.FrameIdType,
                trigger.HasSourceId ? trigger.SourceId : string.Empty))
            return false;

        // A frame without the named signal never fires the trigger, whatever the operator.
        if (!message.DoubleSignalValues.TryGetValue(trigger.SignalQualifiedName, out var value))
            return false;

        // An operator not listed here never fires.
        return trigger.Operator switch
        {
            SignalValueTriggerOperator.Eq => value.Value == trigger.SignalValue,
            SignalValueTriggerOperator.Ne => !(value.Value == trigger.SignalValue),
            SignalValueTriggerOperator.Lt => value.Value < trigger.SignalValue,
            SignalValueTriggerOperator.Le => value.Value <= trigger.SignalValue,
            SignalValueTriggerOperator.Ge => value.Value >= trigger.SignalValue,
            SignalValueTriggerOperator.Gt => value.Value > trigger.SignalValue,
            _ => false,
        };
    }

    public override void UpdateDescription()
    {
        // The description shows only the file name.
        Description = new List<string> { MessageLoggerSettings.FileName };
    }
}
