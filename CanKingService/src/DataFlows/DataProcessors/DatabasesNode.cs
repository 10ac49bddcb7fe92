/*
 * Loads the database files listed in the node's settings into one shared message collection and
 * uses it to decode signal values on frames passing through the data flow, and to read or write
 * single signals for callers. Validation builds the collection under a lock and opens a handle per
 * file; a change to or deletion of any file clears the collection and rebuilds it. The settings
 * setter installs new properties, forces a rebuild and restores the previous properties and
 * collection if that fails. The signal accessors first match the database part of a qualified name
 * against the configured file names, then look the message or signal up in the shared collection.
 */
using System.Diagnostics.CodeAnalysis;
using CanKingService.Data;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.Sdk.Database;
using Frame = CanKingService.Data.Frame;

namespace CanKingService.DataFlows.DataProcessors;

public sealed class DatabasesNode : DataProcessorNode, IDatabaseNode
{
    private readonly ILogger<DatabasesNode> _logger;
    /// <summary>
    /// Guards the rebuild of the collection and the handle array; file events clear the collection
    /// under the same lock.
    /// </summary>
    private readonly Lock _messagesLock = new();
    /// <summary>
    /// Null means not built yet or invalidated; validation rebuilds only when it is null, and frame
    /// decoding returns null while it is.
    /// </summary>
    private MessageCollection? _messages;
    /// <summary>
    /// Handles for the currently loaded files, replaced on every rebuild and disposed on a failed
    /// load and on Dispose.
    /// </summary>
    private FileHandle[] _fileHandles = [];

