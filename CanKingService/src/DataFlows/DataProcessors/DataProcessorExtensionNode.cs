/*
 * Runs a WASM data-processor extension as a node in a data flow and also serves as the signal
 * database for the frames that extension defines. CreateWasmExtension loads the extension named in
 * the extension settings through ExtensionService and merges the stored JSON configuration over
 * the extension's defaults. Frames pass through the extension's OnFrames, and PreStart/PostStop
 * forward measurement start and stop to it. Install and uninstall events load the extension or
 * drop it. The IDatabaseNode methods decode and encode signals through a MessageCollection built
 * lazily from FrameDefinitions and guarded by _messagesLock; CreateWasmExtension clears that cache
 * so the next lookup rebuilds it.
 */
using CanKingService.Data;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Extensions;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.ServiceExtensionsHost;
using Kvaser.Sdk.Database;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Frame = CanKingService.Data.Frame;
using SignalValue = Kvaser.CanKing.Protos.Frame.SignalValue;


namespace CanKingService.DataFlows.DataProcessors;

public sealed class DataProcessorExtensionNode : DataProcessorNode, IExtensionNode, IDatabaseNode
{
    private readonly ILogger<DataProcessorExtensionNode> _logger;
    private readonly ExtensionService _extensionService;
    private readonly ITimestampService _timestampService;
    /// <summary>
    /// Guards _messages, which CreateWasmExtension and every IDatabaseNode method read or replace.
    /// </summary>
    private readonly Lock _messagesLock = new();
    /// <summary>
    /// Null when the extension could not be created or was uninstalled; each member that uses it
    /// checks for null and falls back to an empty result, a pass-through or an error text.
    /// </summary>
    private WasmExtension? _wasmExtension;
    private ExtensionInformation? _extensionInformation;
    /// <summary>
    /// Cache built on first database lookup; null means the next lookup rebuilds it from the
    /// current extension's frame definitions.
    /// </summary>
    private MessageCollection? _messages;


