/*
 * Writes CAN/LIN frames from a measurement's data flow into a log file through a Kvlclib writer,
 * and controls when logging runs with start and stop triggers. A frame trigger, a signal-value
 * trigger or a timeout can fire these triggers, and logging can restart itself after it stops.
 * PreStart opens a file and puts the node in PreStart. Frames or a start timeout move it to
 * Started. A stop trigger or stop timeout moves it to Stopped, which closes and saves the file.
 * PostStop cancels any timer and closes the file. Frame handlers and timer callbacks share State,
 * the writer and the temporary database files under _stateLock.
 */
using CanKingService.Data;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.Extensions;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.Protos.Status;
using Kvaser.KvlcLib;
using Kvaser.KvmLib;
using Kvaser.Sdk.Database;
using Kvaser.Sdk.LogFile;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;

namespace CanKingService.DataFlows.Targets;

public sealed class SignalLoggerNode : TargetNode
{
    /// <summary>
    /// Type codes passed to EnqueueTriggerEvent to mark what began or ended logging: a frame-id
    /// match, a signal-value match, a timeout, or startup when no start trigger is configured.
    /// </summary>
    private const int TRIGVAR_TYPE_MSG_ID = 0;
    private const int TRIGVAR_TYPE_SIGVAL = 3;
    private const int TRIGVAR_TYPE_TIMER = 5;
    private const int TRIGVAR_TYPE_STARTUP = 9;

    private readonly ILogger<SignalLoggerNode> _logger;
    private readonly ITimestampService _timestampService;
    /// <summary>
    /// Guards only _triggerTimer. Where both locks are held, _stateLock is taken first, in frame
    /// handlers and in timer callbacks alike.
    /// </summary>
    private readonly AsyncLock _triggerTimerLock = new();
    /// <summary>
    /// Serializes frame handling, PreStart, PostStop and timer callbacks, since all of them read
    /// and change State, the writer and _tempDatabaseFiles.
    /// </summary>
    private readonly object _stateLock = new();

    private SignalLoggerState _state;
    private readonly ServiceLogFileWriter _logFileWriter;
    private IDisposable? _triggerTimer;
    private SignalFilter _signalFilter;
    /// <summary>
    /// Ascending channel numbers of the channel source nodes; a frame's position in this list is
    /// the channel number written to the log.
    /// </summary>
    private List<int> _sortedChannelNumbers = [];
    /// <summary>
    /// Database files written to the temp directory for the current log file; they are deleted when
    /// the file is closed or before the next file is created.
    /// </summary>
    private List<string>? _tempDatabaseFiles;

    /// <summary>
    /// Rejects properties that do not carry signal logger settings; on any exception the node is
    /// disposed before the exception is rethrown.
    /// </summary>
    public SignalLoggerNode(
        ILoggerFactory loggerFactory,
        MeasurementManager measurementManager,
        TargetNodeProperties nodeProperties,
        ITimestampService timestampService)
        : base(loggerFactory, measurementManager, nodeProperties)
    {
        try
        {
            if (nodeProperties.SettingsCase != TargetNodeProperties.SettingsOneofCase.SignalLoggerSettings)
            {
                throw measurementManager.CommandExceptionsService.InvalidSettings();
            }

            _logger = loggerFactory.CreateLogger<SignalLoggerNode>();
            _timestampService = timestampService;
            _state = SignalLoggerState.Stopped;
            // Errors reported by the writer through this callback become the node's Errors.
            _logFileWriter = new ServiceLogFileWriter(_logger, measurementManager.StringsService, (errors) => Errors = errors);
            _signalFilter = new SignalFilter(measurementManager, nodeProperties.SignalLoggerSettings.SignalFilter);
            // With throwOnError set, a missing file name, an unusable path or an unwritable
            // directory throws; a directory that does not exist only sets Errors.
            _ = ValidateConfigurationInternal(true);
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
            // Settings for another node identifier are rejected as well as settings of another
            // kind; equal properties are a no-op.
            if (value.SettingsCase != TargetNodeProperties.SettingsOneofCase.SignalLoggerSettings || value.BaseNode.Identifier != Identifier)
            {
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();
            }

            if (Equals(TargetNodeProperties, value)) { return; }

            _signalFilter = new SignalFilter(MeasurementManager, value.SignalLoggerSettings.SignalFilter);
            var prevProperties = base.TargetNodeProperties;
            base.TargetNodeProperties = value;
            // On failed validation both the properties and the filter are put back as they were
            // before the exception is thrown, so the node keeps its last valid configuration.
            if (ValidateConfigurationInternal() is false)
            {
                base.TargetNodeProperties = prevProperties;
                _signalFilter = new SignalFilter(MeasurementManager, prevProperties.SignalLoggerSettings.SignalFilter);
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();
            }
            UpdateDescription();
        }
    }