    public DatabasesNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager,
        DataProcessorNodeProperties nodeProperties) : base(loggerFactory, measurementManager, nodeProperties)
    {
        // On any exception, Dispose releases handles opened during validation before the exception
        // is rethrown.
        try
        {
            if (nodeProperties.SettingsCase != DataProcessorNodeProperties.SettingsOneofCase.DatabasesSettings)
                throw measurementManager.CommandExceptionsService.InvalidSettings();

            _logger = loggerFactory.CreateLogger<DatabasesNode>();

            // A false result does not throw here, so a node with a missing file is still built,
            // with a null collection and Errors set.
            ValidateConfigurationInternal();
            UpdateDescription();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public DatabasesSettings DatabasesSettings => DataProcessorNodeProperties.DatabasesSettings;

    public override DataProcessorNodeProperties DataProcessorNodeProperties
    {
        get => base.DataProcessorNodeProperties;
        set
        {
            // Only properties of the databases kind for this same node identifier are accepted;
            // anything else throws.
            if (value.SettingsCase == DataProcessorNodeProperties.SettingsOneofCase.DatabasesSettings &&
                value.BaseNode.Identifier == Identifier)
            {
                // Equal properties return early, so the loaded files and their handles are kept.
                if (Equals(DataProcessorNodeProperties, value)) return;

                var oldDataProcessorNodeProperties = base.DataProcessorNodeProperties;
                // The previous properties and collection are kept so a failed validation can roll
                // back.
                var oldMessages = _messages;

                // Reset to force a new validation
                _messages = null;

                base.DataProcessorNodeProperties = value;

                // On failure the previous settings and collection are put back before throwing,
                // leaving the node on its old configuration.
                if (!ValidateConfigurationInternal())
                {
                    base.DataProcessorNodeProperties = oldDataProcessorNodeProperties;
                    _messages = oldMessages;
                    throw MeasurementManager.CommandExceptionsService.InvalidSettings();
                }

                UpdateDescription();
            }
            else
            {
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();
            }
        }
    }

    public FrameDefinitions FrameDefinitions => GetFrameDefinitions();
    public IEnumerable<string> DatabaseFiles => DatabasesSettings.DatabaseFiles.ToArray();

    /// <summary>
    /// On success Errors is cleared and true returned; on failure Errors keeps the message written
    /// by the internal validation.
    /// </summary>
    public override bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources,
        IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<ITargetNode> targets) =>
        ValidateConfigurationInternal() ? (Errors = string.Empty, true).Item2 : false;

    private bool ValidateConfigurationInternal()
    {
        using (_messagesLock.EnterScope())
        {
            // With a collection already built nothing is reloaded and the result is true.
            if (_messages is null)
            {
                // Old handles are disposed first so their change events stop triggering rebuilds
                // for files no longer in use.
                foreach (var fileHandle in _fileHandles)
                    fileHandle.Dispose();
                _fileHandles = [];

                // An empty list or any missing file fails the whole load; with two files where one
                // is missing, nothing is loaded and FileNotFound is reported.
                if (DatabasesSettings.DatabaseFiles.ToArray() is not { Length: > 0 } databaseFiles ||
                    databaseFiles.Any(f => !FileSystemHelper.FileExists(f, _logger, null)))
                {
                    Errors = MeasurementManager.StringsService["FileNotFound"];
                    return false;
                }

                // The cluster is disposed at the end of this block, after the messages have been
                // taken from it.
                using var databaseCluster = new DatabaseCluster();
                foreach (var file in databaseFiles)
                {
                    try
                    {
                        var fileHandle = new FileHandle(file, _logger);
                        // Both events clear the collection under the lock, then rebuild it outside
                        // that lock scope from the current settings.
                        fileHandle.FileChanged += (_, _) =>
                        {
                            using (_messagesLock.EnterScope()) _messages = null;
                            ValidateConfigurationInternal();
                        };
                        fileHandle.FileDeleted += (_, _) =>
                        {
                            using (_messagesLock.EnterScope()) _messages = null;
                            ValidateConfigurationInternal();
                        };
                        // The handle is stored before the database is added, so the catch below
                        // disposes it too if adding fails.
                        _fileHandles = [.._fileHandles, fileHandle];

                        // A rejected database is turned into a SystemException so it takes the
                        // same cleanup and error path as an open failure.
                        if (!databaseCluster.AddDatabase(fileHandle.FilePath))
                            throw new SystemException();
                    }
                    catch (SystemException)
                    {
                        // All handles opened so far are disposed, including those of earlier
                        // files, and the error names the file that failed.
                        foreach (var fileHandle in _fileHandles)
                            fileHandle.Dispose();
                        _fileHandles = [];

                        Errors = MeasurementManager.StringsService["CouldNotOpenFile", file];
                        return false;
                    }
                }

                // The shared collection is replaced only after every file has been added to the
                // cluster.
                _messages = databaseCluster.GetMessages();
            }

            return true;
        }
    }

    /// <summary>
    /// PGN lookup is on only when the optional flag is present and set; transmitted frames are
    /// decoded the same way below.
    /// </summary>
    public override Frame? OnRxFrame(Frame frame) =>
        _messages?.DecodeSignalValues(frame,
            DatabasesSettings?.HasUsePgnLookup == true && DatabasesSettings?.UsePgnLookup == true);

    public override Frame? OnTxFrame(Frame frame) =>
        _messages?.DecodeSignalValues(frame,
            DatabasesSettings?.HasUsePgnLookup == true && DatabasesSettings?.UsePgnLookup == true);

    /// <summary>
    /// Shows the file names without directories, for example "engine.dbc, body.dbc".
    /// </summary>
    public override void UpdateDescription() =>
        Description =
        [
            string.Join(", ", DatabasesSettings.DatabaseFiles.Select(Path.GetFileName)!)
        ];

    /// <summary>
    /// The database name taken from the qualified name must equal a configured file's name without
    /// extension, so "engine" matches a path ending in "engine.dbc"; otherwise, or if the message
    /// is not in the collection, the result is false.
    /// </summary>
    public bool TryGetSignalValues(string qualifiedMessageName, byte[] data, int dataLength,
        [MaybeNullWhen(false)] out IList<SignalValue> values)
    {
        values = default;
        var dbName = Message.GetDatabaseName(qualifiedMessageName);
        if (DatabasesSettings.DatabaseFiles.FirstOrDefault(f => dbName == Path.GetFileNameWithoutExtension(f)) is null)
            return false;

        if (_messages?.TryGetMessageByQualifiedName(qualifiedMessageName, out var dbMessage) != true ||
            dbMessage is null)
            return false;

        // Every decoded signal of the message is converted; the third output of the decoder is
        // discarded.
        values = new List<SignalValue>();
        foreach (var (signal, physValue, enumValue) in dbMessage.DecodeSignalValues(data, dataLength,
                     out _))
            values.Add(signal.ToProtobufSignalValue(physValue, enumValue));
        return true;
    }

    public bool TrySetSignalValues(string qualifiedMessageName, byte[] data, int dataLength,
        IEnumerable<SignalValue> values, [MaybeNullWhen(false)] out IList<SignalValue> newValues)
    {
        newValues = default;
        var dbName = Message.GetDatabaseName(qualifiedMessageName);
        if (DatabasesSettings.DatabaseFiles.FirstOrDefault(f => dbName == Path.GetFileNameWithoutExtension(f)) is null)
            return false;

        if (_messages?.TryGetMessageByQualifiedName(qualifiedMessageName, out var dbMessage) != true ||
            dbMessage is null)
            return false;

        // Set values (also enum)
        var signalValues = new List<(Signal, double, string?)>();
        // Requested values whose qualified name is not a signal of this message are skipped
        // without error; the string part is passed only when it is set.
        foreach (var value in values)
        {
            var signal = dbMessage.Signals.FirstOrDefault(s => s.QualifiedName == value.QualifiedName);
            if (signal is not null)
                signalValues.Add((signal, value.DoubleValue, value.HasStringValue ? value.StringValue : null));
        }

        newValues = new List<SignalValue>();
        // The collected values are encoded into data, and the values the encoder reports back are
        // returned.
        foreach (var (signal, physValue, enumValue) in signalValues.EncodeSignalValues(data, dataLength))
            newValues.Add(signal.ToProtobufSignalValue(physValue, enumValue));
        return true;
    }

    /// <summary>
    /// Uses the same database-name check as above, then delegates the read to the signal found in
    /// the collection.
    /// </summary>
    public bool TryGetSignalValuePhys(string qualifiedSignalName, byte[] data, int dataLength, out double value)
    {
        value = default;
        var dbName = Signal.GetDatabaseName(qualifiedSignalName);
        if (DatabasesSettings.DatabaseFiles.FirstOrDefault(f => dbName == Path.GetFileNameWithoutExtension(f)) is null)
            return false;

        if (_messages?.TryGetSignalByQualifiedName(qualifiedSignalName, out var dbSignal) != true || dbSignal is null)
            return false;

        return dbSignal.TryGetSignalValuePhys(data, dataLength, out value);
    }

    /// <summary>
    /// After the same checks, the signal writes value into data and reports the value it actually
    /// stored.
    /// </summary>
    public bool TrySetSignalValuePhys(string qualifiedSignalName, byte[] data, int dataLength, double value,
        out double newValue)
    {
        newValue = default;
        var dbName = Signal.GetDatabaseName(qualifiedSignalName);
        if (DatabasesSettings.DatabaseFiles.FirstOrDefault(f => dbName == Path.GetFileNameWithoutExtension(f)) is null)
            return false;

        if (_messages?.TryGetSignalByQualifiedName(qualifiedSignalName, out var dbSignal) != true || dbSignal is null)
            return false;

        return dbSignal.TrySetSignalValuePhys(data, dataLength, value, out newValue);
    }

    /// <summary>
    /// After the same checks, reads the signal's enumeration text from data.
    /// </summary>
    public bool TryGetSignalValueEnum(string qualifiedSignalName, byte[] data, int dataLength,
        [MaybeNullWhen(false)] out string value)
    {
        value = default;
        var dbName = Signal.GetDatabaseName(qualifiedSignalName);
        if (DatabasesSettings.DatabaseFiles.FirstOrDefault(f => dbName == Path.GetFileNameWithoutExtension(f)) is null)
            return false;

        if (_messages?.TryGetSignalByQualifiedName(qualifiedSignalName, out var dbSignal) != true || dbSignal is null)
            return false;

        return dbSignal.TryGetSignalValueEnum(data, dataLength, out value);
    }

    /// <summary>
    /// After the same checks, writes the enumeration text into data and returns the text that was
    /// set.
    /// </summary>
    public bool TrySetSignalValueEnum(string qualifiedSignalName, byte[] data, int dataLength, string value,
        [MaybeNullWhen(false)] out string newValue)
    {
        newValue = default;
        var dbName = Signal.GetDatabaseName(qualifiedSignalName);
        if (DatabasesSettings.DatabaseFiles.FirstOrDefault(f => dbName == Path.GetFileNameWithoutExtension(f)) is null)
            return false;

        if (_messages?.TryGetSignalByQualifiedName(qualifiedSignalName, out var dbSignal) != true || dbSignal is null)
            return false;

        return dbSignal.TrySetSignalValueEnum(data, dataLength, value, out newValue);
    }

    private FrameDefinitions GetFrameDefinitions()
    {
        // Without upstream channel sources, or without a loaded collection, the result is an empty
        // set of definitions.
        if (FindSources().OfType<IChannelNode>().ToArray() is not { Length: > 0 } channelNodes)
            return new FrameDefinitions();

        return _messages?.ToFrameDefinitions(channelNodes.Select(s => s.Identifier).ToArray()) ??
               new FrameDefinitions();
    }

    /// <summary>
    /// Handles are released only on explicit disposal, after the base class has been disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            foreach (var fileHandle in _fileHandles)
                fileHandle.Dispose();
            _fileHandles = [];
        }
    }
}
