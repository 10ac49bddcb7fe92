/*
 * Decodes CAN frames against one or more DBC database files through Kvadblib, and can also list
 * every message and signal those files define. Whenever the settings change, a throwaway library
 * handle is opened and each file is loaded into it, so a bad file is rejected and the previous
 * properties are restored. PreStart opens the long-lived handle in _dbHandle and loads every file,
 * OnRxMessage and OnTxMessage decode signals through it, and PostStop closes it. So decoding works
 * only between PreStart and PostStop. Reading FrameDefinitions opens and parses all files again on
 * a separate handle each time, then walks every message and signal to build the result.
 */
using CanKingService.Data;
using CanKingService.Misc;
using CanKingService.Services;
using CanKingService.Structs;
using Kvaser.CanKing.Protos;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.Protos.Signal;
using Kvaser.KvadbLib;
using Microsoft.Extensions.Logging;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Numerics;

namespace CanKingService.DataFlows.DataProcessors
{
    public sealed class CanDatabasesNode : DataProcessorNode, IDatabaseNode
    {
        private readonly ILogger<CanDatabasesNode> _logger;

        /// <summary>
        /// The database handle used for decoding. It is non-null only after a successful open in
        /// PreStart and until PostStop. While it is null, OnMessage returns frames untouched.
        /// </summary>
        private Kvadblib.Hnd? _dbHandle;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <param name="measurementManager">The measurementManager.</param>
        /// <param name="nodeProperties">The node properties.</param>
        /// <exception cref="CommandException">If the settings are invalid.</exception>
        public CanDatabasesNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager, DataProcessorNodeProperties nodeProperties)
            : base(loggerFactory, measurementManager, nodeProperties)
        {
            try
            {
                // The oneof must hold CanDatabasesSettings, because the CanDatabasesSettings
                // property reads that case. A mismatch throws before _logger is assigned.
                if (nodeProperties.SettingsCase != DataProcessorNodeProperties.SettingsOneofCase.CanDatabasesSettings)
                {
                    throw measurementManager.CommandExceptionsService.InvalidSettings();
                }

                _logger = loggerFactory.CreateLogger<CanDatabasesNode>();

                // This must run after the settings check, since it reads the DBC file list from
                // CanDatabasesSettings.
                UpdateDescription();
            }
            catch
            {
                // The caller never receives a partly built node, so resources held by the base are
                // released here before the exception is rethrown.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Gets the DBC settings.
        /// </summary>
        public CanDatabasesSettings CanDatabasesSettings => DataProcessorNodeProperties.CanDatabasesSettings;

        /// <inheritdoc />
        public override DataProcessorNodeProperties DataProcessorNodeProperties
        {
            get => base.DataProcessorNodeProperties;
            set
            {
                // New properties are accepted only if they carry CanDatabasesSettings and belong
                // to this node's identifier. Anything else throws and leaves the current
                // properties in place.
                if (value.SettingsCase == DataProcessorNodeProperties.SettingsOneofCase.CanDatabasesSettings
                    && value.BaseNode.Identifier == Identifier)
                {
                    // Equal properties are a no-op, so re-sending the same configuration does not
                    // reload and re-parse every DBC file.
                    if (!DataProcessorNodeProperties.Equals(value))
                    {
                        var oldProperties = base.DataProcessorNodeProperties;

                        // The new value is stored before validation because
                        // ValidateConfigurationInternal reads the file list through
                        // CanDatabasesSettings, which reads these base properties.
                        base.DataProcessorNodeProperties = value;
                        if (!ValidateConfigurationInternal())
                        {
                            // The old properties are restored before throwing, so the node keeps
                            // its last valid configuration. This setter does not touch _dbHandle,
                            // so a running decode keeps whatever PreStart loaded.
                            base.DataProcessorNodeProperties = oldProperties;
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

        /// <summary>
        /// Gets the frame definitions.
        /// </summary>
        public FrameDefinitions FrameDefinitions => GetFrameDefinitions();

        /// <inheritdoc />
        public override bool ValidateConfiguration(IReadOnlyList<Sources.ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<Targets.ITargetNode> targets)
        {
            // Only the DBC files are checked; the source, processor and target lists are not used.
            // On failure, Errors keeps the message that ValidateConfigurationInternal wrote.
            if (ValidateConfigurationInternal())
            {
                Errors = string.Empty;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Validate configuration internal.
        /// </summary>
        /// <returns>True, if success.</returns>
        private bool ValidateConfigurationInternal()
        {
            // A separate scratch handle is used so that validation never disturbs _dbHandle while
            // a measurement is decoding with it.
            var status = Kvadblib.Open(out var kvaDbLibHnd);
            if (status.HasError(nameof(Kvadblib.Open), null, out var errorText))
            {
                Errors = MeasurementManager.StringsService["CouldNotOpenKvaDbLib", errorText!];
                _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);

                return false;
            }

            // If the list is empty, the loop does nothing and validation succeeds.
            var dbcFiles = CanDatabasesSettings.DbcFiles.ToArray();
            foreach (var dbcFilename in dbcFiles)
            {
                // Each file is registered under its name without extension, so "/data/engine.dbc"
                // becomes "engine". The first failing file ends validation, and later files are
                // not checked.
                status = Kvadblib.Create(kvaDbLibHnd, Path.GetFileNameWithoutExtension(dbcFilename), dbcFilename);
                if (status.HasError(nameof(Kvadblib.Create), null, out errorText))
                {
                    _logger.LogError(AppLogEvents.Error, "KvaDbLib error: {error}", errorText!);

                    // A parse failure reports the library's last parse message, trimmed of
                    // surrounding whitespace. Any other failure reports only that the file could
                    // not be opened.
                    if (status == Kvadblib.Status.Err_DbFileParse)
                    {
                        Kvadblib.GetLastParseError(out var errorMsg);
                        errorMsg = errorMsg.Trim();
                        Errors = MeasurementManager.StringsService["CouldNotReadFile", dbcFilename, errorMsg];
                        _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
                    }
                    else
                    {
                        Errors = MeasurementManager.StringsService["CouldNotOpenFile", dbcFilename];
                        _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
                    }

                    // The scratch handle is closed on this early return as well as on success.
                    Kvadblib.Close(kvaDbLibHnd);

                    return false;
                }
            }

            Kvadblib.Close(kvaDbLibHnd);

            return true;
        }

        /// <inheritdoc />
        public override CanFrameRecord OnRxMessage(CanFrameRecord message)
        {
            // Received and transmitted frames are decoded the same way.
            return OnMessage(message);
        }

        /// <inheritdoc />
        public override CanFrameRecord OnTxMessage(CanFrameRecord message)
        {
            return OnMessage(message);
        }

        /// <summary>
        /// On message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>The new message.</returns>
        private CanFrameRecord OnMessage(CanFrameRecord message)
        {
            if (_dbHandle is not null)
            {
                // If the Ext bit is set in Flag, the ID is looked up as an extended identifier;
                // otherwise it is looked up as a standard one. For example, a frame with ID 0x100
                // and the Ext bit matches only an extended 0x100 definition.
                var status = (message.Flag & (int)CanFrameFlag.Ext) == (int)CanFrameFlag.Ext
                    ? Kvadblib.GetMsgByIdEx(_dbHandle, message.Id, Kvadblib.MESSAGE.EXT, out var messageHnd)
                    : Kvadblib.GetMsgById(_dbHandle, message.Id, out messageHnd);
                // If the ID is unknown or the name lookup fails, the frame passes through without
                // a name or signals.
                if (status == Kvadblib.Status.OK)
                {
                    status = Kvadblib.GetMsgName(messageHnd, out var messageName);
                    if (status == Kvadblib.Status.OK)
                    {
                        message.MessageName = messageName;

                        status = Kvadblib.GetFirstSignal(messageHnd, out var signalHnd);

                        // The status variable is reused inside the loop, but GetNextSignal
                        // overwrites it at the end of each pass. So a signal that fails to decode
                        // is skipped without stopping the loop, which ends only when no next
                        // signal is returned.
                        while (status == Kvadblib.Status.OK)
                        {
                            Kvadblib.GetSignalQualifiedName(signalHnd, out var signalQualifiedName);
                            // Blank qualified names are skipped. Keys already present are left
                            // alone, so a value set earlier for the same qualified name is never
                            // overwritten here.
                            if (!string.IsNullOrWhiteSpace(signalQualifiedName) && !message.DoubleSignalValues.ContainsKey(signalQualifiedName))
                            {
                                double signalValue = default;
                                // The physical value is computed by the library from the frame's
                                // raw payload bytes.
                                status = Kvadblib.RetrieveSignalValuePhys(signalHnd, ref signalValue, message.Data);
                                if (status == Kvadblib.Status.OK)
                                {
                                    Kvadblib.GetSignalName(signalHnd, out var signalName);
                                    Kvadblib.GetSignalUnit(signalHnd, out var unit);

                                    // The dictionary key is the qualified name, while the stored
                                    // value keeps the plain signal name and unit.
                                    message.DoubleSignalValues[signalQualifiedName] = new DoubleValue(signalName!, unit!, signalValue);
                                }
                            }

                            status = Kvadblib.GetNextSignal(messageHnd, out signalHnd);
                        }
                    }
                }
            }

            // The same record instance is returned, with its name and signal dictionary filled in
            // place.
            return message;
        }

        /// <inheritdoc />
        public override void PreStart()
        {
            // The base start runs before the handle is opened.
            base.PreStart();
            // The opened handle is written straight into _dbHandle, so OnMessage uses it as soon
            // as this succeeds.
            var status = Kvadblib.Open(out _dbHandle);
            if (status == Kvadblib.Status.OK)
            {
                var dbcFiles = CanDatabasesSettings.DbcFiles.ToArray();
                foreach (var dbcFilename in dbcFiles)
                {
                    status = Kvadblib.Create(_dbHandle, Path.GetFileNameWithoutExtension(dbcFilename), dbcFilename);
                    // Unlike validation, a file that fails to load is only logged. The remaining
                    // files still load, and decoding goes on with whatever loaded.
                    if (status.HasError(nameof(Kvadblib.Open), null, out var errorText))
                    {
                        _logger.LogError(AppLogEvents.Error, "KvaDbLib error: {error}", errorText!);
                    }
                }
            }
            else
            {
                // This is cleared explicitly so that OnMessage never uses a handle whose open
                // failed.
                _dbHandle = null;
            }
        }

        /// <inheritdoc />
        public override void PostStop()
        {
            base.PostStop();
            // The handle is closed and set to null, so frames arriving after stop pass through and
            // the next PreStart opens a fresh handle.
            if (_dbHandle is not null)
            {
                Kvadblib.Close(_dbHandle);
                _dbHandle = null;
            }
        }

        /// <inheritdoc />
        public override void UpdateDescription()
        {
            // The description is a single line listing the file names without directories, for
            // example "engine.dbc, body.dbc".
            Description = new List<string>
            {
                string.Join(", ", CanDatabasesSettings.DbcFiles.Select(p => Path.GetFileName(p)).ToArray())
            };
        }

        /// <summary>
        /// Gets the frame definitions.
        /// </summary>
        /// <returns>The frame definitions.</returns>
        private FrameDefinitions GetFrameDefinitions()
        {
            // Every call opens its own handle and re-parses all files. Each read of
            // FrameDefinitions therefore costs a full load and is independent of _dbHandle.
            var status = Kvadblib.Open(out var dbHandle);
            if (status.HasError(nameof(Kvadblib.Open), null, out var errorText))
            {
                Errors = MeasurementManager.StringsService["CouldNotOpenKvaDbLib", errorText!];
                _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);

                // If the library cannot be opened, an empty result is returned rather than an
                // exception, with the reason placed in Errors.
                return new FrameDefinitions();
            }

            var dbcFiles = CanDatabasesSettings.DbcFiles.ToArray();
            foreach (var dbcFilename in dbcFiles)
            {
                // This uses the same load and error reporting as ValidateConfigurationInternal. A
                // single bad file yields an empty result, not a partial one.
                status = Kvadblib.Create(dbHandle, Path.GetFileNameWithoutExtension(dbcFilename), dbcFilename);
                if (status.HasError(nameof(Kvadblib.Create), null, out errorText))
                {
                    _logger.LogError(AppLogEvents.Error, "KvaDbLib error: {error}", errorText!);

                    if (status == Kvadblib.Status.Err_DbFileParse)
                    {
                        Kvadblib.GetLastParseError(out var errorMsg);
                        errorMsg = errorMsg.Trim();
                        Errors = MeasurementManager.StringsService["CouldNotReadFile", dbcFilename, errorMsg];
                        _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
                    }
                    else
                    {
                        Errors = MeasurementManager.StringsService["CouldNotOpenFile", dbcFilename];
                        _logger.LogError(AppLogEvents.Error, "{ErrorDescription}", Errors);
                    }

                    Kvadblib.Close(dbHandle);

                    return new FrameDefinitions();
                }
            }

            var frameDefinitions = new FrameDefinitions();

            // Messages are walked in library order until GetNextMsg stops returning OK.
            status = Kvadblib.GetFirstMsg(dbHandle, out var messageHandle);
            while (status == Kvadblib.Status.OK)
            {
                // If any message attribute cannot be read, that whole message is left out and the
                // walk moves on to the next one.
                status = Kvadblib.GetMsgIdEx(messageHandle, out var messageId);
                if (status != Kvadblib.Status.OK)
                {
                    status = Kvadblib.GetNextMsg(dbHandle, out messageHandle);
                    continue;
                }

                status = Kvadblib.GetMsgFlags(messageHandle, out var messageFlags);
                if (status != Kvadblib.Status.OK)
                {
                    status = Kvadblib.GetNextMsg(dbHandle, out messageHandle);
                    continue;
                }

                status = Kvadblib.GetMsgName(messageHandle, out var messageName);
                if (status != Kvadblib.Status.OK)
                {
                    status = Kvadblib.GetNextMsg(dbHandle, out messageHandle);
                    continue;
                }

                status = Kvadblib.GetMsgQualifiedName(messageHandle, out var messageNameQualified);
                if (status != Kvadblib.Status.OK)
                {
                    status = Kvadblib.GetNextMsg(dbHandle, out messageHandle);
                    continue;
                }

                var frameDefinition = new FrameDefinition
                {
                    Id = messageId,
                    MessageName = messageName,
                    MessageQualifiedName = messageNameQualified,
                    CanFrameFlags = new CanFrameFlags()
                };

                // Flags are tested bit by bit, so combined flags still select a case.
                // J1939 messages are reported as extended, and anything unmatched is reported as
                // standard.
                switch (messageFlags)
                {
                    case var f when (f & (Kvadblib.MESSAGE.EXT | Kvadblib.MESSAGE.J1939)) != 0:
                        frameDefinition.CanFrameFlags.Flags.Add(CanFrameFlag.Ext);
                        if ((f & Kvadblib.MESSAGE.WAKEUP) != 0)
                        {
                            frameDefinition.CanFrameFlags.Flags.Add(CanFrameFlag.Wakeup);
                        }
                        break;
                    // A message flagged only as wakeup gets Wakeup but not Std. A message flagged
                    // EXT plus WAKEUP gets both Ext and Wakeup from the first case.
                    case var f when (f & Kvadblib.MESSAGE.WAKEUP) != 0:
                        frameDefinition.CanFrameFlags.Flags.Add(CanFrameFlag.Wakeup);
                        break;
                    default:
                        frameDefinition.CanFrameFlags.Flags.Add(CanFrameFlag.Std);
                        break;
                }

                // Signals follow the same rule as messages: a signal with any unreadable attribute
                // is omitted, and the message itself is kept.
                status = Kvadblib.GetFirstSignal(messageHandle, out var signalHandle);
                while (status == Kvadblib.Status.OK)
                {
                    status = Kvadblib.GetSignalName(signalHandle, out var signalName);
                    if (status != Kvadblib.Status.OK)
                    {
                        status = Kvadblib.GetNextSignal(messageHandle, out signalHandle);
                        continue;
                    }

                    status = Kvadblib.GetSignalQualifiedName(signalHandle, out var signalQualifiedName);
                    if (status != Kvadblib.Status.OK)
                    {
                        status = Kvadblib.GetNextSignal(messageHandle, out signalHandle);
                        continue;
                    }

                    status = Kvadblib.GetSignalComment(signalHandle, out var comment);
                    if (status != Kvadblib.Status.OK)
                    {
                        status = Kvadblib.GetNextSignal(messageHandle, out signalHandle);
                        continue;
                    }

                    status = Kvadblib.GetSignalEncoding(signalHandle, out var encoding);
                    if (status != Kvadblib.Status.OK)
                    {
                        status = Kvadblib.GetNextSignal(messageHandle, out signalHandle);
                        continue;
                    }

                    status = Kvadblib.GetSignalRepresentationType(signalHandle, out var representationType);
                    if (status != Kvadblib.Status.OK)
                    {
                        status = Kvadblib.GetNextSignal(messageHandle, out signalHandle);
                        continue;
                    }

                    // The start bit and length are taken as the library reports them. They are
                    // stored unchanged as Startbit and Length.
                    status = Kvadblib.GetSignalValueSize(signalHandle, out var startbit, out var bitsize);
                    if (status != Kvadblib.Status.OK)
                    {
                        status = Kvadblib.GetNextSignal(messageHandle, out signalHandle);
                        continue;
                    }

                    status = Kvadblib.GetSignalUnit(signalHandle, out var unit);
                    if (status != Kvadblib.Status.OK)
                    {
                        status = Kvadblib.GetNextSignal(messageHandle, out signalHandle);
                        continue;
                    }

                    // The factor and offset follow the DBC rule that the physical value is raw
                    // times factor plus offset. For example, a raw value of 100 with factor 0.5
                    // and offset -40 gives 10.
                    status = Kvadblib.GetSignalValueScaling(signalHandle, out var factor, out var offset);
                    if (status != Kvadblib.Status.OK)
                    {
                        status = Kvadblib.GetNextSignal(messageHandle, out signalHandle);
                        continue;
                    }

                    status = Kvadblib.GetSignalValueLimits(signalHandle, out var minValue, out var maxValue);
                    if (status != Kvadblib.Status.OK)
                    {
                        status = Kvadblib.GetNextSignal(messageHandle, out signalHandle);
                        continue;
                    }

                    var signalDefinition = new SignalDefinition
                    {
                        Name = signalName,
                        QualifiedName = signalQualifiedName,
                        Comment = comment,
                        Encoding = encoding,
                        DataType = representationType,
                        Startbit = startbit,
                        Length = bitsize,
                        Unit = unit,
                        FactorOffsetValueConverter = new FactorOffsetValueConverter
                        {
                            Offset = offset,
                            Factor = factor,
                            MinValue = minValue,
                            MaxValue = maxValue,
                        },
                    };

                    frameDefinition.Signals.Add(signalDefinition);

                    status = Kvadblib.GetNextSignal(messageHandle, out signalHandle);
                }

                // A message is added even when none of its signals could be read, so messages with
                // no signals still appear.
                frameDefinitions.Items.Add(frameDefinition);

                status = Kvadblib.GetNextMsg(dbHandle, out messageHandle);
            }

            // The handle is closed only after the whole walk, because message and signal handles
            // come from it.
            Kvadblib.Close(dbHandle);

            return frameDefinitions;
        }
    }
}