    public SignalLoggerSettings SignalLoggerSettings => TargetNodeProperties.SignalLoggerSettings;
    protected override bool DrainInputOnStop => true;

    private SignalLoggerState State
    {
        get => _state;
        set
        {
            if (_state != value)
            {
                _state = value;
                // The proto LoggerState is offset by one from SignalLoggerState, so internal value
                // n is sent as n + 1; a status goes out only on an actual change.
                MeasurementManager.StreamNode.SendStatus(Identifier, Name, new LoggerStatus { State = (LoggerState)((int)_state + 1) });
            }
        }
    }

    public override bool ValidateConfiguration(
        IReadOnlyList<ISourceNode> sources,
        IReadOnlyList<IDataProcessorNode> dataProcessors,
        IReadOnlyList<ITargetNode> targets)
    {
        // For example, channel sources 3 and 1 give [1, 3], so frames on channel 3 are logged as
        // channel 1.
        _sortedChannelNumbers = sources
            .OfType<IChannelNode>()
            .Select(n => n.ChannelSettings.ChannelNumber)
            .Order()
            .ToList();

        if (ValidateConfigurationInternal())
        {
            // Errors are cleared only when validation succeeds; a failure leaves the message set
            // by ValidateConfigurationInternal.
            Errors = string.Empty;
            return true;
        }
        return false;
    }

