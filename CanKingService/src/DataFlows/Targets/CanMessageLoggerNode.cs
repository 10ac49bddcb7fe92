/*
 * Writes CAN frames that pass through this target node into a log file using a Kvlclib converter,
 * with start and stop triggers deciding which frames are kept. The node moves through Stopped,
 * PreStart and Started. Opening a converter on a temporary file puts it in PreStart. A start
 * trigger or start timeout moves it to Started. A stop trigger or stop timeout moves it back to
 * Stopped, and the converter is then deleted and the temporary file is moved to the configured
 * name on a background task. Frame callbacks and one-shot timer callbacks share the converter
 * handle, guarded by _fileHandleLock, and the pending timer, guarded by _triggerTimerLock.
 * PreStart must run before frames can be logged, and PostStop cancels the timer and closes the
 * file.
 */
namespace CanKingService.DataFlows.Targets;

/// <summary>
/// Frame callbacks return the frame when it took part in logging and return null when the logger
/// skipped it.
/// </summary>
public sealed class CanMessageLoggerNode : TargetNode
{
    private readonly ILogger<CanMessageLoggerNode> _logger;
    private readonly ITimestampService _timestampService;
    /// <summary>
    /// Ascending channel numbers of the channel sources, used to turn a frame's channel number into
    /// a channel index for the file. Sources on channels 3 and 1 give [1, 3], so a frame on channel
    /// 3 is written with index 1.
    /// </summary>
    private readonly List<int> _sortedChannelNumbers = [];

    /// <summary>
    /// Converter for the current temporary file. It is non-null from a successful
    /// StartNewLoggerIfStopped until CloseFileIfLoggerHasStopped deletes it. Every read and write
    /// happens under _fileHandleLock.
    /// </summary>
    private Kvaser.KvlcLib.Kvlclib.Handle? _fileHandle;
    private string? _filename;
    private readonly AsyncLock _fileHandleLock = new();

    /// <summary>
    /// Holds at most one pending one-shot timer, for either a start timeout or a stop timeout.
    /// Arming either kind disposes whatever was pending first.
    /// </summary>
    private IDisposable? _triggerTimer;
    private readonly AsyncLock _triggerTimerLock = new();

    private CanMessageLoggerState _state;
    /// <summary>
    /// Trigger types passed to StreamToFile(int, double) to tag the trigger event written to the
    /// file.
    /// </summary>
    private const int TRIGVAR_TYPE_MSG_ID = 0;
    private const int TRIGVAR_TYPE_SIGVAL = 3;
    private const int TRIGVAR_TYPE_TIMER = 5;