    /// <param name="nodeProperties">
    /// <see cref="DataProcessorNodeProperties"/> can be changed after construction.
    /// </param>
    public DataProcessorExtensionNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager,
                                      ExtensionService extensionService, ITimestampService timestampService,
                                      DataProcessorNodeProperties nodeProperties) : base(loggerFactory, measurementManager, nodeProperties)
    {
        try
        {
            // Only extension settings are accepted; the throw happens before any field is
            // assigned, which is why Dispose(bool) checks _extensionService for null.
            if (nodeProperties.SettingsCase is not DataProcessorNodeProperties.SettingsOneofCase.ExtensionSettings)
            {
                throw measurementManager.CommandExceptionsService.InvalidSettings();
            }


            _logger = loggerFactory.CreateLogger<DataProcessorExtensionNode>();
            _timestampService = timestampService;
            _extensionService = extensionService;


            // A failed load does not throw here; it leaves _wasmExtension null and Errors set, so
            // the node is still constructed.
            CreateWasmExtension(true);


            // Delegates start immediately.
            _extensionService.ExtensionInstalled += ExtensionService_ExtensionInstalled;
            // Both handlers are removed in Dispose(bool), including when the constructor fails
            // after this point.
            _extensionService.ExtensionUninstalled += ExtensionService_ExtensionUninstalled;


            // Set initial description.
            UpdateDescription();
        }
        catch
        {
            // Releases whatever was set up before the failure, such as the extension and the event
            // subscriptions, then rethrows the original exception.
            Dispose();
            throw;
        }
    }


    /// <summary>
    /// Always read from the current properties, so it follows a replaced
    /// DataProcessorNodeProperties; CreateWasmExtension writes the merged Configuration back into
    /// this object.
    /// </summary>
    public ServiceExtensionSettings ExtensionSettings => DataProcessorNodeProperties.ExtensionSettings;


    /// <summary>
    /// Sets <see cref="DataProcessorNodeProperties"/>. Throws <see cref="InvalidOperationException"/>
    /// if <paramref name="value"/> has changes that cannot be accepted.
    /// </summary>
    public override DataProcessorNodeProperties DataProcessorNodeProperties
    {
        get => base.DataProcessorNodeProperties;
        set
        {
            // The node's Identifier cannot be changed through this setter, and the settings must
            // still be extension settings.
            if (value.SettingsCase is DataProcessorNodeProperties.SettingsOneofCase.ExtensionSettings &&
                value.BaseNode.Identifier == Identifier)
            {
                // Replacing properties with equal ones is a no-op, so the extension is not
                // reloaded or revalidated.
                if (!Equals(DataProcessorNodeProperties, value))
                {
                    // Kept so the node can roll back if the new extension cannot be loaded.
                    DataProcessorNodeProperties oldDataProcessorNodeProperties = base.DataProcessorNodeProperties;
                    base.DataProcessorNodeProperties = value;


                    // Recreate WASM object with new settings.
                    if (oldDataProcessorNodeProperties.ExtensionSettings.ExtensionName != value.ExtensionSettings.ExtensionName)
                    {
                        // Only a change of extension name reloads the extension; a
                        // configuration-only change keeps the loaded instance, which receives the
                        // new Configuration at the next PreStart.
                        CreateWasmExtension(true);
                    }


                    // Fails only when no extension is loaded, for example when the new name is not
                    // installed.
                    if (!ValidateConfigurationInternal())
                    {
                        // Restore old settings
                        base.DataProcessorNodeProperties = oldDataProcessorNodeProperties;
                        // Reloads the extension for the restored settings, so the node is back in
                        // its previous working state before the exception.
                        CreateWasmExtension(true);


                        // The caller sees the exception with the old properties and extension in
                        // place.
                        throw MeasurementManager.CommandExceptionsService.InvalidSettings();
                    }


                    // Set initial description.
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
    /// Groups the extension's run-time property names under its display name; the result is empty
    /// when no extension is loaded or it declares no names.
    /// </summary>
    public override IDictionary<string, string[]> FramePropertyNames
    {
        get
        {
            if (_wasmExtension is null)
            {
                return new Dictionary<string, string[]>();
            }


            string[] names = _wasmExtension.GetFramePropertyNames().ToArray();


            if (names.Length == 0)
            {
                return new Dictionary<string, string[]>();
            }


            return new Dictionary<string, string[]>() { { _wasmExtension.DisplayName, names } };
        }
    }


    /// <summary>
    /// Gets the frame definitions. Empty container if not implemented.
    /// </summary>
    public FrameDefinitions FrameDefinitions
    {
        get
        {
            // The result is empty unless an extension is loaded, it defines frames, and at least
            // one upstream channel exists.
            FrameDefinitions frameDefinitions = new();


            if (_wasmExtension is null)
            {
                return frameDefinitions;
            }


            IList<WasmFrameDefinition> extensionDefinitions = _wasmExtension.GetFrameDefinitions();


            if (extensionDefinitions.Count == 0)
            {
                return frameDefinitions;
            }


            // Find channels from up-stream nodes.
            IChannelNode[] channels = FindSources().OfType<IChannelNode>().ToArray();


            if (channels.Length == 0)
            {
                return frameDefinitions;
            }


            string[] channelIdentifiers = channels.Select(s => s.Identifier).ToArray();


            foreach (WasmFrameDefinition extensionDefinition in extensionDefinitions)
            {
                // Each definition is converted against all upstream channel identifiers at once.
                frameDefinitions.Items.Add(extensionDefinition.ToProtoFormat(channelIdentifiers));
            }


            return frameDefinitions;
        }
    }


    /// <summary>
    /// Definitions come from the extension, not from files, so no database files are reported.
    /// </summary>
    public IEnumerable<string> DatabaseFiles => [];


    public ExtensionInformation? GetInstalledExtensionInformationWithEan(string ean, string version)
    {
        return _extensionService.GetExtensionInformationWithEan(ean, version);
    }


    public (bool, string) RunCommand(string commandId, string commandArgs)
    {
        if (_wasmExtension is null)
        {
            // Reports failure with a localized text instead of throwing when no extension is
            // loaded.
            return (false, MeasurementManager.StringsService["CouldNotLoadExtension", ExtensionSettings.ExtensionName]);
        }


        return _wasmExtension.OnCommand(commandId, commandArgs);
    }


    /// <summary>
    /// SetError, Log and AddFrame are host callbacks; the node passes itself to CreateWasmExtension
    /// as the host.
    /// </summary>
    public void SetError(string error)
    {
        Errors = error;
    }


    public void Log(string message, LogLevel logLevel)
    {
        _logger.Log(logLevel, message);
    }


    public void AddFrame(Frame frame)
    {
        // Not awaited; exceptions from writing to subscribers are only logged. Frames added here
        // go straight to subscribers without passing through OnFrames.
        _dataSink.WriteToSubscribersAsync([frame]).LogUnhandledExceptions(_logger);
    }


    public override bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<ITargetNode> targets)
    {
        if (ValidateConfigurationInternal())
        {
            // Clears earlier errors only on success; on failure ValidateConfigurationInternal has
            // already set Errors.
            Errors = string.Empty;
            return true;
        }


        return false;
    }


    private bool ValidateConfigurationInternal()
    {
        if (_wasmExtension is null)
        {
            Errors = MeasurementManager.StringsService["CouldNotLoadExtension", ExtensionSettings.ExtensionName];


            return false;
        }


        return true;
    }


    public override void PreStart()
    {
        base.PreStart();


        // Base first, then the extension receives the current Configuration JSON; skipped when
        // nothing is loaded.
        _wasmExtension?.OnStartMeasurement(ExtensionSettings.Configuration);
    }


    public override void PostStop()
    {
        base.PostStop();


        // The base is stopped before the extension is told that the measurement has ended.
        _wasmExtension?.OnStopMeasurement();
    }


    public override IList<Frame>? OnFrames(IList<Frame> frames)
    {
        if (_wasmExtension is not null)
        {
            // A null result from the extension means the input frames pass on unchanged.
            IList<Frame>? modifiedFrames = _wasmExtension.OnFrames(frames);


            if (modifiedFrames is not null)
            {
                return modifiedFrames;
            }
        }


        return frames;
    }


    public override void UpdateDescription()
    {
        if (_extensionInformation is not null)
        {
            // Uses the loaded extension's display name and version, for example "Name v1.2";
            // without an extension only the configured name is shown.
            Description = [$"{_extensionInformation.DisplayName} v{_extensionInformation.Version}"];
        }
        else
        {
            Description = [ExtensionSettings.ExtensionName];
        }
    }


    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);


        // Null when the constructor threw before assigning it.
        if (_extensionService is not null)
        {
            _extensionService.ExtensionInstalled -= ExtensionService_ExtensionInstalled;
            _extensionService.ExtensionUninstalled -= ExtensionService_ExtensionUninstalled;
        }


        _wasmExtension?.Dispose();
        _wasmExtension = null;
        _extensionInformation = null;
    }


    /*
     * Private methods
     */


    private void ExtensionService_ExtensionUninstalled(object? sender, EventArgs e)
    {
        // The event does not say which extension changed, so the node checks whether its own
        // extension is still in the installed list.
        if (_wasmExtension is not null && !_extensionService.GetInstalledExtensions().Contains(ExtensionSettings.ExtensionName))
        {
            _wasmExtension.Dispose();
            _wasmExtension = null;
            _extensionInformation = null;


            Errors = MeasurementManager.StringsService["CouldNotLoadExtension", ExtensionSettings.ExtensionName];
        }
    }


    private void ExtensionService_ExtensionInstalled(object? sender, EventArgs e)
    {
        // Passing false loads the extension only if none is loaded, so installing an unrelated
        // extension does not restart a loaded one.
        CreateWasmExtension(false);
    }


    private void CreateWasmExtension(bool disposeCurrent)
    {
        // Keeps the current instance when a reload was not asked for.
        if (!disposeCurrent && _wasmExtension is not null)
        {
            return;
        }


        // Dropping the cache makes the next database lookup rebuild it from the new extension's
        // frame definitions.
        lock (_messagesLock)
        {
            _messages = null;
        }


        if (_wasmExtension is not null)
        {
            _wasmExtension.Dispose();
            _wasmExtension = null;
            _extensionInformation = null;
        }


        // Cleared before the attempt and set again below if creation fails.
        Errors = string.Empty;
        _wasmExtension = _extensionService.CreateWasmExtension(ExtensionSettings.ExtensionName, ExtensionType.DataProcessor, MeasurementManager, this);
        if (_wasmExtension is null)
        {
            Errors = MeasurementManager.StringsService["CouldNotLoadExtension", ExtensionSettings.ExtensionName];
            return;
        }


        // Fed to UpdateDescription and supplies the default settings JSON.
        _extensionInformation = _wasmExtension.ExtensionInformation;


        try
        {
            // A JSON null literal in either string becomes an empty object, so the merge always
            // runs on two objects.
            JsonObject defaultSettings = JsonNode.Parse(_extensionInformation.Data)?.AsObject() ?? new JsonObject();
            JsonObject storedSettings = JsonNode.Parse(ExtensionSettings.Configuration)?.AsObject() ?? new JsonObject();// Parsed stored settings from project file.


            // Defaults decide which keys exist and stored values override them. Example: defaults
            // {"a":1,"b":{"c":2}} with stored {"a":5,"b":{"c":3,"d":4},"x":9} gives
            // {"a":5,"b":{"c":3}}, because "d" and "x" are unknown to the defaults.
            MergeSettings(defaultSettings, storedSettings);


            // The merged result replaces the stored configuration, so keys the extension no longer
            // has are dropped from the settings.
            ExtensionSettings.Configuration = defaultSettings.ToJsonString(new JsonSerializerOptions() { WriteIndented = true });
        }
        catch (JsonException je)
        {
            // On invalid JSON in either string, the stored configuration is discarded and replaced
            // by the extension's raw defaults.
            _logger.LogError(AppLogEvents.Error, je, "Exception thrown while parsing configuration: {message}", je.Message);


            // This might cause a false positive for changed settings in SettingsControl.
            ExtensionSettings.Configuration = _extensionInformation.Data;
        }
    }


    private static void MergeSettings(JsonObject target, JsonObject source)
    {
        foreach (KeyValuePair<string, JsonNode?> sourceNode in source)
        {
            if (sourceNode.Value is JsonObject sourceObject &&
                target.TryGetPropertyValue(sourceNode.Key, out JsonNode? existingNode) &&
                existingNode is JsonObject targetObject)
            {
                // Nested objects present on both sides are merged key by key instead of being
                // replaced wholesale.
                MergeSettings(targetObject, sourceObject);
            }
            else if (sourceNode.Value is not JsonObject && target.ContainsKey(sourceNode.Key))
            {
                // Replaces a default with a stored non-object value, or null, even when the
                // default is an object. It is cloned because a JsonNode can belong to only one
                // parent. A stored object whose default is not an object matches neither branch,
                // so the default stays.
                target[sourceNode.Key] = sourceNode.Value?.DeepClone();
            }
            // Value type present in target so leave it alone.
        }
    }


    #region IDatabaseNode


    public bool TryGetSignalValues(string qualifiedMessageName, byte[] data, int dataLength,
                                   [MaybeNullWhen(false)] out IList<SignalValue> values)
    {
        values = null;


        string messageDatabaseName = Message.GetDatabaseName(qualifiedMessageName);
        // Only names whose database part equals this node's Name are handled; any other name
        // returns false so another database node can answer.
        if (!string.Equals(messageDatabaseName, Name))
        {
            return false;
        }


        lock (_messagesLock)
        {
            // Built inside the lock, so the extension's frame definitions and the upstream
            // channels are read at most once per cache.
            _messages ??= FrameDefinitions.ToMessageCollection();


            if (_messages?.TryGetMessageByQualifiedName(qualifiedMessageName, out Message? message) is not true || message is null)
            {
                return false;
            }


            values = [];
            // Decodes every signal of the message from the first dataLength bytes and returns
            // physical values with their enum text.
            foreach ((Signal signal, double phys, string? @enum) in message.DecodeSignalValues(data, dataLength, out _))
            {
                values.Add(signal.ToProtobufSignalValue(phys, @enum));
            }
        }
        return true;
    }


    public bool TrySetSignalValues(string qualifiedMessageName, byte[] data, int dataLength,
                                   IEnumerable<SignalValue> values, [MaybeNullWhen(false)] out IList<SignalValue> newValues)
    {
        newValues = null;


        string messageDatabaseName = Message.GetDatabaseName(qualifiedMessageName);
        if (!string.Equals(messageDatabaseName, Name))
        {
            return false;
        }


        lock (_messagesLock)
        {
            _messages ??= FrameDefinitions.ToMessageCollection();


            if (_messages?.TryGetMessageByQualifiedName(qualifiedMessageName, out Message? message) is not true || message is null)
            {
                return false;
            }


            List<(Signal, double, string?)> valuesToEncode = [];
            foreach (SignalValue value in values)
            {
                // Values whose signal is not part of the message are skipped without error.
                Signal? signal = message.Signals.FirstOrDefault(s => s.QualifiedName == value.QualifiedName);


                if (signal is not null)
                {
                    valuesToEncode.Add((signal, value.DoubleValue, value.HasStringValue ? value.StringValue : null));
                }
            }


            newValues = [];
            // Encodes only the matched signals against data and returns the values as encoded.
            foreach ((Signal signal, double physValue, string? enumValue) in valuesToEncode.EncodeSignalValues(data, dataLength))
            {
                newValues.Add(signal.ToProtobufSignalValue(physValue, enumValue));
            }
        }
        return true;
    }


    public bool TryGetSignalValuePhys(string qualifiedSignalName, byte[] data, int dataLength, out double value)
    {
        // Every single-signal method below follows the same pattern: check the database name,
        // build the cache, look up the signal, then delegate to the Signal.
        value = 0;


        string signalDatabaseName = Signal.GetDatabaseName(qualifiedSignalName);
        if (!string.Equals(signalDatabaseName, Name))
        {
            return false;
        }


        lock (_messagesLock)
        {
            _messages ??= FrameDefinitions.ToMessageCollection();


            if (_messages?.TryGetSignalByQualifiedName(qualifiedSignalName, out Signal? signal) is not true || signal is null)
            {
                return false;
            }


            // Returns false with value 0 when the signal cannot be read from data.
            return signal.TryGetSignalValuePhys(data, dataLength, out value);
        }
    }


    public bool TrySetSignalValuePhys(string qualifiedSignalName, byte[] data, int dataLength, double value, out double newValue)
    {
        newValue = 0;


        string signalDatabaseName = Signal.GetDatabaseName(qualifiedSignalName);
        if (!string.Equals(signalDatabaseName, Name))
        {
            return false;
        }


        lock (_messagesLock)
        {
            _messages ??= FrameDefinitions.ToMessageCollection();


            if (_messages?.TryGetSignalByQualifiedName(qualifiedSignalName, out Signal? signal) is not true || signal is null)
            {
                return false;
            }


            // newValue stays 0 when the lookup fails; otherwise the Signal's own result is
            // returned.
            return signal.TrySetSignalValuePhys(data, dataLength, value, out newValue);
        }
    }


    public bool TryGetSignalValueEnum(string qualifiedSignalName, byte[] data, int dataLength,
                                      [MaybeNullWhen(false)] out string value)
    {
        value = null;


        string signalDatabaseName = Signal.GetDatabaseName(qualifiedSignalName);
        if (!string.Equals(signalDatabaseName, Name))
        {
            return false;
        }


        lock (_messagesLock)
        {
            _messages ??= FrameDefinitions.ToMessageCollection();


            if (_messages?.TryGetSignalByQualifiedName(qualifiedSignalName, out Signal? signal) is not true || signal is null)
            {
                return false;
            }


            // value stays null when the lookup fails.
            return signal.TryGetSignalValueEnum(data, dataLength, out value);
        }
    }


    public bool TrySetSignalValueEnum(string qualifiedSignalName, byte[] data, int dataLength, string value,
                                      [MaybeNullWhen(false)] out string newValue)
    {
        newValue = null;


        string signalDatabaseName = Signal.GetDatabaseName(qualifiedSignalName);
        if (!string.Equals(signalDatabaseName, Name))
        {
            return false;
        }


        lock (_messagesLock)
        {
            _messages ??= FrameDefinitions.ToMessageCollection();


            if (_messages?.TryGetSignalByQualifiedName(qualifiedSignalName, out Signal? signal) is not true || signal is null)
            {
                return false;
            }


            // The enum text is passed through to the Signal, which decides whether it is accepted.
            return signal.TrySetSignalValueEnum(data, dataLength, value, out newValue);
        }
    }


    #endregion IDatabaseNode
}