    private bool ValidateConfigurationInternal(bool throwOnError = false)
    {
        if (string.IsNullOrWhiteSpace(SignalLoggerSettings.FileName))
        {
            Errors = MeasurementManager.StringsService["NoLogFileSpecified"];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
            if (throwOnError) { throw MeasurementManager.CommandExceptionsService.InvalidSettings(); }

            return false;
        }

        string? parentDirectory = null;
        try
        {
            // Only a rooted path with valid characters yields a parent directory; a bare name such
            // as "log.txt" leaves it null and is reported as a missing path.
            if (Path.IsPathRooted(SignalLoggerSettings.FileName) && SignalLoggerSettings.FileName.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.GetFileName(SignalLoggerSettings.FileName).IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            {
                parentDirectory = Path.GetDirectoryName(SignalLoggerSettings.FileName);
            }
        }
        // Path.GetDirectoryName() may throw ArgumentException if filePath contains invalid characters
        // May throw PathTooLongException
        catch (ArgumentException) { }
        catch (PathTooLongException) { }

        if (string.IsNullOrEmpty(parentDirectory))
        {
            Errors = MeasurementManager.StringsService["MissingPathToLogFile"];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
            if (throwOnError) { throw MeasurementManager.CommandExceptionsService.InvalidSettings(); }

            return false;
        }

        // This check returns false without throwing, even when throwOnError is set.
        if (FileSystemHelper.DirectoryExists(parentDirectory, _logger) is false)
        {
            Errors = MeasurementManager.StringsService["MissingPathToLogFile"];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
            return false;
        }

        if (FileSystemHelper.IsDirectoryOfFileWritable(SignalLoggerSettings.FileName) is false)
        {
            Errors = MeasurementManager.StringsService["MissingPermissionsToCreateFile"];
            _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
            if (throwOnError) { throw MeasurementManager.CommandExceptionsService.InvalidSettings(); }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Opens a new log file with 0 as the reference time, so a start timeout counts from timestamp
    /// zero and not from the call. For example, a 5000 ms timeout with 2,000,000 us already elapsed
    /// fires after 3000 ms.
    /// </summary>
    public override void PreStart()
    {
        base.PreStart();
        lock (_stateLock)
        {
            State = SignalLoggerState.Stopped;
            StartNewLoggerIfStopped(0);
        }
    }

    public override void PostStop()
    {
        // The timer is cancelled first. A callback already waiting for _stateLock then finds State
        // Stopped and does nothing.
        using (_triggerTimerLock.Lock())
        {
            _triggerTimer?.Dispose();
            _triggerTimer = null;
        }

        base.PostStop();
        lock (_stateLock)
        {
            if (State is SignalLoggerState.Started)
            {
                _logger.LogInformation("{message}", MeasurementManager.StringsService["SignalLoggerStopped", Name]);
            }
            State = SignalLoggerState.Stopped;
            // The file is saved even if logging never left PreStart.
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
    /// Rx, Tx and error frames all take the same trigger and logging path, one at a time under
    /// _stateLock.
    /// </summary>
    public override Frame? OnRxFrame(Frame frame) { lock (_stateLock) { return CheckTriggersAndLogSignal(frame); } }
    public override Frame? OnTxFrame(Frame frame) { lock (_stateLock) { return CheckTriggersAndLogSignal(frame); } }
    public override Frame? OnErrorFrame(Frame frame) { lock (_stateLock) { return CheckTriggersAndLogSignal(frame); } }

    /// <summary>
    /// Returns the frame when it was written to the log, and null when it was dropped because
    /// logging is stopped, a start trigger did not fire, or the filter rejected it.
    /// </summary>
    private Frame? CheckTriggersAndLogSignal(Frame frame)
    {
        if (State is SignalLoggerState.Stopped)
        {
            return null;
        }

        if (State is SignalLoggerState.PreStart)
        {
            // When start triggers are configured, the frame must satisfy them; CheckTriggers
            // itself enqueues the trigger event that marks the start.
            if (SignalLoggerSettings.StartTriggerSettings.Any(trg => trg.TriggerCase is not TriggerSettings.TriggerOneofCase.None)
                && !CheckTriggers(frame, SignalLoggerSettings.StartTriggersOperator, SignalLoggerSettings.StartTriggerSettings))
            {
                return null;
            }

            // With no start trigger, the first frame after PreStart starts logging and a startup
            // event is written at its time.
            if (!SignalLoggerSettings.StartTriggerSettings.Any(trg => trg.TriggerCase is not TriggerSettings.TriggerOneofCase.None))
            {
                StreamToFile(TRIGVAR_TYPE_STARTUP, frame.TimeUs);
            }

            State = SignalLoggerState.Started;
            _logger.LogInformation("{message}", MeasurementManager.StringsService["SignalLoggerStarted", Name]);
            // The stop timeout counts from the time of the frame that started logging.
            CreateStopTriggerTimer(frame.TimeUs);
        }

        // Stop triggers are checked on the same frame, so one frame can both start and stop
        // logging.
        if (SignalLoggerSettings.StopTriggerSettings.Any(trg => trg.TriggerCase is not TriggerSettings.TriggerOneofCase.None)
            && CheckTriggers(frame, SignalLoggerSettings.StopTriggersOperator, SignalLoggerSettings.StopTriggerSettings))
        {
            State = SignalLoggerState.Stopped;
            _logger.LogInformation("{message}", MeasurementManager.StringsService["SignalLoggerStopped", Name]);
        }

        if (!_signalFilter.PassFilter(frame))
        {
            return null;
        }

        // A frame that fired the stop trigger is still written before the file is closed, so it
        // ends up in the log.
        StreamToFile(frame);
        CloseFileIfLoggerHasStopped();
        // Auto-restart only happens when some start or stop trigger is configured. The new file's
        // start timeout counts from this frame's time.
        if (State == SignalLoggerState.Stopped && SignalLoggerSettings.AutoRestartAfterStop)
        {
            if (SignalLoggerSettings.StartTriggerSettings.Any(trg => trg.TriggerCase is not TriggerSettings.TriggerOneofCase.None) ||
                SignalLoggerSettings.StopTriggerSettings.Any(trg => trg.TriggerCase is not TriggerSettings.TriggerOneofCase.None))
            {
                StartNewLoggerIfStopped(frame.TimeUs);
            }
        }

        return frame;
    }

    /// <summary>
    /// Opens a new log file, loads the database definitions into the writer, sets the writer
    /// properties and enters PreStart. Any early return leaves State at Stopped, so no frame is
    /// logged.
    /// </summary>
    private void StartNewLoggerIfStopped(ulong stopTimeInUs)
    {
        if (State != SignalLoggerState.Stopped)
        {
            return;
        }

        if (HasErrors || Disabled)
        {
            return;
        }

        // Any previous writing is stopped before a new file is created over it.
        _logFileWriter.StopWriting();
        if (!_logFileWriter.TryCreate((Kvlclib.FileFormat)SignalLoggerSettings.FileFormat))
        {
            return;
        }

        // Temporary files left from an earlier file are deleted; a failed delete is ignored.
        if (_tempDatabaseFiles is not null)
        {
            foreach (var file in _tempDatabaseFiles)
            {
                try { File.Delete(file); }
                catch (Exception) { }
            }
            _tempDatabaseFiles = null;
        }

        // The message set is built from the DBC and LDF files, plus the frame definitions of
        // database nodes on every branch back to a source. It is saved to the temp directory
        // limited to the filter's selected signals.
        var databaseFiles = MeasurementManager.GetDatabaseFiles(Identifier);
        MessageCollection messagesInDatabaseFiles;
        using (var cluster = new DatabaseCluster())
        {
            foreach (var dbcFile in databaseFiles.DbcFiles)
            {
                using FileHandle dbHandle = new(dbcFile, _logger);
                cluster.AddDatabase(dbHandle.FilePath);
            }
            foreach (var ldfFile in databaseFiles.LdfFiles)
            {
                using FileHandle dbHandle = new(ldfFile, _logger);
                cluster.AddDatabase(dbHandle.FilePath);
            }

            messagesInDatabaseFiles = cluster.GetMessages();

            foreach (var nodeBranch in GetBranchesToSource())
            {
                foreach (var extensionNode in nodeBranch.OfType<IExtensionNode>())
                {
                    if (extensionNode is IDatabaseNode databaseNode)
                    {
                        var messageCollection = databaseNode.FrameDefinitions.ToMessageCollection();
                        messagesInDatabaseFiles.AddRange(messageCollection);
                    }
                }
            }

            _tempDatabaseFiles = messagesInDatabaseFiles
                .SaveToDirectory(Path.GetTempPath(), [.. _signalFilter.SelectedSignals])
                .ToList();
        }

        // The writer is used as non-null here, after TryCreate succeeded above.
        var writer = _logFileWriter.Writer!;
        foreach (var dbFileName in _tempDatabaseFiles!)
        {
            // If a database file cannot be added, Errors is set and the method returns. The writer
            // stays created but not started, and State stays Stopped.
            if (!writer.AddDatabaseFile(dbFileName, int.MaxValue, out var errorMessage))
            {
                _logger.LogError(AppLogEvents.Error, "Kvlclib error: {error}", errorMessage);
                Errors = MeasurementManager.StringsService["CouldNotOpenFile", errorMessage];
                return;
            }
        }

        // Unset options fall back to defaults. For example, the header, hex data, hex ids and
        // only-signals options default to 1, the data-byte limit to 64, data decimals to 4 and
        // time decimals to 9.
        writer.WriteProperty(Kvlclib.Property.CREATION_DATE, DateTimeOffset.Now.ToUnixTimeSeconds());
        writer.WriteProperty(Kvlclib.Property.FileType, 1);
        writer.WriteProperty(Kvlclib.Property.WRITE_HEADER, SignalLoggerSettings.HasWriteFileHeader ? Convert.ToInt32(SignalLoggerSettings.WriteFileHeader) : 1);
        writer.WriteProperty(Kvlclib.Property.DATA_IN_HEX, SignalLoggerSettings.HasWriteDataInHex ? Convert.ToInt32(SignalLoggerSettings.WriteDataInHex) : 1);
        writer.WriteProperty(Kvlclib.Property.ID_IN_HEX, SignalLoggerSettings.HasWriteIdInHex ? Convert.ToInt32(SignalLoggerSettings.WriteIdInHex) : 1);
        writer.WriteProperty(Kvlclib.Property.DECIMAL_CHAR, SignalLoggerSettings.HasDecimalSeparator && SignalLoggerSettings.DecimalSeparator == DecimalChar.Comma ? ',' : '.');
        writer.WriteProperty(Kvlclib.Property.SEPARATOR_CHAR, SignalLoggerSettings.HasColSeparator && SignalLoggerSettings.ColSeparator == Kvaser.CanKing.Protos.Measurement.Separator.Semicolon ? ';' : ',');
        writer.WriteProperty(Kvlclib.Property.LIMIT_DATA_BYTES, SignalLoggerSettings.HasDataBytesConverterLimit ? SignalLoggerSettings.DataBytesConverterLimit : 64);

        // The size limit, time limit and calendar-time options are written only when set, so
        // otherwise the writer keeps its own defaults.
        if (SignalLoggerSettings.HasSizeLimit)
        {
            writer.WriteProperty(Kvlclib.Property.SIZE_LIMIT, SignalLoggerSettings.SizeLimit);
        }
        writer.WriteProperty(Kvlclib.Property.NumberOfDataDecimals, SignalLoggerSettings.HasNumberOfDataDecimals ? SignalLoggerSettings.NumberOfDataDecimals : 4);
        if (SignalLoggerSettings.HasTimeLimit)
        {
            writer.WriteProperty(Kvlclib.Property.TIME_LIMIT, SignalLoggerSettings.TimeLimit);
        }
        writer.WriteProperty(Kvlclib.Property.NUMBER_OF_TIME_DECIMALS, SignalLoggerSettings.HasNumberOfTimeDecimals ? SignalLoggerSettings.NumberOfTimeDecimals : 9);
        if (SignalLoggerSettings.HasUseCalendarTime)
        {
            writer.WriteProperty(Kvlclib.Property.CALENDAR_TIME_STAMPS, Convert.ToInt32(SignalLoggerSettings.UseCalendarTime));
        }
        writer.WriteProperty(Kvlclib.Property.TIMEZONE, SignalLoggerSettings.HasUseUtcTime ? Convert.ToInt32(SignalLoggerSettings.UseUtcTime) : 1);

        // The offset flag is 1 unless a time reference other than StartTiming is set. The absolute
        // flag is 1 only for the Date reference.
        writer.WriteProperty(Kvlclib.Property.TimeSystemOffset, SignalLoggerSettings.HasTimeReference && SignalLoggerSettings.TimeReference is not TimeReference.StartTiming ? 0 : 1);
        writer.WriteProperty(Kvlclib.Property.TimeSystemAbsolute, SignalLoggerSettings.HasTimeReference && SignalLoggerSettings.TimeReference is TimeReference.Date ? 1 : 0);

        writer.WriteProperty(Kvlclib.Property.UseEnumName, SignalLoggerSettings.HasUseEnumValues ? Convert.ToInt32(SignalLoggerSettings.UseEnumValues) : 0);
        writer.WriteProperty(Kvlclib.Property.WriteFormattedNames, SignalLoggerSettings.HasWriteFullyQualifiedNames ? Convert.ToInt32(SignalLoggerSettings.WriteFullyQualifiedNames) : 0);
        writer.WriteProperty(Kvlclib.Property.WriteCounter, SignalLoggerSettings.HasWriteCounter ? Convert.ToInt32(SignalLoggerSettings.WriteCounter) : 0);
        writer.WriteProperty(Kvlclib.Property.WriteUnitsOnOwnRow, SignalLoggerSettings.HasWriteUnitsOnOwnRow ? Convert.ToInt32(SignalLoggerSettings.WriteUnitsOnOwnRow) : 0);
        writer.WriteProperty(Kvlclib.Property.WriteOnlySignals, SignalLoggerSettings.HasWriteOnlySignals ? Convert.ToInt32(SignalLoggerSettings.WriteOnlySignals) : 1);

        // Writing starts before the RTC event is enqueued at the reference time, so that event is
        // the first entry of the new file.
        _logFileWriter.StartWriting();
        _logFileWriter.EnqueueRtcEvent(stopTimeInUs);

        State = SignalLoggerState.PreStart;
        // Only the first start trigger with a timeout is used for the timer.
        var timeoutTrigger = SignalLoggerSettings.StartTriggerSettings.FirstOrDefault(trg => trg.HasTimeoutTrigger);
        if (timeoutTrigger is not null)
        {
            using (_triggerTimerLock.Lock())
            {
                _triggerTimer?.Dispose();
                _triggerTimer = null;
                // Any pending timer is replaced. The callback starts logging only if State is
                // still PreStart; a frame trigger that fired first has already cancelled this
                // timer in CheckTriggers.
                _triggerTimer = HighPerformanceTimer.StartOneShotTimer(() =>
                {
                    lock (_stateLock)
                    {
                        if (State is SignalLoggerState.PreStart)
                        {
                            using (_triggerTimerLock.Lock())
                            {
                                _triggerTimer?.Dispose();
                                _triggerTimer = null;
                            }

                            var timeStamp = (ulong)_timestampService.ElapsedMicroseconds;
                            _logFileWriter.EnqueueTriggerEvent(TRIGVAR_TYPE_TIMER, timeStamp);
                            State = SignalLoggerState.Started;
                            _logger.LogInformation("{message}", MeasurementManager.StringsService["SignalLoggerStarted", Name]);
                            CreateStopTriggerTimer(timeStamp);
                        }
                    }
                },
                TimeSpan.FromMilliseconds(timeoutTrigger.TimeoutTrigger - (_timestampService.ElapsedMicroseconds - stopTimeInUs) / 1000.0));
            }
        }
    }

    /// <summary>
    /// Arms the stop timeout measured from startTimeInUs, replacing any pending timer; the delay is
    /// computed the same way as for the start timeout.
    /// </summary>
    private void CreateStopTriggerTimer(ulong startTimeInUs)
    {
        var timeoutTrigger = SignalLoggerSettings.StopTriggerSettings.FirstOrDefault(trg => trg.HasTimeoutTrigger);
        if (timeoutTrigger is not null)
        {
            using (_triggerTimerLock.Lock())
            {
                _triggerTimer?.Dispose();
                _triggerTimer = null;
                _triggerTimer = HighPerformanceTimer.StartOneShotTimer(() =>
                {
                    lock (_stateLock)
                    {
                        // Logging stopped by a trigger frame before the timeout leaves the state
                        // other than Started, so a late callback does nothing.
                        if (State is not SignalLoggerState.Started)
                        {
                            return;
                        }

                        var timeStamp = (ulong)_timestampService.ElapsedMicroseconds;
                        State = SignalLoggerState.Stopped;
                        _logger.LogInformation("{message}", MeasurementManager.StringsService["SignalLoggerStopped", Name]);
                        // The timer event is enqueued after State becomes Stopped but before the
                        // file is closed, so it is still written to this file.
                        _logFileWriter.EnqueueTriggerEvent(TRIGVAR_TYPE_TIMER, timeStamp);
                        using (_triggerTimerLock.Lock())
                        {
                            _triggerTimer?.Dispose();
                            _triggerTimer = null;
                        }

                        CloseFileIfLoggerHasStopped();
                        if (State == SignalLoggerState.Stopped && SignalLoggerSettings.AutoRestartAfterStop)
                        {
                            if (SignalLoggerSettings.StartTriggerSettings.Any(trg => trg.TriggerCase is not TriggerSettings.TriggerOneofCase.None) ||
                                SignalLoggerSettings.StopTriggerSettings.Any(trg => trg.TriggerCase is not TriggerSettings.TriggerOneofCase.None))
                            {
                                // The restarted file's start timeout counts from the stop time.
                                StartNewLoggerIfStopped(timeStamp);
                            }
                        }
                    }
                },
                TimeSpan.FromMilliseconds(timeoutTrigger.TimeoutTrigger - (_timestampService.ElapsedMicroseconds - startTimeInUs) / 1000.0));
            }
        }
    }

    /// <summary>
    /// Does nothing unless State is Stopped. It stops the writer, saves the file under the
    /// configured name using the configured conflict action, and deletes the temporary database
    /// files.
    /// </summary>
    private void CloseFileIfLoggerHasStopped()
    {
        if (State is not SignalLoggerState.Stopped)
        {
            return;
        }

        _logFileWriter.StopWriting();
        _logFileWriter.CloseAndSave(SignalLoggerSettings.FileName, SignalLoggerSettings.FileConflictAction);

        if (_tempDatabaseFiles is not null)
        {
            foreach (var file in _tempDatabaseFiles)
            {
                try { File.Delete(file); }
                catch (Exception) { }
            }
            _tempDatabaseFiles = null;
        }
    }

    private void StreamToFile(Frame message)
    {
        // A channel not in the list gives IndexOf -1, which Math.Max turns into channel 0.
        var logChannel = Math.Max(0, _sortedChannelNumbers.IndexOf(message.ChannelNumber));
        // The flag passed to ToLogMsg is false only for the KME50 format. A frame that ToLogMsg
        // cannot convert is skipped.
        var logMsg = message.ToLogMsg(logChannel, _logFileWriter.Writer?.FileFormat is not Kvlclib.FileFormat.KME50);
        if (logMsg is null)
        {
            return;
        }

        // The Rx/Tx direction is passed as the inverse of the frame's Tx flag.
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
    /// Returns true when the triggers fire for this frame. The first trigger in list order that
    /// decides wins: None fires, Manual never does, and a matching frame or signal trigger cancels
    /// the pending timeout timer and writes its event type. For example, with AND over a trigger on
    /// frame 0x100 and one on signal X &gt; 5, frame 0x100 with X = 7 passes the check above and
    /// fires as a frame-id event.
    /// </summary>
    private bool CheckTriggers(Frame message, TriggerOperator triggersOperator, IList<TriggerSettings> triggers)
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

        foreach (var trigger in triggers)
        {
            switch (trigger.TriggerCase)
            {
                case TriggerSettings.TriggerOneofCase.None:
                    return true;

                case TriggerSettings.TriggerOneofCase.ManualTrigger:
                    // A manual trigger ends the scan with false, so triggers listed after it are
                    // not checked for this frame.
                    return false;

                case TriggerSettings.TriggerOneofCase.FrameReceivedTrigger:
                    if (CheckFrameReceivedTrigger(message, trigger.FrameReceivedTrigger))
                    {
                        // Cancels whichever timeout is pending, start or stop, because this frame
                        // decided the transition first.
                        using (_triggerTimerLock.Lock())
                        {
                            _triggerTimer?.Dispose();
                            _triggerTimer = null;
                        }

                        StreamToFile(TRIGVAR_TYPE_MSG_ID, message.TimeUs);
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

                        StreamToFile(TRIGVAR_TYPE_SIGVAL, message.TimeUs);
                        return true;
                    }
                    break;
            }
        }
        return false;
    }

    private static bool CheckFrameReceivedTrigger(Frame message, FrameReceivedTrigger trigger)
    {
        // A trigger without a source id matches frames from any source.
        return CheckFrameReceivedTrigger(message, trigger.FrameId, trigger.FrameIdType, trigger.HasSourceId ? trigger.SourceId : string.Empty);
    }

    /// <summary>
    /// Any id type other than "extended" is treated as standard. The frame must have the matching
    /// id flag, and an id that StringToIntConverter cannot parse never matches.
    /// </summary>
    private static bool CheckFrameReceivedTrigger(Frame message, [NotNullWhen(true), DisallowNull] string? frameId, [NotNullWhen(true), DisallowNull] string? frameIdType, [NotNullWhen(true), DisallowNull] string? sourceId)
    {
        if (!string.IsNullOrEmpty(sourceId) && message.SourceId != sourceId)
        {
            return false;
        }

        if (frameIdType == "extended")
        {
            if (message.ExtendedId && StringToIntConverter.TryParse(frameId, out var extendedId))
            {
                if (message.Id == extendedId)
                {
                    return true;
                }
            }
        }
        else
        {
            if (message.StandardId && StringToIntConverter.TryParse(frameId, out var standardId))
            {
                if (message.Id == standardId)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The frame must match the trigger's frame id first. Then the named signal must be present
    /// among the frame's double values, and its value must satisfy the operator. Equality compares
    /// doubles exactly, and an unknown operator never fires.
    /// </summary>
    private static bool CheckSignalValueTrigger(Frame message, SignalValueTrigger trigger)
    {
        if (!CheckFrameReceivedTrigger(message, trigger.FrameId, trigger.FrameIdType, trigger.HasSourceId ? trigger.SourceId : string.Empty))
        {
            return false;
        }

        if (!message.DoubleSignalValues.TryGetValue(trigger.SignalQualifiedName, out var signalValue))
        {
            return false;
        }

        return trigger.Operator switch
        {
            SignalValueTriggerOperator.Eq => signalValue.Value == trigger.SignalValue,
            SignalValueTriggerOperator.Ne => signalValue.Value != trigger.SignalValue,
            SignalValueTriggerOperator.Lt => signalValue.Value < trigger.SignalValue,
            SignalValueTriggerOperator.Le => signalValue.Value <= trigger.SignalValue,
            SignalValueTriggerOperator.Ge => signalValue.Value >= trigger.SignalValue,
            SignalValueTriggerOperator.Gt => signalValue.Value > trigger.SignalValue,
            _ => false,
        };
    }

    public override void UpdateDescription()
    {
        // The description shown for the node is just the configured file name.
        Description = [SignalLoggerSettings.FileName];
    }
}