    public CanMessageLoggerNode(
        ILoggerFactory loggerFactory,
        MeasurementManager measurementManager,
        TargetNodeProperties nodeProperties,
        ITimestampService timestampService)
        : base(loggerFactory, measurementManager, nodeProperties)
    {
        // Any failure disposes the partly built node before rethrowing, so the base class releases
        // what it already holds.
        try
        {
            // The settings must be the message logger case, because MessageLoggerSettings reads
            // that case directly.
            if (nodeProperties.SettingsCase != TargetNodeProperties.SettingsOneofCase.MessageLoggerSettings)
            {
                throw measurementManager.CommandExceptionsService.InvalidSettings();
            }

            _logger = loggerFactory.CreateLogger<CanMessageLoggerNode>();
            _timestampService = timestampService;

            // Assigns the field rather than State, so no status message is sent during
            // construction.
            _state = CanMessageLoggerState.Stopped;

            // At this point only the file name and the writability of its folder are checked. The
            // channel list stays empty until ValidateConfiguration runs.
            if (!ValidateConfigurationInternal())
            {
                throw measurementManager.CommandExceptionsService.InvalidSettings();
            }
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
        // Accepts only message logger settings for this same node. Equal settings are a no-op.
        // Invalid settings are rolled back before throwing, so the node keeps its last valid
        // configuration.
        set
        {
            if (value.SettingsCase == TargetNodeProperties.SettingsOneofCase.MessageLoggerSettings && value.BaseNode.Identifier == Identifier)
            {
                if (!Equals(TargetNodeProperties, value))
                {
                    var tempNodeProperties = base.TargetNodeProperties;
                    // The new value has to be installed before validating, because
                    // ValidateConfigurationInternal reads it through MessageLoggerSettings.
                    base.TargetNodeProperties = value;
                    if (!ValidateConfigurationInternal())
                    {
                        base.TargetNodeProperties = tempNodeProperties;
                        throw MeasurementManager.CommandExceptionsService.InvalidSettings();
                    }
                    UpdateDescription();
                }
            }
            else
            {
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();
            }
        }
    }

    public MessageLoggerSettings MessageLoggerSettings => TargetNodeProperties.MessageLoggerSettings;

    private CanMessageLoggerState State
    {
        get => _state;
        // Sends a status message only on a real change. PreStart and Stopped both report as
        // Stopped, because only Started maps to Started.
        set
        {
            if (_state != value)
            {
                _state = value;
                MeasurementManager.StreamNode.SendStatus(
                    Identifier,
                    Name,
                    new Status.MessageLoggerStatus
                    {
                        State = _state switch
                        {
                            CanMessageLoggerState.Started => Status.MessageLoggerState.Started,
                            _ => Status.MessageLoggerState.Stopped,
                        },
                    });
            }
        }
    }

    public override bool ValidateConfiguration(
        IReadOnlyList<ISourceNode> sources,
        IReadOnlyList<IDataProcessorNode> dataProcessors,
        IReadOnlyList<ITargetNode> targets)
    {
        // The channel list is rebuilt from the sources before the settings check, so it updates
        // even when validation fails.
        _sortedChannelNumbers.Clear();
        _sortedChannelNumbers.AddRange(sources.OfType<IChannelNode>().Select(n => n.ChannelSettings.ChannelNumber).Order());

        // Errors is cleared only on success. On failure ValidateConfigurationInternal has already
        // set it.
        if (ValidateConfigurationInternal())
        {
            Errors = string.Empty;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Checks, in order, that the file name is not blank and that its folder is writable. The first
    /// failure sets Errors, logs it and returns false. Success leaves Errors untouched.
    /// </summary>
    private bool ValidateConfigurationInternal()
    {
        if (string.IsNullOrWhiteSpace(MessageLoggerSettings.FileName))
        {
            Errors = (string)MeasurementManager.StringsService["NoLogFileSpecified"];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", [Errors]);
            return false;
        }

        if (!FileSystemHelper.IsDirectoryOfFileWritable(MessageLoggerSettings.FileName!, false))
        {
            Errors = (string)MeasurementManager.StringsService["MissingPermissionsToCreateFile"];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", [Errors]);
            return false;
        }

        return true;
    }

    public override void PreStart()
    {
        base.PreStart();

        // Forces Stopped so that StartNewLoggerIfStopped will open a file. A stop time of 0 makes
        // a start timeout count from timestamp 0. For example, a 5000 ms timeout with 1.2 s
        // already elapsed arms a 3800 ms timer.
        State = CanMessageLoggerState.Stopped;
        StartNewLoggerIfStopped(0);
    }

    public override void PostStop()
    {
        // The timer is cancelled first so that no callback can change state or reopen a file after
        // the stop.
        using (_triggerTimerLock.Lock())
        {
            _triggerTimer?.Dispose();
            _triggerTimer = null;
        }

        base.PostStop();

        // The stop message is logged only when logging had really started, not when the node was
        // still waiting in PreStart.
        if (State == CanMessageLoggerState.Started)
        {
            _logger.LogInformation("{message}", [MeasurementManager.StringsService["CanMessageLoggerStopped", Name]]);
        }

        State = CanMessageLoggerState.Stopped;

        // Moves the temporary file to its target name, because State is Stopped by now.
        CloseFileIfLoggerHasStopped();
    }

    public override CanFrameRecord? OnRxMessage(CanFrameRecord message)
    {
        // Received and transmitted frames share the same trigger and logging path.
        return CheckTriggersAndLogMessage(message);
    }

    public override CanFrameRecord? OnTxMessage(CanFrameRecord message)
    {
        return CheckTriggersAndLogMessage(message);
    }

    /// <summary>
    /// Error frames bypass the start and stop triggers and are written only while Started.
    /// </summary>
    public override CanFrameRecord? OnErrorMessage(CanFrameRecord message)
    {
        if (State != CanMessageLoggerState.Started)
        {
            return null;
        }
        StreamToFile(message);
        return message;
    }

    /// <summary>
    /// Returns null while Stopped, and returns null while PreStart unless the start triggers match.
    /// When no start trigger is configured, the first frame starts logging. Stop triggers are then
    /// checked on the same frame, including the frame that just started logging.
    /// </summary>
    private CanFrameRecord? CheckTriggersAndLogMessage(CanFrameRecord message)
    {
        if (State == CanMessageLoggerState.Stopped)
        {
            return null;
        }

        if (State == CanMessageLoggerState.PreStart)
        {
            if (MessageLoggerSettings.StartTriggerSettings.Any(static trg => trg.TriggerCase != TriggerSettings.TriggerOneofCase.None)
                && !CheckTriggers(message, MessageLoggerSettings.StartTriggersOperator, MessageLoggerSettings.StartTriggerSettings))
            {
                return null;
            }

            State = CanMessageLoggerState.Started;
            _logger.LogInformation("{message}", [MeasurementManager.StringsService["CanMessageLoggerStarted", Name]]);

            // The starting frame's time is the base for the stop timeout.
            CreateStopTriggerTimer(message.Time);
        }

        if (MessageLoggerSettings.StopTriggerSettings.Any(static trg => trg.TriggerCase != TriggerSettings.TriggerOneofCase.None)
            && CheckTriggers(message, MessageLoggerSettings.StopTriggersOperator, MessageLoggerSettings.StopTriggerSettings))
        {
            State = CanMessageLoggerState.Stopped;
            _logger.LogInformation("{message}", [MeasurementManager.StringsService["CanMessageLoggerStopped", Name]]);
        }

        // The frame is written after the stop check, so a frame that fires a stop trigger is still
        // the last entry in the file.
        StreamToFile(message);

        // Does nothing unless this frame stopped the logger.
        CloseFileIfLoggerHasStopped();

        // Auto-restart happens only when at least one start or stop trigger is configured. The new
        // start timeout then counts from this frame's time.
        if (State == CanMessageLoggerState.Stopped && MessageLoggerSettings.AutoRestartAfterStop)
        {
            if (MessageLoggerSettings.StartTriggerSettings.Any(static trg => trg.TriggerCase != TriggerSettings.TriggerOneofCase.None)
                || MessageLoggerSettings.StopTriggerSettings.Any(static trg => trg.TriggerCase != TriggerSettings.TriggerOneofCase.None))
            {
                StartNewLoggerIfStopped(message.Time);
            }
        }

        return message;
    }

    /// <summary>
    /// Opens a new temporary file and enters PreStart, but only from Stopped and only when the node
    /// has no errors and is not disabled. A converter failure sets Errors and returns before
    /// PreStart, so the node stays Stopped.
    /// </summary>
    private void StartNewLoggerIfStopped(double stopTimeInSec)
    {
        if (State != CanMessageLoggerState.Stopped)
        {
            return;
        }

        if (HasErrors || Disabled)
        {
            return;
        }

        using (_fileHandleLock.Lock())
        {
            // A leftover converter is deleted without moving its file.
            if (_fileHandle != null)
            {
                _ = Kvaser.KvlcLib.Kvlclib.DeleteConverter(_fileHandle);
                _fileHandle = null;
            }

            // The "N" GUID format is 32 hex digits without hyphens, so each start gets a distinct
            // file in the temp folder.
            _filename = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var status = Kvaser.KvlcLib.Kvlclib.CreateConverter(out _fileHandle, _filename, MessageLoggerSettings.FileFormat);
            if (status.HasError("CreateConverter", null, out var error))
            {
                _logger.LogError(AppLogEvents.Error, "Kvlclib error: {error}", [error]);
                Errors = (string)MeasurementManager.StringsService["CouldNotOpenFile", error!];
                return;
            }
            // Events are fed to the converter as memo log events. On failure the converter is
            // deleted, so no half-set-up handle stays in _fileHandle.
            status = Kvaser.KvlcLib.Kvlclib.FeedSelectFormat(_fileHandle, Kvaser.KvlcLib.Kvlclib.FileFormat.FILE_FORMAT_MEMO_LOG);
            if (status.HasError("FeedSelectFormat", null, out error))
            {
                _logger.LogError(AppLogEvents.Error, "Kvlclib error: {error}", [error]);
                Errors = (string)MeasurementManager.StringsService["CouldNotOpenFile", error!];
                _ = Kvaser.KvlcLib.Kvlclib.DeleteConverter(_fileHandle);
                _fileHandle = null;
                return;
            }

            // Ignore return status from WriteFileProperty since not all properties are supported by every file format.
            _ = WriteFileProperty(Kvaser.KvlcLib.Kvlclib.Property.PROPERTY_CREATION_DATE, DateTimeOffset.Now.ToUnixTimeSeconds());
            _ = WriteFileProperty(Kvaser.KvlcLib.Kvlclib.Property.PROPERTY_DATA_IN_HEX, 1);
            _ = WriteFileProperty(Kvaser.KvlcLib.Kvlclib.Property.PROPERTY_DECIMAL_CHAR, '.');
            _ = WriteFileProperty(Kvaser.KvlcLib.Kvlclib.Property.PROPERTY_FILL_BLANKS, 1);
            _ = WriteFileProperty(Kvaser.KvlcLib.Kvlclib.Property.PROPERTY_FIRST_TRIGGER, 1);
            _ = WriteFileProperty(Kvaser.KvlcLib.Kvlclib.Property.PROPERTY_ID_IN_HEX, 1);
            _ = WriteFileProperty(Kvaser.KvlcLib.Kvlclib.Property.PROPERTY_WRITE_HEADER, 1);
        }
        // This is set outside the file lock, after the converter is ready.
        State = CanMessageLoggerState.PreStart;

        // Only the first start trigger that has a timeout is used.
        if (MessageLoggerSettings.StartTriggerSettings.FirstOrDefault(static trg => trg.HasTimeoutTrigger) is { } trigger)
        {
            using (_triggerTimerLock.Lock())
            {
                _triggerTimer?.Dispose();
                _triggerTimer = null;
                // The callback clears its own timer slot, then acts only if still in PreStart. It
                // writes a timer trigger event, starts logging and arms the stop timeout from the
                // same stamp. The delay subtracts the time already spent since stopTimeInSec. For
                // example, a 2000 ms timeout, a stop at 10.0 s and now at 10.3 s give 1700 ms.
                _triggerTimer = HighPerformanceTimer.StartOneShotTimer(() =>
                {
                    using (_triggerTimerLock.Lock())
                    {
                        _triggerTimer?.Dispose();
                        _triggerTimer = null;
                    }
                    if (State == CanMessageLoggerState.PreStart)
                    {
                        var stamp = _timestampService.ElapsedSeconds;
                        StreamToFile(TRIGVAR_TYPE_TIMER, stamp);
                        State = CanMessageLoggerState.Started;
                        _logger.LogInformation("{message}", [MeasurementManager.StringsService["CanMessageLoggerStarted", Name]]);

                        CreateStopTriggerTimer(stamp);
                    }
                }, TimeSpan.FromMilliseconds(trigger.TimeoutTrigger - 1000.0 * (_timestampService.ElapsedSeconds - stopTimeInSec)));
            }
        }
    }

    /// <summary>
    /// Arms the first stop trigger that has a timeout, counting from startTimeInSec. The callback
    /// sets Stopped before writing the timer event. That still lands in the file, because
    /// StreamToFile(int, double) checks only the handle. The callback then closes the file and may
    /// restart from its stamp.
    /// </summary>
    private void CreateStopTriggerTimer(double startTimeInSec)
    {
        if (MessageLoggerSettings.StopTriggerSettings.FirstOrDefault(static trg => trg.HasTimeoutTrigger) is { } trigger)
        {
            using (_triggerTimerLock.Lock())
            {
                _triggerTimer?.Dispose();
                _triggerTimer = null;
                _triggerTimer = HighPerformanceTimer.StartOneShotTimer(() =>
                {
                    var stamp = _timestampService.ElapsedSeconds;
                    State = CanMessageLoggerState.Stopped;
                    _logger.LogInformation("{message}", [MeasurementManager.StringsService["CanMessageLoggerStopped", Name]]);
                    StreamToFile(TRIGVAR_TYPE_TIMER, stamp);

                    using (_triggerTimerLock.Lock())
                    {
                        _triggerTimer?.Dispose();
                        _triggerTimer = null;
                    }

                    CloseFileIfLoggerHasStopped();

                    if (State == CanMessageLoggerState.Stopped && MessageLoggerSettings.AutoRestartAfterStop)
                    {
                        if (MessageLoggerSettings.StartTriggerSettings.Any(static trg => trg.TriggerCase != TriggerSettings.TriggerOneofCase.None)
                            || MessageLoggerSettings.StopTriggerSettings.Any(static trg => trg.TriggerCase != TriggerSettings.TriggerOneofCase.None))
                        {
                            StartNewLoggerIfStopped(stamp);
                        }
                    }
                }, TimeSpan.FromMilliseconds(trigger.TimeoutTrigger - 1000.0 * (_timestampService.ElapsedSeconds - startTimeInSec)));
            }
        }
    }

    /// <summary>
    /// All three overloads differ only in value type. Each first asks whether the configured output
    /// format supports the property, and returns false if it does not or if the query fails. They
    /// are called only under _fileHandleLock, right after the converter was created.
    /// </summary>
    private bool WriteFileProperty(Kvaser.KvlcLib.Kvlclib.Property property, char value)
    {
        var status = Kvaser.KvlcLib.Kvlclib.IsPropertySupported(MessageLoggerSettings.FileFormat, property, out var supported);
        if (status != Kvaser.KvlcLib.Kvlclib.Status.OK || supported == 0)
        {
            return false;
        }
        status = Kvaser.KvlcLib.Kvlclib.SetProperty(_fileHandle!, property, value);
        return status == Kvaser.KvlcLib.Kvlclib.Status.OK;
    }

    private bool WriteFileProperty(Kvaser.KvlcLib.Kvlclib.Property property, int value)
    {
        var status = Kvaser.KvlcLib.Kvlclib.IsPropertySupported(MessageLoggerSettings.FileFormat, property, out var supported);
        if (status != Kvaser.KvlcLib.Kvlclib.Status.OK || supported == 0)
        {
            return false;
        }
        status = Kvaser.KvlcLib.Kvlclib.SetProperty(_fileHandle!, property, value);
        return status == Kvaser.KvlcLib.Kvlclib.Status.OK;
    }

    private bool WriteFileProperty(Kvaser.KvlcLib.Kvlclib.Property property, long value)
    {
        var status = Kvaser.KvlcLib.Kvlclib.IsPropertySupported(MessageLoggerSettings.FileFormat, property, out var supported);
        if (status != Kvaser.KvlcLib.Kvlclib.Status.OK || supported == 0)
        {
            return false;
        }
        status = Kvaser.KvlcLib.Kvlclib.SetProperty(_fileHandle!, property, value);
        return status == Kvaser.KvlcLib.Kvlclib.Status.OK;
    }

    /// <summary>
    /// Does nothing unless State is Stopped and a converter is open. After the converter is
    /// deleted, the temporary path is copied to a local before _filename is cleared, because the
    /// background task moves the file later.
    /// </summary>
    private void CloseFileIfLoggerHasStopped()
    {
        using (_fileHandleLock.Lock())
        {
            if (State != CanMessageLoggerState.Stopped || _fileHandle == null)
            {
                return;
            }

            _ = Kvaser.KvlcLib.Kvlclib.DeleteConverter(_fileHandle);
            _fileHandle = null;

            // When the converter produced no file, there is nothing to move.
            if (!File.Exists(_filename))
            {
                _filename = null;
                return;
            }

            var filename = _filename;
            // Exceptions from the move task are dropped here. SaveFile already logs its expected
            // failures and sets Errors.
            _ = Task.Run(() =>
            {
                try
                {
                    SaveFile(filename);
                }
                catch (Exception)
                {
                    // ignore
                }
            });

            _filename = null;
        }
    }

    /// <summary>
    /// Chooses the target name from the conflict action, then moves the temporary file there and
    /// sets its permissions. If deleting an existing target fails under Overwrite, Errors is set
    /// and the temporary file is left in place.
    /// </summary>
    private void SaveFile(string filename)
    {
        var targetFilename = string.Empty;
        if (MessageLoggerSettings.FileConflictAction == FileConflictAction.Overwrite)
        {
            targetFilename = MessageLoggerSettings.FileName!;
            if (File.Exists(targetFilename))
            {
                try
                {
                    File.Delete(targetFilename);
                }
                catch (Exception ex)
                {
                    _logger.LogError(AppLogEvents.Error, "{error}", [MeasurementManager.StringsService["CouldNotCreateFile", ex.Message]]);
                    Errors = (string)MeasurementManager.StringsService["CouldNotCreateFile", ex.Message];
                    return;
                }
            }
        }
        else if (MessageLoggerSettings.FileConflictAction == FileConflictAction.NumberingSuffix)
        {
            // Takes the first free numbered name starting at 1. With log_1.txt and log_2.txt
            // present, log.txt becomes log_3.txt.
            var i = 1;
            var directoryName = Path.GetDirectoryName(MessageLoggerSettings.FileName) ?? string.Empty;
            var fileNameNoExt = Path.GetFileNameWithoutExtension(MessageLoggerSettings.FileName);
            var fileNameExt = Path.GetExtension(MessageLoggerSettings.FileName);
            targetFilename = Path.Combine(directoryName, $"{fileNameNoExt}_{i}{fileNameExt}");
            while (File.Exists(targetFilename))
            {
                i++;
                targetFilename = Path.Combine(directoryName, $"{fileNameNoExt}_{i}{fileNameExt}");
            }
        }
        else if (MessageLoggerSettings.FileConflictAction == FileConflictAction.DateTimeSuffix)
        {
            var directoryName = Path.GetDirectoryName(MessageLoggerSettings.FileName) ?? string.Empty;
            var fileNameNoExt = Path.GetFileNameWithoutExtension(MessageLoggerSettings.FileName);
            var fileNameExt = Path.GetExtension(MessageLoggerSettings.FileName);
            // The suffix has one-second resolution, and the loop recomputes it until the name is
            // free.
            targetFilename = Path.Combine(directoryName, $"{fileNameNoExt}_{DateTime.Now:yyyyMMdd_HHmmss}{fileNameExt}");
            while (File.Exists(targetFilename))
            {
                targetFilename = Path.Combine(directoryName, $"{fileNameNoExt}_{DateTime.Now:yyyyMMdd_HHmmss}{fileNameExt}");
            }
        }

        try
        {
            File.Move(filename, targetFilename);
            _ = targetFilename.SetFilePermissions(_logger);
        }
        catch (Exception ex)
        {
            _logger.LogError(AppLogEvents.Error, "{error}", [MeasurementManager.StringsService["CouldNotCreateFile", ex.Message]]);
            Errors = (string)MeasurementManager.StringsService["CouldNotCreateFile", ex.Message];
        }
    }

    /// <summary>
    /// Writes a frame only while a converter is open, even if State has already turned Stopped. A
    /// failed feed skips conversion. Either failure sets Errors, but later frames are still
    /// attempted.
    /// </summary>
    private void StreamToFile(CanFrameRecord message)
    {
        using (_fileHandleLock.Lock())
        {
            if (_fileHandle != null)
            {
                // IndexOf returns -1 for a channel not in the list, and Math.Max turns that into
                // index 0.
                var channelNumberIndex = Math.Max(0, _sortedChannelNumbers.IndexOf(message.ChannelNo));
                var status = Kvaser.KvlcLib.Kvlclib.FeedLogEvent(_fileHandle, message.ToLogMsg(channelNumberIndex));
                if (status.HasError("FeedLogEvent", null, out var error))
                {
                    _logger.LogError(AppLogEvents.Error, "Kvlclib error: {error}", [error]);
                    Errors = (string)MeasurementManager.StringsService["CouldNotLogToFile", error!];
                    return;
                }

                status = Kvaser.KvlcLib.Kvlclib.ConvertEvent(_fileHandle);
                if (status.HasError("ConvertEvent", null, out error))
                {
                    _logger.LogError(AppLogEvents.Error, "Kvlclib error: {error}", [error]);
                    Errors = (string)MeasurementManager.StringsService["CouldNotLogToFile", error!];
                }
            }
        }
    }

    private void StreamToFile(int type, double timeInSec)
    {
        using (_fileHandleLock.Lock())
        {
            if (_fileHandle != null)
            {
                // The timestamp is converted from seconds to nanoseconds, so 1.5 s becomes
                // 1500000000.
                var trigger = new Kvaser.KvmLib.Kvmlib.LogTrigger { type = type, timeStamp = (long)(timeInSec * 1e9) };
                var status = Kvaser.KvlcLib.Kvlclib.FeedLogEvent(_fileHandle, trigger);
                if (status.HasError("FeedLogEvent", null, out var error))
                {
                    _logger.LogError(AppLogEvents.Error, "Kvlclib error: {error}", [error]);
                    Errors = (string)MeasurementManager.StringsService["CouldNotLogToFile", error!];
                    return;
                }

                status = Kvaser.KvlcLib.Kvlclib.ConvertEvent(_fileHandle);
                if (status.HasError("ConvertEvent", null, out error))
                {
                    _logger.LogError(AppLogEvents.Error, "Kvlclib error: {error}", [error]);
                    Errors = (string)MeasurementManager.StringsService["CouldNotLogToFile", error!];
                }
            }
        }
    }

    private bool CheckTriggers(CanFrameRecord message, TriggerOperator triggersOperator, IList<TriggerSettings> triggers)
    {
        // With AND, every frame and signal trigger must match this frame before the first match
        // below decides; the other triggers do not take part.
        if (triggersOperator == TriggerOperator.And && !triggers.All(trg => trg.TriggerCase switch
            {
                TriggerSettings.TriggerOneofCase.FrameReceivedTrigger => CheckFrameReceivedTrigger(message, trg.FrameReceivedTrigger),
                TriggerSettings.TriggerOneofCase.SignalValueTrigger => CheckSignalValueTrigger(message, trg.SignalValueTrigger),
                _ => true,
            }))
            return false;

        // After the AND check, the first decisive entry in list order wins. None returns true and
        // NeverTrigger returns false. A matching frame or signal trigger returns true, and
        // non-matching entries and timeout triggers are skipped. So a NeverTrigger listed before a
        // matching frame trigger gives false, and an empty list gives false.
        foreach (var triggerSettings in triggers)
        {
            switch (triggerSettings.TriggerCase)
            {
                case TriggerSettings.TriggerOneofCase.None:
                    return true;

                case TriggerSettings.TriggerOneofCase.NeverTrigger:
                    return false;

                case TriggerSettings.TriggerOneofCase.FrameReceivedTrigger:
                    if (CheckFrameReceivedTrigger(message, triggerSettings.FrameReceivedTrigger))
                    {
                        // A trigger match cancels the pending timeout so it cannot fire as well.
                        // The trigger event is then written with the frame's own time.
                        using (_triggerTimerLock.Lock())
                        {
                            _triggerTimer?.Dispose();
                            _triggerTimer = null;
                        }
                        StreamToFile(TRIGVAR_TYPE_MSG_ID, message.Time);
                        return true;
                    }
                    break;

                case TriggerSettings.TriggerOneofCase.SignalValueTrigger:
                    if (CheckSignalValueTrigger(message, triggerSettings.SignalValueTrigger))
                    {
                        using (_triggerTimerLock.Lock())
                        {
                            _triggerTimer?.Dispose();
                            _triggerTimer = null;
                        }
                        StreamToFile(TRIGVAR_TYPE_SIGVAL, message.Time);
                        return true;
                    }
                    break;
            }
        }
        return false;
    }

    private static bool CheckFrameReceivedTrigger(CanFrameRecord message, FrameReceivedTrigger trigger)
    {
        return CheckFrameReceivedTrigger(message, trigger.FrameId);
    }

    /// <summary>
    /// A trailing x in either case selects extended identifiers, and the text before it is parsed.
    /// Without the suffix only standard frames match. For example, "100x" matches an extended frame
    /// whose id parses from "100". Text that does not parse never matches.
    /// </summary>
    private static bool CheckFrameReceivedTrigger(CanFrameRecord message, string frameId)
    {
        if (frameId.EndsWith("x", StringComparison.OrdinalIgnoreCase))
        {
            if (message.ExtendedId)
            {
                if (StringToIntConverter.TryParse(frameId[..^1], out var id) && message.Id == id)
                {
                    return true;
                }
            }
        }
        else
        {
            if (message.StandardId && StringToIntConverter.TryParse(frameId, out var id) && message.Id == id)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The frame must match first, then the named signal's value is compared with the configured
    /// value. A missing signal or an unknown operator gives false. Eq and Ne compare the doubles
    /// exactly.
    /// </summary>
    private static bool CheckSignalValueTrigger(CanFrameRecord message, SignalValueTrigger trigger)
    {
        if (!CheckFrameReceivedTrigger(message, trigger.FrameId))
        {
            return false;
        }

        if (message.DoubleSignalValues.TryGetValue(trigger.SignalQualifiedName, out var signal))
        {
            return trigger.Operator switch
            {
                SignalValueTriggerOperator.Eq => signal.Value == trigger.SignalValue,
                SignalValueTriggerOperator.Ne => signal.Value != trigger.SignalValue,
                SignalValueTriggerOperator.Lt => signal.Value < trigger.SignalValue,
                SignalValueTriggerOperator.Le => signal.Value <= trigger.SignalValue,
                SignalValueTriggerOperator.Ge => signal.Value >= trigger.SignalValue,
                SignalValueTriggerOperator.Gt => signal.Value > trigger.SignalValue,
                _ => false,
            };
        }
        return false;
    }

    public override void UpdateDescription()
    {
        // The description shows only the configured target file name.
        Description =
        [
            MessageLoggerSettings.FileName!,
        ];
    }
}
