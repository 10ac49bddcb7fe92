using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using CanKingService.Data;
using CanKingService.DataFlows;
using CanKingService.DataFlows.Sources;
using CanKingService.Services;
using Kvaser.CanKing.Protos;
using Kvaser.CanKing.Protos.App;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.ServiceExtensionsHost;
using Kvaser.Sdk.Can;
using Frame = CanKingService.Data.Frame;

namespace CanKingService.Extensions;

/// <summary>
/// Service is the component that loads Wasm components implementing the CAN King extension API.
/// It provides methods to interact with the extension, such as sending frames and commands
/// as well as receiving frames and events.
/// </summary>
public sealed class WasmExtension : IDisposable
{
    /// <summary>
    /// Path of the loaded component file; its file name without extension is what Name returns and
    /// what the information cache records.
    /// </summary>
    private readonly string _wasmComponentPath;
    /// <summary>
    /// Folder handed to the component through setup for its own files; either the caller's folder
    /// or a fresh random folder under the system temp path.
    /// </summary>
    private readonly string _wasmDataFolder;
    /// <summary>
    /// True when no folder was supplied, in which case the random temp folder belongs to this
    /// instance and is deleted recursively on dispose.
    /// </summary>
    private readonly bool _deleteDataFolderOnDispose;
    /// <summary>
    /// The mode setup actually succeeded with, which is Automatic when the caller passed null and
    /// the first attempt failed.
    /// </summary>
    private readonly ExtensionType _extensionType;

    /// <summary>
    /// When null, SendFrame and QueueOutFrames fail with a warning and SendSetupChange sends no
    /// channels and no signal definitions from the manager.
    /// </summary>
    private readonly MeasurementManager? _measurementManager; // Only in orchestration mode

    /// <summary>
    /// All logging, error reporting and node name lookups use null-conditional calls on this node,
    /// so with a null node they are silently skipped.
    /// </summary>
    private readonly IExtensionNode? _hostNode; // Used when running in active or data analysis mode
    /// <summary>
    /// Held for a whole OnFrames batch, so only one batch at a time owns _framesInProcess and
    /// _blockedFrames, which the frame callbacks read and write by frame handle.
    /// </summary>
    private readonly Lock _onFrameSyncObject = new();
    /// <summary>
    /// Serializes every native call that passes _handle, and also guards the extension information
    /// cache.
    /// </summary>
    private readonly Lock _handleSyncObject = new();
    /// <summary>
    /// Guards the subscription fields and signal definitions while OnFrames reads them.
    /// </summary>
    private readonly Lock _subscriptionSyncObject = new();
    /// <summary>
    /// Guards _entitlementDenied and _entitlementGrants, which are touched both by the native
    /// entitlement callbacks and by the check at the start of each entry point.
    /// </summary>
    private readonly Lock _entitlementSyncObject = new();
    /// <summary>
    /// Only cancelled and disposed in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _disposalCts = new();

    private readonly Lock _queuedTransmissionsLock = new();
    /// <summary>
    /// Transmissions started by QueueOutFrames; finished ones are pruned on each new request and
    /// all that remain are stopped on dispose.
    /// </summary>
    private readonly List<QueuedTransmissionData> _queuedTransmissions = [];
    /// <summary>
    /// Each handle keeps one callback delegate reachable for as long as native code holds its
    /// function pointer; all of them are freed in Dispose only after the native instance is
    /// destroyed.
    /// </summary>
    private readonly GCHandle _errorSetterHandle;
    private readonly GCHandle _loggerHandle;
    private readonly GCHandle _blockFrameHandle;
    private readonly GCHandle _frameSenderHandle;
    private readonly GCHandle _setFrameTxtPropertyHandle;
    private readonly GCHandle _setFrameNumPropertyHandle;
    private readonly GCHandle _setFrameSignalValuesHandle;
    private readonly GCHandle _queueOutFramesHandle;
    private readonly GCHandle _aquireEntitlementHandle;
    private readonly GCHandle _isEntitledHandle;
    /// <summary>
    /// Version-stamped table of native function pointers handed to every setup call.
    /// </summary>
    private readonly ServiceCallbacks _serviceCallbacks;
    private readonly JsonSerializerOptions _configSerializerOptions = new() { WriteIndented = true };

    private bool _disposedValue;
    /// <summary>
    /// Native instance handle; any negative value means there is no live instance, both before
    /// setup succeeds and after destroy.
    /// </summary>
    private int _handle = -1;
    /// <summary>
    /// Filled on the first information request, with a placeholder if that request fails, so the
    /// native information is queried at most once per instance.
    /// </summary>
    private ExtensionInformation? _extensionInformationCache;
    /// <summary>
    /// Maps channel numbers to channel node identifiers for the two send callbacks; built by
    /// SendSetupChange and null until the first measurement start.
    /// </summary>
    private Dictionary<int, string>? _channelNumberToIdentifier;

    /// <summary>
    /// Indexed by signal handle: the handles the extension subscribes to are positions in this
    /// collection as of the last setup change.
    /// </summary>
    private SignalDefinitionCollection? _signalDefinitions;
    /// <summary>
    /// Distinct signal handles the extension subscribed to, or null when it subscribed to none.
    /// </summary>
    private int[]? _subscribedSignalHandles;
    /// <summary>
    /// Frame filter from the extension's subscription; null means OnFrames hands the batch on
    /// unchanged without calling the extension.
    /// </summary>
    private ManagedFramesSubscription? _framesSubscription;
    /// <summary>
    /// The subscribed frames of the batch currently in on_frames, indexed by frame handle; null
    /// outside a batch, so frame callbacks then reject every handle.
    /// </summary>
    private Frame[]? _framesInProcess;
    /// <summary>
    /// Per frame handle block flags for the current batch, rented from the shared pool and
    /// therefore possibly longer than the batch.
    /// </summary>
    private bool[]? _blockedFrames;
    /// <summary>
    /// Result of the last GetFrameDefinitions call; SetFrameSignalValues uses it to find a frame's
    /// signal definitions by ID.
    /// </summary>
    private List<WasmFrameDefinition> _frameDefinitions = new();

    /// <summary>
    /// Set on any denied check or request and cleared by any successful one; it starts false, so
    /// every entitlement check passes until the first denial.
    /// </summary>
    private bool _entitlementDenied;
    /// <summary>
    /// Expiry time per grant, keyed by EAN, version and distribution tier joined with colons.
    /// </summary>
    private readonly Dictionary<string, DateTime> _entitlementGrants = [];

    /// <summary>
    /// Opens a component on its own, with the hosting mode auto-detected, to read its information.
    /// </summary>
    /// <param name="wasmComponentPath">Path to the Wasm component file.</param>
    public WasmExtension(string wasmComponentPath)
        : this(wasmComponentPath, null, null, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="WasmExtension"/> class.
    /// </summary>
    /// <param name="wasmComponentPath">Path to the Wasm component file.</param>
    /// <param name="extensionType">
    /// The hosting mode to use. Pass <see langword="null"/> to let the host auto-detect the mode, in which
    /// case the mode actually used can be read back from <see cref="ExtensionType"/> after construction.
    /// </param>
    /// <param name="measurementManager">Measurement manager for orchestration mode.</param>
    /// <param name="hostNode">Host node for orchestration and analysis modes.</param>
    /// <param name="dataFolder">Optional data folder path. If not provided, a random temporary folder will be created.</param>
    /// <exception cref="Exception">Thrown when the configured hosting mode is unsupported or when setup fails.</exception>
    public unsafe WasmExtension(
        string wasmComponentPath,
        ExtensionType? extensionType,
        MeasurementManager? measurementManager,
        IExtensionNode? hostNode,
        string? dataFolder = null)
    {
        _wasmComponentPath = wasmComponentPath;
        // Null and empty both count as no folder given, and both lead to a temporary folder that
        // this instance deletes.
        _deleteDataFolderOnDispose = string.IsNullOrEmpty(dataFolder);
        // GetRandomFileName yields a new name each call, so every instance without a supplied
        // folder gets its own directory.
        _wasmDataFolder = _deleteDataFolderOnDispose
            ? Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())
            : dataFolder!;
        // Created before setup so the folder exists when the component starts; for an existing
        // folder this does nothing.
        Directory.CreateDirectory(_wasmDataFolder);
        _measurementManager = measurementManager;
        _hostNode = hostNode;

        // Prevent GC from collecting the delegates while native code holds pointers into them
        var setErrorFn = new CkServiceExtensionsHost.SetErrorDelegate(SetError);
        // The delegates are local variables, so these handles are the only thing keeping them
        // reachable after the constructor returns.
        _errorSetterHandle = GCHandle.Alloc(setErrorFn);
        var logFn = new CkServiceExtensionsHost.LogDelegate(Log);
        _loggerHandle = GCHandle.Alloc(logFn);
        var blockFrameFn = new CkServiceExtensionsHost.BlockFrameDelegate(BlockFrame);
        _blockFrameHandle = GCHandle.Alloc(blockFrameFn);
        var sendFrameFn = new CkServiceExtensionsHost.SendFrameDelegate(SendFrame);
        _frameSenderHandle = GCHandle.Alloc(sendFrameFn);
        var setFrameTxtPropertyFn = new CkServiceExtensionsHost.SetFrameTxtPropertyDelegate(SetFrameTxtProperty);
        _setFrameTxtPropertyHandle = GCHandle.Alloc(setFrameTxtPropertyFn);
        var setFrameNumPropertyFn = new CkServiceExtensionsHost.SetFrameNumPropertyDelegate(SetFrameNumProperty);
        _setFrameNumPropertyHandle = GCHandle.Alloc(setFrameNumPropertyFn);
        var setFrameSignalValuesFn = new CkServiceExtensionsHost.SetFrameSignalValuesDelegate(SetFrameSignalValues);
        _setFrameSignalValuesHandle = GCHandle.Alloc(setFrameSignalValuesFn);
        var queueOutFramesFn = new CkServiceExtensionsHost.QueueOutFramesDelegate(QueueOutFrames);
        _queueOutFramesHandle = GCHandle.Alloc(queueOutFramesFn);
        var isEntitledFn = new CkServiceExtensionsHost.IsEntitledDelegate(IsEntitled);
        _isEntitledHandle = GCHandle.Alloc(isEntitledFn);
        var acquireEntitlementFn = new CkServiceExtensionsHost.AcquireEntitlementDelegate(AcquireEntitlement);
        _aquireEntitlementHandle = GCHandle.Alloc(acquireEntitlementFn);

        // struct_version and struct_size let the native side check that it received the layout it
        // expects; each pointer comes from a delegate held by one of the handles above.
        _serviceCallbacks = new ServiceCallbacks
        {
            struct_version = CkServiceExtensionsHost.SERVICE_CALLBACKS_VERSION,
            struct_size = (ushort)Marshal.SizeOf<ServiceCallbacks>(),
            set_error = (delegate* unmanaged[Cdecl]<byte*, void>)Marshal.GetFunctionPointerForDelegate(setErrorFn),
            log = (delegate* unmanaged[Cdecl]<byte*, int, void>)Marshal.GetFunctionPointerForDelegate(logFn),
            block_frame = (delegate* unmanaged[Cdecl]<int, CallbackResult>)Marshal.GetFunctionPointerForDelegate(blockFrameFn),
            set_frame_txt_property = (delegate* unmanaged[Cdecl]<int, byte*, byte*, CallbackResult>)Marshal.GetFunctionPointerForDelegate(setFrameTxtPropertyFn),
            set_frame_num_property = (delegate* unmanaged[Cdecl]<int, byte*, double, CallbackResult>)Marshal.GetFunctionPointerForDelegate(setFrameNumPropertyFn),
            set_frame_signal_values = (delegate* unmanaged[Cdecl]<int, FrameSignalValue*, uint, CallbackResult>)Marshal.GetFunctionPointerForDelegate(setFrameSignalValuesFn),
            send_frame = (delegate* unmanaged[Cdecl]<int, ServiceFrame*, CallbackResult>)Marshal.GetFunctionPointerForDelegate(sendFrameFn),
            queue_out_frames = (delegate* unmanaged[Cdecl]<int, ServiceFrame*, uint, uint, uint, CallbackResult>)Marshal.GetFunctionPointerForDelegate(queueOutFramesFn),
            acquire_entitlement = (delegate* unmanaged[Cdecl]<byte*, byte*, byte*, CallbackResult>)Marshal.GetFunctionPointerForDelegate(acquireEntitlementFn),
            is_entitled = (delegate* unmanaged[Cdecl]<byte*, byte*, byte*, CallbackResult>)Marshal.GetFunctionPointerForDelegate(isEntitledFn),
        };

        // Native code reads C strings, so each path is encoded as UTF-8 with an explicit
        // terminating zero byte.
        var componentPathBytes = Encoding.UTF8.GetBytes(_wasmComponentPath + "\0");
        var dataFolderBytes = Encoding.UTF8.GetBytes(_wasmDataFolder + "\0");
        // fixed keeps both byte arrays from moving while native setup reads from them, including
        // during the retry.
        fixed (byte* componentPathPtr = componentPathBytes)
        fixed (byte* dataFolderPtr = dataFolderBytes)
        {
            // A null mode is first tried as the enum's zero value.
            var type = extensionType ?? default;
            _handle = CkServiceExtensionsHost.setup(type, componentPathPtr, dataFolderPtr, _serviceCallbacks);
            // Only a null mode gets a second attempt; an explicit mode that fails goes straight to
            // the error below.
            if (_handle < 0 && extensionType is null)
            {
                // Setup with the default mode failed; fall back to automatic mode.
                type = ExtensionType.Automatic;
                _handle = CkServiceExtensionsHost.setup(type, componentPathPtr, dataFolderPtr, _serviceCallbacks);
            }
            if (_handle < 0)
            {
                // Dispose frees the callback handles and removes a temporary data folder before
                // the exception leaves the constructor; since _handle is still negative, no
                // destroy call is made.
                Dispose();
                throw new Exception("Failed to set up Wasm extension");
            }
            // Stores the mode that actually succeeded, which ExtensionType and the information
            // cache then report.
            _extensionType = type;
        }

        // Only a folder the caller supplied is logged; a temporary folder is never announced.
        if (!_deleteDataFolderOnDispose)
        {
            _hostNode?.Log($"Extension '{Name}' reads and writes files in '{_wasmDataFolder}'.", Microsoft.Extensions.Logging.LogLevel.Information);
        }
    }

    /// <summary>
    /// Gets the name of the extension.
    /// </summary>
    public string Name => Path.GetFileNameWithoutExtension(_wasmComponentPath);

    /// <summary>
    /// Gets the data folder path used by the extension.
    /// </summary>
    public string DataFolder => _wasmDataFolder;

    /// <summary>
    /// Gets the display name of the extension.
    /// </summary>
    public string? DisplayName => GetExtensionInformation().DisplayName;

    /// <summary>
    /// Gets the description of the extension.
    /// </summary>
    public string? Description => GetExtensionInformation().Description;

    /// <summary>
    /// Gets the version of the extension.
    /// </summary>
    public string? Version => GetExtensionInformation().Version;

    /// <summary>
    /// Gets the author of the extension.
    /// </summary>
    public string? Author => GetExtensionInformation().Author;

    /// <summary>
    /// Gets the actual extension type (hosting mode) of the loaded extension.
    /// This may differ from the configured mode when automatic detection fell back
    /// to <see cref="ExtensionType.Automatic"/>.
    /// </summary>
    public ExtensionType ExtensionType => _extensionType;

    /// <summary>
    /// Gets the default configuration of the extension.
    /// </summary>
    public string? DefaultConfig => GetExtensionInformation().Data;

    /// <summary>
    /// Gets the extension information from the Wasm component.
    /// This includes display name, description, version, and author.
    /// </summary>
    public ExtensionInformation ExtensionInformation => GetExtensionInformation();

    /// <summary>
    /// Gets the extension information from a Wasm component without keeping an instance alive.
    /// </summary>
    /// <param name="wasmComponentPath">Path to the Wasm component file.</param>
    /// <param name="extensionType">The hosting mode to use.</param>
    /// <param name="measurementManager">Measurement manager for orchestration mode.</param>
    /// <param name="hostNode">Host node for orchestration and analysis modes.</param>
    /// <returns>The extension information reported by the Wasm component.</returns>
    public static ExtensionInformation GetExtensionInformation(
        string wasmComponentPath,
        ExtensionType extensionType,
        MeasurementManager? measurementManager,
        IExtensionNode? hostNode)
    {
        // Without a data folder the temporary instance creates its own temp folder; the using
        // disposes it after the information is read, destroying the native instance and deleting
        // that folder. A setup failure throws out of this method.
        using var tempExtension = new WasmExtension(wasmComponentPath, extensionType, measurementManager, hostNode);
        return tempExtension.GetExtensionInformation();
    }

    /// <summary>
    /// Gets the extension information from the Wasm component.
    /// This includes display name, description, version, and author.
    /// </summary>
    /// <returns>The extension information reported by the Wasm component.</returns>
    public unsafe ExtensionInformation GetExtensionInformation()
    {
        // Every public entry point starts with this check, so any use after Dispose throws
        // ObjectDisposedException.
        ObjectDisposedException.ThrowIf(_disposedValue, this);
        using var _ = _handleSyncObject.EnterScope();

        // Once filled, even with a placeholder after a failure, the cache is returned as is and
        // the native query is never retried.
        if (_extensionInformationCache == null)
        {
            void* infoHandle = null;
            try
            {
                // The native call allocates an information object and returns it through
                // infoHandle; the finally block frees it on every path where it was set.
                var result = CkServiceExtensionsHost.get_extension_info(_handle, &infoHandle);
                if (result != HostResult.Success)
                {
                    throw new Exception("Failed to get extension info");
                }

                var infoDataPtr = CkServiceExtensionsHost.get_extension_info_data(infoHandle);
                if (infoDataPtr is null)
                {
                    throw new Exception("Failed to get extension info data");
                }

                // All strings are copied into managed memory before the information object is
                // freed; a null text field becomes empty, and a null default config becomes an
                // empty JSON object.
                _extensionInformationCache = new ExtensionInformation(
                    Name,
                    Marshal.PtrToStringUTF8((nint)infoDataPtr->display_name) ?? string.Empty,
                    Marshal.PtrToStringUTF8((nint)infoDataPtr->description) ?? string.Empty,
                    Marshal.PtrToStringUTF8((nint)infoDataPtr->version) ?? string.Empty,
                    Marshal.PtrToStringUTF8((nint)infoDataPtr->author) ?? string.Empty,
                    _extensionType.ToString(),
                    Marshal.PtrToStringUTF8((nint)infoDataPtr->default_config) ?? "{}");
            }
            catch (Exception ex)
            {
                // Failures are logged and set as the node's error, and a placeholder is cached
                // whose display name says the information could not be retrieved.
                _hostNode?.Log($"Failed to get extension information: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
                _hostNode?.SetError($"Failed to get extension information: {ex.Message}");
                _extensionInformationCache = new ExtensionInformation(
                    Name, "Failed to retrieve extension information", string.Empty, string.Empty, string.Empty, _extensionType.ToString(), "{}");
            }
            finally
            {
                // Free the extension info when we're done with it
                if (infoHandle is not null)
                {
                    CkServiceExtensionsHost.free_extension_info(infoHandle);
                }
            }
        }

        return _extensionInformationCache;
    }

    /// <summary>
    /// Called when a measurement is started. The extension may subscribe to signals and frames at this point.
    /// </summary>
    /// <param name="config">Extension configuration in JSON. Must be empty or valid a JSON objet.</param>
    /// <returns><see langword="true"/> if the call succeeded, otherwise <see langword="false"/>.</returns>
    public bool OnStartMeasurement(string config)
    {
        ObjectDisposedException.ThrowIf(_disposedValue, this);

        // Checked before the handle lock is taken, so a denied extension gets no setup,
        // configuration or start call at all.
        if (!EnsureEntitled(nameof(OnStartMeasurement)))
        {
            return false;
        }

        // The whole start sequence runs under one lock, so no other native call on this handle can
        // come between its steps.
        using var _ = _handleSyncObject.EnterScope();
        try
        {
            // Order matters: the extension first receives channels and signals, then its
            // configuration, and only then is asked for a subscription, which may refer to signal
            // handles from that setup.
            if (!SendSetupChange())
            {
                return false;
            }

            // An invalid JSON config throws ArgumentException inside SendConfigChange, which the
            // catch below turns into a logged error and false.
            if (!SendConfigChange(config))
            {
                return false;
            }

            // GetSubscription clears the old subscription before asking, so returning false here
            // leaves OnFrames with no subscription.
            if (!GetSubscription())
            {
                return false; // A valid subscription must always be returned
            }

            // Retrieve frame definitions after setup change, so the extension has had the chance to load them and make them available through the get_frame_definitions callback
            GetFrameDefinitions();

            // Called only after subscription and frame definitions have been read, so the stored
            // subscription and definitions come from this start.
            var result = CkServiceExtensionsHost.on_start_measurement(_handle);
            return CheckHostResult(result, nameof(CkServiceExtensionsHost.on_start_measurement));
        }
        catch (Exception ex)
        {
            // Any exception, including ToDictionary rejecting two channel nodes with the same
            // number during setup, ends as a logged error, an error set on the node, and false.
            _hostNode?.Log($"Failed to start measurement: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
            _hostNode?.SetError($"Failed to start measurement: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Called when a measurement is stopped.
    /// </summary>
    /// <returns><see langword="true"/> if the call succeeded, otherwise <see langword="false"/>.</returns>
    public bool OnStopMeasurement()
    {
        ObjectDisposedException.ThrowIf(_disposedValue, this);

        // A denied extension is not told that the measurement stopped; the call returns false
        // without touching the native side.
        if (!EnsureEntitled(nameof(OnStopMeasurement)))
        {
            return false;
        }

        using var _ = _handleSyncObject.EnterScope();
        try
        {
            // Unlike a start, stopping sends no setup or subscription calls and leaves the stored
            // subscription and definitions in place.
            var result = CkServiceExtensionsHost.on_stop_measurement(_handle);
            return CheckHostResult(result, nameof(CkServiceExtensionsHost.on_stop_measurement));
        }
        catch (Exception ex)
        {
            _hostNode?.Log($"Failed to stop measurement: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
            _hostNode?.SetError($"Failed to stop measurement: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Called when a command is invoked on the extension.
    /// </summary>
    /// <param name="commandId">The identifier of the command to be invoked.</param>
    /// <param name="commandArgs">The command arguments.</param>
    /// <returns>A tuple where Item1 is a boolean indicating success or failure, and Item2 contains an error message if Item1 is false.</returns>
    public unsafe (bool, string) OnCommand(string commandId, string commandArgs)
    {
        ObjectDisposedException.ThrowIf(_disposedValue, this);

        if (!EnsureEntitled(nameof(OnCommand)))
        {
            // Denial comes back as a failed result tuple with a message rather than as an
            // exception.
            return (false, "Extension is not entitled to run commands. Please acquire a valid entitlement grant.");
        }

        using var _ = _handleSyncObject.EnterScope();

        // Both strings are encoded as zero-terminated UTF-8 for the native call, and fixed keeps
        // the arrays in place while it runs.
        var commandIdBytes = Encoding.UTF8.GetBytes(commandId + "\0");
        var commandArgsBytes = Encoding.UTF8.GetBytes(commandArgs + "\0");
        // Set by on_command to a native result object, and freed in finally whenever it was set,
        // even when the call reported failure.
        void* commandResult = null;
        try
        {
            fixed (byte* commandIdPtr = commandIdBytes)
            fixed (byte* commandArgsPtr = commandArgsBytes)
            {
                var result = CkServiceExtensionsHost.on_command(_handle, commandIdPtr, commandArgsPtr, &commandResult);
                if (!CheckHostResult(result, nameof(CkServiceExtensionsHost.on_command)))
                {
                    // The message carries the name of the HostResult value.
                    return (false, $"Failed to call on_command: {result}");
                }
            }
            var commandResultDataPtr = CkServiceExtensionsHost.get_command_result_data(commandResult);
            if (commandResultDataPtr is null)
            {
                return (false, "Failed to get command result data");
            }

            // The value text is copied before the result object is freed; is_error equal to 0
            // means success, and any other value returns the same text with false as an error
            // message.
            var resultString = Marshal.PtrToStringUTF8((nint)commandResultDataPtr->value_ptr) ?? string.Empty;
            var success = commandResultDataPtr->is_error == 0;
            return (success, resultString);

        }
        catch (Exception ex)
        {
            // Exceptions are logged, set as the node's error and also returned in the tuple.
            _hostNode?.Log($"Failed to call on_command: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
            _hostNode?.SetError($"Failed to call on_command: {ex.Message}");
            return (false, $"Failed to call on_command: {ex.Message}");
        }
        finally
        {
            // Free the command result when we're done with it
            if (commandResult is not null)
            {
                CkServiceExtensionsHost.free_command_result(commandResult);
            }
        }
    }

    /// <summary>
    /// Retrieves the available property names for frames from the extension.
    /// </summary>
    /// <remarks>This method queries the extension for the list of property names associated with frames. The
    /// returned names can be used by callers to access or identify properties on frames. If the underlying interop
    /// call fails, an empty list is returned.</remarks>
    /// <returns>A read-only list of strings containing the names of frame properties provided by the extension. The list is
    /// empty if no properties are available or if retrieval fails.</returns>
    public unsafe IList<string> GetFramePropertyNames()
    {
        ObjectDisposedException.ThrowIf(_disposedValue, this);

        // Returned as is on every failure path, so callers receive an empty list rather than an
        // exception.
        var names = new List<string>();

        using var _ = _handleSyncObject.EnterScope();
        void* resultHandle = null;
        try
        {
            // Allocates a native list of names; only a Success result continues to reading it.
            var result = CkServiceExtensionsHost.get_frame_property_names(_handle, &resultHandle);
            if (result != HostResult.Success)
            {
                _hostNode?.Log("Failed to get frame property names from extension.", Microsoft.Extensions.Logging.LogLevel.Error);
                return names;
            }

            var dataPtr = CkServiceExtensionsHost.get_frame_property_names_data(resultHandle);
            if (dataPtr is null)
            {
                _hostNode?.Log("Failed to get frame property names data from extension.", Microsoft.Extensions.Logging.LogLevel.Error);
                return names;
            }

            // Null entries and empty names are skipped, so the list can be shorter than
            // items_count; duplicate names are kept.
            for (uint i = 0; i < dataPtr->items_count; i++)
            {
                var namePtr = dataPtr->items_ptr[i];
                if (namePtr is null)
                    continue;

                var name = Marshal.PtrToStringUTF8((nint)namePtr) ?? string.Empty;
                if (!string.IsNullOrEmpty(name))
                {
                    names.Add(name);
                }
            }
        }
        catch (Exception ex)
        {
            _hostNode?.Log($"Failed to get frame property names: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
            return names;
        }
        finally
        {
            if (resultHandle is not null)
            {
                // Runs on every path where the native list was allocated, after all names were
                // copied.
                CkServiceExtensionsHost.free_frame_property_names(resultHandle);
            }
        }

        return names;
    }

    /// <summary>
    /// Retrieves the collection of frame definitions provided by the extension.
    /// </summary>
    /// <returns>An enumerable collection of WasmFrameDefinition objects representing the available frame definitions. Each
    /// definition includes information about its name, identifier, comment, and associated signals.</returns>
    public unsafe IList<WasmFrameDefinition> GetFrameDefinitions()
    {
        ObjectDisposedException.ThrowIf(_disposedValue, this);

        using var _ = _handleSyncObject.EnterScope();
        // The stored list is replaced before querying, so a failed query leaves
        // SetFrameSignalValues with an empty list rather than the previous definitions.
        _frameDefinitions = new List<WasmFrameDefinition>();
        void* resultHandle = null;
        try
        {
            var result = CkServiceExtensionsHost.get_frame_definitions(_handle, &resultHandle);
            if (result != HostResult.Success)
            {
                _hostNode?.Log("Failed to get frame definitions from extension.", Microsoft.Extensions.Logging.LogLevel.Error);
                // The stored list itself is returned, so callers receive the same object that the
                // signal value callback reads.
                return _frameDefinitions;
            }

            var dataPtr = CkServiceExtensionsHost.get_frame_definitions_data(resultHandle);
            if (dataPtr is null)
            {
                _hostNode?.Log("Failed to get frame definitions data from extension.", Microsoft.Extensions.Logging.LogLevel.Error);
                return _frameDefinitions;
            }

            // Frames are read in native order; every string and number is copied into managed
            // objects before the finally block frees the native result.
            for (uint i = 0; i < dataPtr->items_count; i++)
            {
                var frameDefinition = dataPtr->items_ptr[i];
                var name = Marshal.PtrToStringUTF8((nint)frameDefinition.name) ?? string.Empty;
                // A frame without a name is skipped together with all of its signals, with a
                // warning.
                if (string.IsNullOrEmpty(name))
                {
                    _hostNode?.Log("Skipped frame definition, all frame definitions must provide a frame name.", Microsoft.Extensions.Logging.LogLevel.Warning);
                    continue;
                }
                // Frame names are qualified with the host node name, e.g. node Ext and frame
                // Status give Ext.Status; with no host node the prefix is empty and the result is
                // .Status.
                var qualifiedFrameName = $"{(_hostNode?.Name ?? string.Empty)}.{name}";
                var signalDefinitions = new List<WasmSignalDefinition>((int)frameDefinition.signals_count);
                for (uint j = 0; j < frameDefinition.signals_count; j++)
                {
                    var signalDefinition = frameDefinition.signals_ptr[j];
                    // The layout is kept only when has_layout is nonzero; otherwise the signal
                    // definition carries no bit position or data type.
                    var dataLayout = signalDefinition.has_layout != 0
                        ? new WasmDataLayout(signalDefinition.start_bit, signalDefinition.length, signalDefinition.byte_order, signalDefinition.data_type)
                        : null;
                    WasmLinearConversion? linearConversion = null;
                    WasmStateConversion? stateConversion = null;
                    // At most one conversion is set: a state conversion builds an enum list, a
                    // linear conversion keeps factor and offset, and any other kind leaves both
                    // null.
                    if (signalDefinition.conversion_kind == CkServiceExtensionsHost.CONVERSION_KIND_STATE) // State conversion
                    {
                        var enumList = new List<WasmEnumEntry>((int)signalDefinition.enum_definitions_count);
                        for (uint k = 0; k < signalDefinition.enum_definitions_count; k++)
                        {
                            var enumEntry = signalDefinition.enum_definitions_ptr[k];
                            // An enum entry with a null name keeps its value under an empty name.
                            var enumName = enumEntry.name is not null ? Marshal.PtrToStringUTF8((nint)enumEntry.name) ?? string.Empty : string.Empty;
                            enumList.Add(new WasmEnumEntry(enumName, enumEntry.value));
                        }
                        stateConversion = new WasmStateConversion(enumList);
                    }
                    else if (signalDefinition.conversion_kind == CkServiceExtensionsHost.CONVERSION_KIND_LINEAR) // Value conversion
                    {
                        linearConversion = new WasmLinearConversion(signalDefinition.factor, signalDefinition.offset);
                    }

                    var signalName = Marshal.PtrToStringUTF8((nint)signalDefinition.name) ?? string.Empty;
                    // Checked after the conversions are built, so a nameless signal is dropped
                    // with a warning while the frame and its other signals are kept.
                    if (string.IsNullOrEmpty(signalName))
                    {
                        _hostNode?.Log("Skipped signal definition, all signal definitions must provide a signal name.", Microsoft.Extensions.Logging.LogLevel.Warning);
                        continue;
                    }
                    // Signal names extend the frame's qualified name, e.g. Ext.Status.Speed, and
                    // that is the key SetFrameSignalValues stores values under.
                    var qualifiedSignalName = $"{qualifiedFrameName}.{signalName}";
                    // The optional fields count as present only when their has_ flag is exactly 1,
                    // so any other value means absent; a null multiplexor pointer gives a null
                    // Multiplexor.
                    signalDefinitions.Add(
                        new WasmSignalDefinition
                        {
                            Name = signalName,
                            QualifiedName = qualifiedSignalName,
                            Comment = Marshal.PtrToStringUTF8((nint)signalDefinition.comment) ?? string.Empty,
                            Unit = Marshal.PtrToStringUTF8((nint)signalDefinition.unit) ?? string.Empty,
                            MinValue = signalDefinition.has_min_value == 1 ? signalDefinition.min_value : null,
                            MaxValue = signalDefinition.has_max_value == 1 ? signalDefinition.max_value : null,
                            Multiplexor = Marshal.PtrToStringUTF8((nint)signalDefinition.multiplexor),
                            IsMultiplexor = signalDefinition.is_multiplexor == 1,
                            MultiplexValue = signalDefinition.has_multiplex_value
                                                == 1
                                ? signalDefinition.multiplex_value
                                : null,
                            Layout = dataLayout,
                            LinearConversion = linearConversion,
                            StateConversion = stateConversion,
                        });
                }
                // Flags compare against exactly 1, and DataLength falls back to 0 when the
                // extension gave none.
                _frameDefinitions.Add(new WasmFrameDefinition()
                {
                    Name = name,
                    QualifiedName = qualifiedFrameName,
                    Comment = Marshal.PtrToStringUTF8((nint)frameDefinition.comment) ?? string.Empty,
                    Id = frameDefinition.id,
                    IsExtendedId = frameDefinition.is_extended_id == 1,
                    IsCanFd = frameDefinition.is_can_fd == 1,
                    IsCanFdWithBRS = frameDefinition.is_can_fd_with_brs == 1,
                    DataLength = frameDefinition.has_data_length == 1 ? frameDefinition.data_length : 0,
                    Signals = signalDefinitions
                });
            }
        }
        catch (Exception ex)
        {
            // A failure partway through keeps the definitions read so far in the stored list.
            _hostNode?.Log($"Failed to get frame definitions: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
        }
        finally
        {
            if (resultHandle is not null)
            {
                CkServiceExtensionsHost.free_frame_definitions(resultHandle);
            }
        }
        return _frameDefinitions;
    }

    /// <summary>
    /// Called when a batch of frames is received. The extension may inspect and block frames at this point.
    /// The extension may also add signal values and other values to be available for use in the analysis and to be recorded to file.
    /// </summary>
    /// <param name="frames">The frames in the batch.</param>
    /// <returns>The frames sent on to the next node after this extension, i.e. possibly fewer than the incoming batch.</returns>
    public IList<Frame> OnFrames(IList<Frame> frames)
    {
        ObjectDisposedException.ThrowIf(_disposedValue, this);

        // A denied extension sees neither signal values nor frames, and the batch is passed on
        // unchanged.
        if (!EnsureEntitled(nameof(OnFrames)))
        {
            return frames;
        }

        // Collect signal values without holding any lock across the native on_signals call.
        var signalValues = new List<(int Handle, ulong TimeUs, double Value)>();
        // First pass: for every frame and every subscribed handle, the handle picks a signal
        // definition, and its value is taken when the channel matches and the frame already
        // carries a double value under that definition's qualified name.
        lock (_subscriptionSyncObject)
        {
            if (_subscribedSignalHandles != null && _signalDefinitions != null)
            {
                var signalSpan = _signalDefinitions.AsSpan();
                for (int frameIndex = 0; frameIndex < frames.Count; frameIndex++)
                {
                    var frame = frames[frameIndex];
                    for (int subIndex = 0; subIndex < _subscribedSignalHandles.Length; subIndex++)
                    {
                        int handle = _subscribedSignalHandles[subIndex];
                        // Handles outside the definitions collection, e.g. from an earlier setup,
                        // are ignored instead of throwing.
                        if (handle < 0 || handle >= signalSpan.Length)
                            continue;
                        var entry = signalSpan[handle];
                        if (entry != null
                            && entry.ChannelNumber == frame.ChannelNumber
                            && frame.DoubleSignalValues.TryGetValue(entry.Definition.QualifiedName, out var doubleValue))
                        {
                            // Values are ordered frame by frame, each stamped with its frame's
                            // time in microseconds.
                            signalValues.Add((handle, frame.TimeUs, doubleValue.Value));
                        }
                    }
                }
            }
        }

        // Signal values reach the extension before the frames of the same batch, and the
        // subscription lock is not held during that native call.
        if (signalValues.Count > 0)
        {
            OnSignalValues(signalValues);
        }

        // Determine which frames should be forwarded to this extension based on the subscription.
        var subscribedFrames = new List<Frame>(frames.Count);
        // Maps each incoming index to its position in the subscribed batch, or -1 when the
        // extension does not see that frame; e.g. frames A, B, C with only B and C subscribed give
        // -1, 0, 1.
        var subscribedIndices = new int[frames.Count];
        lock (_subscriptionSyncObject)
        {
            // Without a frames subscription the extension receives no frames and nothing can be
            // blocked.
            if (_framesSubscription == null)
            {
                return frames;
            }
            for (int i = 0; i < frames.Count; i++)
            {
                var frame = frames[i];
                if (_framesSubscription.ShouldIncludeFrame(frame))
                {
                    subscribedIndices[i] = subscribedFrames.Count;
                    subscribedFrames.Add(frame);
                }
                else
                {
                    subscribedIndices[i] = -1;
                }
            }
            // When nothing in the batch is subscribed, no on_frames call is made at all.
            if (subscribedFrames.Count == 0)
            {
                return frames;
            }
        }
        // Process all frames in a single batch call
        lock (_onFrameSyncObject)
        {
            try
            {
                // Copies the subscribed frames into an array so that each frame's position equals
                // the frame handle the callbacks receive.
                _framesInProcess = [.. subscribedFrames];
                // The pool can hand back a longer array holding old values, so only the first
                // Count entries are cleared, and only those are read below.
                _blockedFrames = ArrayPool<bool>.Shared.Rent(subscribedFrames.Count);
                Array.Clear(_blockedFrames, 0, subscribedFrames.Count);

                using var batchContainer = new ServiceFrameBatchContainer(_framesInProcess);
                var batch = batchContainer.ToServiceFrameBatch();

                // The handle lock is taken inside the frame lock; BlockFrame and the property
                // callbacks work on the two arrays set up above.
                using (_handleSyncObject.EnterScope())
                {
                    var result = CkServiceExtensionsHost.on_frames(_handle, batch);
                    if (!CheckHostResult(result, nameof(CkServiceExtensionsHost.on_frames)))
                    {
                        // On a failed call the whole incoming batch is passed on, regardless of
                        // any blocks recorded so far.
                        return frames;
                    }
                }
                // Leave out the frames blocked by BlockFrame callbacks
                var resultFrames = new List<Frame>(frames.Count);
                // Unsubscribed frames always pass, and a subscribed frame passes unless its flag
                // was set; in the example above, blocking handle 1 drops C and keeps A and B in
                // order.
                for (int i = 0; i < frames.Count; i++)
                {
                    int subscribedIndex = subscribedIndices[i];
                    if (subscribedIndex < 0 || _blockedFrames == null || !_blockedFrames[subscribedIndex])
                    {
                        resultFrames.Add(frames[i]);
                    }
                }
                return resultFrames;
            }
            finally
            {
                // Runs on every exit, returning the rented array to the pool and clearing both
                // fields, so callbacks outside a batch find no arrays and fail.
                if (_blockedFrames != null)
                {
                    ArrayPool<bool>.Shared.Return(_blockedFrames);
                    _blockedFrames = null;
                }
                _framesInProcess = null;
            }
        }
    }

    /// <summary>
    /// Called when a batch of signal values are received.
    /// The extension may inspect the signal values at this point.
    /// </summary>
    /// <param name="signalValues">The signal values in the batch.</param>
    /// <returns><see langword="true"/> if the call succeeded</returns>
    public unsafe bool OnSignalValues(IEnumerable<(int Handle, ulong TimeUs, double Value)> signalValues)
    {
        ObjectDisposedException.ThrowIf(_disposedValue, this);

        if (!EnsureEntitled(nameof(OnSignalValues)))
        {
            return false;
        }

        // Called from OnFrames after the subscription lock was released; this lock only guards the
        // native call.
        using var _ = _handleSyncObject.EnterScope();
        // The container lays the values out for native code and is disposed when this method
        // returns, after on_signals has finished.
        using var signalValueArray = new SignalValueContainerCollection(signalValues);
        var result = CkServiceExtensionsHost.on_signals(_handle, signalValueArray.SignalValuePtr, signalValueArray.Count);
        return CheckHostResult(result, nameof(CkServiceExtensionsHost.on_signals));
    }

    /// <summary>
    /// Tells the extension which channels and signals exist, rebuilding the channel map and signal
    /// definitions that later callbacks and OnFrames rely on.
    /// </summary>
    private unsafe bool SendSetupChange()
    {
        // Without a measurement manager there are no channel nodes, so the extension gets no
        // channels and both maps below are empty.
        var allChannelNodes = _measurementManager?.GetAllChannelNodes() ?? [];
        using var channelInfos = new ChannelInfoContainerCollection(allChannelNodes);
        // Nodes without a channel are left out; ToDictionary throws when two nodes share a channel
        // number, and the second map throws when two share an identifier.
        _channelNumberToIdentifier = allChannelNodes
            .Where(n => n?.Channel != null)
            .ToDictionary(
                n => n.Channel!.Number,
                n => n.Identifier);
        var sourceIdToChannelNumber = allChannelNodes
            .Where(n => n?.Channel != null)
            .ToDictionary(
                n => n.Identifier,
                n => n.Channel!.Number);
        // Definitions are requested for this node's identifier, or for an empty identifier without
        // a host node, and default to an empty set without a manager.
        var frameDefinitions = _measurementManager?.GetFrameDefinitionsLocked(_hostNode?.Identifier ?? string.Empty) ?? new FrameDefinitions();
        // Rebuilt on every start, so signal handles the extension receives are positions in this
        // new collection.
        _signalDefinitions = new SignalDefinitionCollection(frameDefinitions, sourceIdToChannelNumber);
        // The containers live until the method returns, so their pointers stay valid for the whole
        // on_setup_change call.
        using var signalInfoArray = new SignalInfoContainerCollection(_signalDefinitions.AsSpan());

        // Reserved fields are zeroed and version and size are stamped so the native side can check
        // the layout.
        var setupInfo = new CankingSetupInfo
        {
            struct_version = CkServiceExtensionsHost.CANKING_SETUPINFO_VERSION,
            struct_size = (ushort)Marshal.SizeOf<CankingSetupInfo>(),
            channels_ptr = channelInfos.ChannelInfoPtr,
            channels_count = channelInfos.Count,
            signals_ptr = signalInfoArray.SignalInfoPtr,
            signals_count = signalInfoArray.Count,
            _reserved0 = 0,
            _reserved1 = 0,
            _reserved2 = 0,
        };
        var result = CkServiceExtensionsHost.on_setup_change(_handle, setupInfo);
        return CheckHostResult(result, nameof(CkServiceExtensionsHost.on_setup_change));
    }

    /// <summary>
    /// Validates and compacts the configuration, then passes it to the extension as a
    /// zero-terminated UTF-8 string.
    /// </summary>
    private unsafe bool SendConfigChange(string config)
    {
        // Ensure config is valid JSON, an empty configuration is represented as empty string or an empty JSON object
        if (!string.IsNullOrEmpty(config))
        {
            try
            {
                // Parsing rejects malformed JSON, and reserializing the root element compacts it,
                // e.g. { "rate" : 10 } becomes {"rate":10}.
                using var document = JsonDocument.Parse(config);
                // Canonicalize to compact JSON
                config = JsonSerializer.Serialize(document.RootElement);
            }
            catch (JsonException ex)
            {
                // The JsonException is kept as the inner exception; OnStartMeasurement catches
                // this and reports it.
                throw new ArgumentException("Config must be a valid JSON string or empty.", nameof(config), ex);
            }
        }

        // Null and empty configurations both go out as an empty string followed by the terminating
        // zero.
        var configBytes = Encoding.UTF8.GetBytes((config ?? string.Empty) + "\0");
        fixed (byte* configPtr = configBytes)
        {
            var result = CkServiceExtensionsHost.on_config_change(_handle, configPtr);
            return CheckHostResult(result, nameof(CkServiceExtensionsHost.on_config_change));
        }
    }

    /// <summary>
    /// A valid signal subscription should always be present after on_setup_change + on_config_change,
    /// and will be updated whenever on_start_measurement is called and the extension has updated its subscription.
    /// </summary>
    /// <returns><see langword="true"/> if the call succeeded, otherwise <see langword="false"/>.</returns>
    private unsafe bool GetSubscription()
    {
        // Set by get_subscription to a native object that the finally block frees after its data
        // has been copied.
        void* subscriptionHandle = null;
        try
        {
            // Cleared first, so any failure below leaves no subscription and OnFrames then passes
            // batches through untouched.
            _subscribedSignalHandles = null;
            _framesSubscription = null;
            // Runs under the handle lock taken by OnStartMeasurement, not under the subscription
            // lock.
            var result = CkServiceExtensionsHost.get_subscription(_handle, &subscriptionHandle);
            if (!CheckHostResult(result, nameof(CkServiceExtensionsHost.get_subscription)))
            {
                return false;
            }

            var subscriptionDataPtr = CkServiceExtensionsHost.get_subscription_data(subscriptionHandle);
            if (subscriptionDataPtr is null)
            {
                _hostNode?.Log("Failed to get subscription data from extension.", Microsoft.Extensions.Logging.LogLevel.Error);
                _hostNode?.SetError("Failed to get subscription data from extension.");
                return false;
            }

            if (subscriptionDataPtr->signals_ptr != null && subscriptionDataPtr->signals_count > 0)
            {
                // Duplicate handles collapse into one entry; the array's order follows the set,
                // not the native list.
                var signalSet = new HashSet<int>((int)subscriptionDataPtr->signals_count);
                for (uint i = 0; i < subscriptionDataPtr->signals_count; i++)
                {
                    signalSet.Add(subscriptionDataPtr->signals_ptr[i]);
                }
                _subscribedSignalHandles = signalSet.ToArray();
            }
            else
            {
                _subscribedSignalHandles = null;
            }

            if (subscriptionDataPtr->frames_ptr != null)
            {
                // The native frames filter is copied into a managed object before the subscription
                // is freed.
                _framesSubscription = new ManagedFramesSubscription(*subscriptionDataPtr->frames_ptr);
            }
            else
            {
                _framesSubscription = null;
            }

            return true;
        }
        finally
        {
            // Free the subscription when we're done with it
            if (subscriptionHandle is not null)
            {
                CkServiceExtensionsHost.free_subscription(subscriptionHandle);
            }
        }
    }

    /// <summary>
    /// Turns a native result into a bool, reporting every failure under the given function name.
    /// </summary>
    private bool CheckHostResult(HostResult result, string functionName)
    {
        // Any result other than Success is logged and set as the node's error, including the
        // result's name.
        if (result != HostResult.Success)
        {
            _hostNode?.Log($"Extension function {functionName} failed: {result}", Microsoft.Extensions.Logging.LogLevel.Error);
            _hostNode?.SetError($"Extension function {functionName} failed: {result}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Marks one subscribed frame of the current batch as blocked so OnFrames leaves it out.
    /// </summary>
    private CallbackResult BlockFrame(int frameHandle)
    {
        // Every frame callback returns Fatal to the extension once entitlement was denied.
        if (!EnsureEntitled(nameof(BlockFrame)))
        {
            return CallbackResult.Fatal;
        }

        // The bound is the rented array's length, which can exceed the batch size; outside a batch
        // the array is null and every handle is rejected.
        if (frameHandle < 0 || frameHandle >= (_blockedFrames?.Length ?? 0))
        {
            _hostNode?.Log($"Invalid frame handle {frameHandle} in BlockFrame callback.", Microsoft.Extensions.Logging.LogLevel.Error);
            return CallbackResult.Fatal;
        }
        // Blocking the same handle twice is harmless, since the flag simply stays set.
        _blockedFrames![frameHandle] = true;
        return CallbackResult.Success;
    }

    /// <summary>
    /// Attaches a text property to a frame of the current batch, decoding both name and value as
    /// UTF-8.
    /// </summary>
    private unsafe CallbackResult SetFrameTxtProperty(int frameHandle, byte* namePtr, byte* valuePtr)
    {
        if (!EnsureEntitled(nameof(SetFrameTxtProperty)))
        {
            return CallbackResult.Fatal;
        }

        // Handles are positions in the subscribed frames of the current batch; outside a batch
        // every handle fails.
        if (frameHandle < 0 || frameHandle >= (_framesInProcess?.Length ?? 0))
        {
            _hostNode?.Log($"Invalid frame handle {frameHandle} in SetFrameTxtProperty callback.", Microsoft.Extensions.Logging.LogLevel.Error);
            return CallbackResult.Fatal;
        }
        var name = Marshal.PtrToStringUTF8((nint)namePtr);
        var value = Marshal.PtrToStringUTF8((nint)valuePtr);
        // An empty name or a null value is refused, while an empty value string is accepted.
        if (string.IsNullOrEmpty(name) || value == null)
        {
            _hostNode?.Log("Invalid property name or value in SetFrameTxtProperty callback.", Microsoft.Extensions.Logging.LogLevel.Error);
            return CallbackResult.Fatal;
        }
        // A later call with the same name overwrites the earlier value.
        _framesInProcess![frameHandle].StringProperties[name] = value;
        return CallbackResult.Success;
    }

    /// <summary>
    /// Attaches a numeric property to a frame of the current batch.
    /// </summary>
    private unsafe CallbackResult SetFrameNumProperty(int frameHandle, byte* namePtr, double value)
    {
        if (!EnsureEntitled(nameof(SetFrameNumProperty)))
        {
            return CallbackResult.Fatal;
        }

        if (frameHandle < 0 || frameHandle >= (_framesInProcess?.Length ?? 0))
        {
            _hostNode?.Log($"Invalid frame handle {frameHandle} in SetFrameNumProperty callback.", Microsoft.Extensions.Logging.LogLevel.Error);
            return CallbackResult.Fatal;
        }
        var name = Marshal.PtrToStringUTF8((nint)namePtr);
        if (string.IsNullOrEmpty(name))
        {
            _hostNode?.Log("Invalid property name in SetFrameNumProperty callback.", Microsoft.Extensions.Logging.LogLevel.Error);
            return CallbackResult.Fatal;
        }
        // Numeric properties with the same name overwrite each other, and they are stored apart
        // from text properties.
        _framesInProcess![frameHandle].DoubleProperties[name] = value;
        return CallbackResult.Success;
    }

    /// <summary>
    /// Decodes raw signal values the extension computed for a frame, using the stored frame
    /// definitions to name, qualify and convert them.
    /// </summary>
    private unsafe CallbackResult SetFrameSignalValues(int frameHandle, FrameSignalValue* valuesPtr, uint valuesCount)
    {
        if (!EnsureEntitled(nameof(SetFrameSignalValues)))
        {
            return CallbackResult.Fatal;
        }

        if (frameHandle < 0 || frameHandle >= (_framesInProcess?.Length ?? 0))
        {
            _hostNode?.Log($"Invalid frame handle {frameHandle} in SetFrameSignalValues callback.", Microsoft.Extensions.Logging.LogLevel.Error);
            return CallbackResult.Fatal;
        }
        // Checked after the handle, so a bad handle still fails even with no values; an empty call
        // changes nothing.
        if (valuesPtr is null || valuesCount == 0)
        {
            return CallbackResult.Success; // No-op
        }

        var frame = _framesInProcess![frameHandle];

        // Set signal values
        var frameDefinition = _frameDefinitions?.FirstOrDefault(fd => (uint)fd.Id == frame.Id && fd.IsExtendedId == frame.ExtendedId);
        // The lookup above takes the first definition whose ID and extended flag match the frame;
        // if none matches, nothing is set and Fatal is returned.
        if (frameDefinition is null)
        {
            // The ID is printed as eight hex digits with an x suffix for extended IDs.
            _hostNode?.Log($"No frame definition found with matching ID ({frame.Id:X8}{(frame.ExtendedId ? "x" : string.Empty)})", Microsoft.Extensions.Logging.LogLevel.Error);
            return CallbackResult.Fatal;
        }
        // The frame takes the definition's short name, set before any value is checked.
        frame.MessageName = frameDefinition.Name;
        for (long i = 0; i < valuesCount; i++)
        {
            var name = Marshal.PtrToStringUTF8((nint)valuesPtr[i].name);
            if (!string.IsNullOrEmpty(name))
            {
                // Values whose name is empty or not among the definition's signals are skipped
                // without a log.
                var signalDefinition = frameDefinition.Signals?.FirstOrDefault(sd => sd.Name == name);
                if (signalDefinition != null)
                {
                    // Keyed by qualified name, so a later value for the same signal within the
                    // call replaces an earlier one; the value is marked multiplexed when the
                    // signal names a multiplexor.
                    frame.DoubleSignalValues[signalDefinition.QualifiedName] =
                        new DoubleValue(name, signalDefinition.Unit ?? string.Empty, valuesPtr[i].value)
                        {
                            IsMultiplexed = !string.IsNullOrEmpty(signalDefinition.Multiplexor)
                        };

                    // An enum entry whose value equals the raw value exactly adds its name as a
                    // text value, e.g. raw 2 with entry (2, On) adds On; no exact match adds
                    // nothing.
                    var enumName = signalDefinition.StateConversion?.EnumDefinitions?.FirstOrDefault(v => v.Value == valuesPtr[i].value)?.Name;
                    if (!string.IsNullOrEmpty(enumName))
                    {
                        frame.StringSignalValues[signalDefinition.QualifiedName] = new StringValue(name, signalDefinition.Unit ?? string.Empty, enumName);
                    }
                    if (signalDefinition.IsMultiplexor)
                    {
                        // The cast truncates toward zero, e.g. 3.7 becomes 3.
                        frame.MuxValue = (int)valuesPtr[i].value;
                    }
                }
            }
        }

        return CallbackResult.Success;
    }

    /// <summary>
    /// Forwards an error text from the extension to the host node.
    /// </summary>
    private unsafe void SetError(byte* errorPtr)
    {
        // A null pointer is reported as Unknown error.
        var errorString = Marshal.PtrToStringUTF8((nint)errorPtr) ?? "Unknown error";
        _hostNode?.SetError(errorString);
    }

    /// <summary>
    /// Forwards a log message from the extension to the host node at a mapped level.
    /// </summary>
    private unsafe void Log(byte* messagePtr, int severity)
    {
        string messageString = Marshal.PtrToStringUTF8((nint)messagePtr) ?? "Unknown message";
        // Severity is shifted up by one onto LogLevel, so 0 becomes Debug and 3 becomes Error.
        var logLevel = (Microsoft.Extensions.Logging.LogLevel)(severity + 1);
        _hostNode?.Log(messageString, logLevel);
    }

    /// <summary>
    /// Sends one frame right away on a channel given by number, after checking the measurement
    /// context, the structure and the channel.
    /// </summary>
    private unsafe CallbackResult SendFrame(int channelNumber, ServiceFrame* frame)
    {
        if (!EnsureEntitled(nameof(SendFrame)))
        {
            return CallbackResult.Fatal;
        }

        // Without a measurement manager there is nowhere to send, so the call fails with a
        // warning.
        if (_measurementManager is null)
        {
            _hostNode?.Log($"SendFrame is not supported in this hosting context (e.g. Data Analysis) and was ignored.", Microsoft.Extensions.Logging.LogLevel.Warning);
            return CallbackResult.Fatal;
        }
        if (frame is null)
        {
            _hostNode?.Log("NULL frame received in SendFrame callback.", Microsoft.Extensions.Logging.LogLevel.Error);
            return CallbackResult.Fatal;
        }
        // Version and size must both match this build's layout before any other field of the frame
        // is read.
        if (frame->struct_version != CkServiceExtensionsHost.SERVICE_FRAME_VERSION ||
            frame->struct_size != (ushort)Marshal.SizeOf<ServiceFrame>())
        {
            _hostNode?.Log($"Invalid frame structure received in SendFrame callback. Version: {frame->struct_version}, Size: {frame->struct_size}", Microsoft.Extensions.Logging.LogLevel.Error);
            return CallbackResult.Fatal;
        }
        // Channel numbers resolve only through the map from the last setup change; before any
        // measurement start the map is null and every send fails.
        if (_channelNumberToIdentifier is null || !_channelNumberToIdentifier.TryGetValue(channelNumber, out var channelIdentifier))
        {
            _hostNode?.Log($"Channel number {channelNumber} not found in SendFrame callback.", Microsoft.Extensions.Logging.LogLevel.Error);
            return CallbackResult.Fatal;
        }

        try
        {
            // Copy frame data to a managed array
            var dataLength = Math.Min((int)frame->data_len, (int)frame->data_cap);
            // The length is capped at the buffer capacity, e.g. data_len 12 with data_cap 8 copies
            // 8 bytes; a null data pointer leaves the array as zeros.
            var data = new byte[dataLength];
            if (frame->data_ptr is not null && dataLength > 0)
            {
                Marshal.Copy((nint)frame->data_ptr, data, 0, dataLength);
            }

            // Send frame
            return SendFrameData(channelIdentifier, (FrameProtocol)frame->protocol, (int)frame->id, data, dataLength, frame->flags)
                ? CallbackResult.Success
                : CallbackResult.Fatal;
        }
        catch (Exception ex)
        {
            _hostNode?.Log($"Exception in SendFrame callback: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
            return CallbackResult.Fatal;
        }
    }

    /// <summary>
    /// Copies a list of frames and hands them to the measurement manager as one timed transmission
    /// on a channel given by number.
    /// </summary>
    private unsafe CallbackResult QueueOutFrames(int channelNumber, ServiceFrame* framesPtr, uint framesCount, uint separationTimeMs, uint firstFrameTimeMs)
    {
        if (!EnsureEntitled(nameof(QueueOutFrames)))
        {
            return CallbackResult.Fatal;
        }

        if (_measurementManager is null)
        {
            _hostNode?.Log($"QueueOutFrames is not supported in this hosting context (e.g. Data Analysis) and was ignored.", Microsoft.Extensions.Logging.LogLevel.Warning);
            return CallbackResult.Fatal;
        }
        // An empty list succeeds without registering anything, and is checked before the channel
        // lookup.
        if (framesPtr is null || framesCount == 0)
        {
            return CallbackResult.Success; // No-op
        }
        if (_channelNumberToIdentifier is null || !_channelNumberToIdentifier.TryGetValue(channelNumber, out var channelIdentifier))
        {
            _hostNode?.Log($"Channel number {channelNumber} not found in QueueOutFrames callback.", Microsoft.Extensions.Logging.LogLevel.Error);
            return CallbackResult.Fatal;
        }

        try
        {
            // Copy frames to managed array data since they may be freed once the callback returns
            var queuedFrames = new (FrameProtocol Protocol, int Id, byte[] Data, uint Flags)[(int)framesCount];
            for (int i = 0; i < framesCount; i++)
            {
                var frame = framesPtr[i];
                // Each frame's length is capped at its buffer capacity, as in SendFrame.
                var dataLength = Math.Min((int)frame.data_len, (int)frame.data_cap);
                var data = new byte[dataLength];
                if (frame.data_ptr is not null && dataLength > 0)
                {
                    Marshal.Copy((nint)frame.data_ptr, data, 0, dataLength);
                }
                queuedFrames[i] = ((FrameProtocol)frame.protocol, (int)frame.id, data, frame.flags);
            }

            // Registration receives the frame count and both timing values; when each index is
            // sent is decided by the returned transmission.
            var queuedTransmission = _measurementManager.RegisterQueuedTransmission(channelIdentifier, queuedFrames.Length, firstFrameTimeMs, separationTimeMs);
            using (_queuedTransmissionsLock.EnterScope())
            {
                // Pruning on each request keeps finished transmissions from piling up in the list
                // until dispose.
                _queuedTransmissions.RemoveAll(transmission => transmission.Finished);
                _queuedTransmissions.Add(queuedTransmission);
            }

            // Each call sends the frame at the given index from the managed copy; a failed send is
            // only logged, and the callback returns true either way.
            queuedTransmission.Start(index =>
            {
                var (protocol, id, data, flags) = queuedFrames[index];
                if (!SendFrameData(channelIdentifier, protocol, id, data, data.Length, flags))
                {
                    _hostNode?.Log($"Failed to send queued frame {id} on channel {channelIdentifier}.", Microsoft.Extensions.Logging.LogLevel.Error);
                }
                return true;
            });

            // Success means the frames were queued, not that any of them was sent.
            return CallbackResult.Success;
        }
        catch (Exception ex)
        {
            _hostNode?.Log($"Exception in QueueOutFrames callback: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Error);
            return CallbackResult.Fatal;
        }
    }

    /// <summary>
    /// Called when the extension asks whether it is entitled to run, i.e. licensed the version it was loaded
    /// from at the distribution tier of the service. Receives the EAN, the version and the distribution tier
    /// the extension was loaded from.
    /// The host checks whether an unexpired entitlement grant has already been acquired via <see cref="AcquireEntitlement"/>.
    /// </summary>
    /// <returns>Success if the extension is entitled to run, otherwise a fatal error.</returns>
    private unsafe CallbackResult IsEntitled(byte* eanPtr, byte* versionPtr, byte* distributionTierPtr)
    {
        var ean = Marshal.PtrToStringUTF8((nint)eanPtr);
        var version = Marshal.PtrToStringUTF8((nint)versionPtr);
        var distributionTier = Marshal.PtrToStringUTF8((nint)distributionTierPtr);
        // A missing or blank part denies entitlement outright, which also blocks the entry points
        // until a later success.
        if (string.IsNullOrWhiteSpace(ean) || string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(distributionTier))
        {
            _hostNode?.Log("IsEntitled called with an empty EAN, version, or distribution tier.", Microsoft.Extensions.Logging.LogLevel.Error);
            DenyEntitlement();
            return CallbackResult.Fatal;
        }

        using (_entitlementSyncObject.EnterScope())
        {
            // Grants are keyed by all three parts, so a grant for one version or tier does not
            // cover another.
            var key = $"{ean}:{version}:{distributionTier}";
            // A grant counts only while its expiry lies after the current UTC time; an expired
            // grant stays stored but no longer passes.
            if (_entitlementGrants.TryGetValue(key, out var expires) && expires > DateTime.UtcNow)
            {
                // A valid grant clears an earlier denial, so the blocked entry points and
                // callbacks run again.
                _entitlementDenied = false;
                return CallbackResult.Success;
            }
        }

        _hostNode?.Log($"No active entitlement grant for EAN '{ean}' (Version: {version}, Distribution Tier: {distributionTier}).", Microsoft.Extensions.Logging.LogLevel.Warning);
        DenyEntitlement();
        return CallbackResult.Fatal;
    }

    /// <summary>
    /// Called when the extension wants to acquire entitlement to run. Receives the EAN, the version and
    /// the distribution tier the extension was loaded from. The host decides whether to grant or deny it and stores the result.
    /// </summary>
    /// <returns>Success if entitlement was acquired (or was already held), otherwise a fatal error.</returns>
    private unsafe CallbackResult AcquireEntitlement(byte* eanPtr, byte* versionPtr, byte* distributionTierPtr)
    {
        var ean = Marshal.PtrToStringUTF8((nint)eanPtr);
        var version = Marshal.PtrToStringUTF8((nint)versionPtr);
        var distributionTier = Marshal.PtrToStringUTF8((nint)distributionTierPtr);
        if (string.IsNullOrWhiteSpace(ean) || string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(distributionTier))
        {
            _hostNode?.Log("AcquireEntitlement called with an empty EAN, version, or distribution tier.", Microsoft.Extensions.Logging.LogLevel.Error);
            DenyEntitlement();
            return CallbackResult.Fatal;
        }

        // The decision uses the installed extension information and the first license file with
        // the same EAN and version; either may be null.
        var extensionInformation = _hostNode?.GetInstalledExtensionInformationWithEan(ean, version);
        var licenseFile = LicensingClient.LicenseClient.GetAllLicenseFiles().FirstOrDefault(l => l.ProductEan == ean && l.ProductVersion == version);
        // The evaluation is done against the current UTC time.
        var entitlementResponse = AppService.EvaluateEntitlement(distributionTier, extensionInformation, licenseFile, DateTime.UtcNow);
        var key = $"{ean}:{version}:{distributionTier}";
        if (!entitlementResponse.Granted)
        {
            _hostNode?.Log($"Entitlement denied for EAN '{ean} (Version: {version}, Distribution Tier: {distributionTier})': {entitlementResponse.Reason}", Microsoft.Extensions.Logging.LogLevel.Warning);
            using (_entitlementSyncObject.EnterScope())
            {
                _entitlementGrants.Remove(key); // Revoke any stale grant for this EAN.
            }
            DenyEntitlement();
            return CallbackResult.Fatal;
        }

        // RoundtripKind keeps the kind encoded in the string, so a value ending in Z parses as
        // UTC, matching the UtcNow comparison in IsEntitled.
        var expires = DateTime.Parse(entitlementResponse.Expires, null, System.Globalization.DateTimeStyles.RoundtripKind);
        using (_entitlementSyncObject.EnterScope())
        {
            // Replaces any earlier grant under the same key and clears a previous denial in the
            // same locked step.
            _entitlementGrants[key] = expires;
            _entitlementDenied = false;
        }
        return CallbackResult.Success;
    }

    /// <summary>
    /// Sets the denial flag that EnsureEntitled checks.
    /// </summary>
    private void DenyEntitlement()
    {
        using (_entitlementSyncObject.EnterScope())
        {
            // The flag stays set until a later IsEntitled or AcquireEntitlement call succeeds.
            _entitlementDenied = true;
        }
    }

    /// <summary>
    /// Blocks the calling callback if the extension has been denied entitlement.
    /// </summary>
    /// <returns><see langword="true"/> if the extension is entitled to run and the callback may proceed.</returns>
    private bool EnsureEntitled(string callbackName)
    {
        using (_entitlementSyncObject.EnterScope())
        {
            // Only the flag is read here; grant expiry is checked only when the extension calls
            // IsEntitled.
            if (!_entitlementDenied)
            {
                return true;
            }
        }

        // Every blocked call logs and sets the node's error again.
        _hostNode?.Log($"{callbackName} blocked: extension entitlement was denied or has expired.", Microsoft.Extensions.Logging.LogLevel.Error);
        _hostNode?.SetError($"Extension '{Name}' does not hold a valid license entitlement.");
        return false;
    }

    /// <summary>
    /// Routes a copied frame to the matching send method by protocol and, for LIN, by flag bits.
    /// </summary>
    private bool SendFrameData(string channelIdentifier, FrameProtocol protocol, int id, byte[] data, int dataLength, uint flags)
    {
        switch (protocol)
        {
            // CAN FD and SAE frames both take the CAN path, with the flag bits passed on as CAN
            // frame flags.
            case FrameProtocol.Canfd:
            case FrameProtocol.Sae:
                SendCan(channelIdentifier, id, data, dataLength, (int)flags);
                break;
            case FrameProtocol.Lin:
                // LIN flags are tested in a fixed order, wakeup, no-data request, update, then
                // clear, and the first set one wins; e.g. both no-data and update send a request,
                // and no flag sends a plain frame.
                if ((flags & CkServiceExtensionsHost.LIN_WAKEUP_FRAME) != 0)
                {
                    // A wakeup uses only the channel; the frame's id and data are not used.
                    SendLinWakeup(channelIdentifier);
                }
                else if ((flags & CkServiceExtensionsHost.LIN_NODATA) != 0)
                {
                    SendLinRequest(channelIdentifier, id);
                }
                else if ((flags & CkServiceExtensionsHost.LIN_UPDATE_FRAME) != 0)
                {
                    SendLinUpdate(channelIdentifier, id, data, dataLength);
                }
                else if ((flags & CkServiceExtensionsHost.LIN_CLEAR_FRAME) != 0)
                {
                    SendLinClear(channelIdentifier, id);
                }
                else
                {
                    SendLin(channelIdentifier, id, data, dataLength);
                }
                break;
            // None and any unlisted protocol fail; the listed cases return true once the message
            // is handed to the manager.
            case FrameProtocol.None:
            default:
                _hostNode?.Log($"Unknown or unsupported protocol {protocol} in SendFrameData.", Microsoft.Extensions.Logging.LogLevel.Error);
                return false;
        }
        return true;
    }

    /// <summary>
    /// Builds a CAN write frame with the given data bytes and converted flags and sends it through
    /// the measurement manager.
    /// </summary>
    private void SendCan(string channel, int id, byte[] data, int dataLength, int flags)
    {
        var message = new WriteFrame
        {
            Id = id
        };

        // Only the first dataLength bytes of the array are sent.
        for (int i = 0; i < dataLength; i++)
        {
            message.Data.Add(data[i]);
        }

        // The raw flag bits are read as SDK CAN frame flags.
        var canFlags = (Kvaser.Sdk.Can.CanFrameFlags)flags;
        message.CanFrameFlags = new Kvaser.CanKing.Protos.Frame.CanFrameFlags();

        // Every nonzero defined flag whose bits are set is added, cast by numeric value to the
        // protocol flag enum; bits with no defined flag are dropped.
        foreach (var flag in Enum.GetValues<Kvaser.Sdk.Can.CanFrameFlags>().Where(f => f != default))
        {
            if (canFlags.HasFlag(flag))
            {
                message.CanFrameFlags.Flags.Add((CanFrameFlag)flag);
            }
        }

        // Does nothing when there is no measurement manager.
        _measurementManager?.SendMessage(channel, message);
    }

    /// <summary>
    /// Builds a plain LIN write frame with the given id and data and sends it through the
    /// measurement manager.
    /// </summary>
    private void SendLin(string channel, int id, byte[] data, int dataLength)
    {
        var message = new WriteFrame
        {
            Id = id
        };

        for (int i = 0; i < dataLength; i++)
        {
            message.Data.Add(data[i]);
        }

        // LIN frames go out with an empty flag set.
        message.LinFrameFlags = new LinFrameFlags();

        _measurementManager?.SendMessage(channel, message);
    }

    /// <summary>
    /// Sends a LIN wakeup on the channel through the measurement manager.
    /// </summary>
    private void SendLinWakeup(string channel)
    {
        _measurementManager?.SendLinWakeupFrame(channel, 0, 0);
    }

    /// <summary>
    /// Asks the measurement manager to request the LIN frame with this id.
    /// </summary>
    private void SendLinRequest(string channel, int id)
    {
        _measurementManager?.RequestLinMessage(channel, id);
    }

    /// <summary>
    /// Builds a LIN frame with new data for the id and passes it to the manager's update call
    /// instead of SendMessage.
    /// </summary>
    private void SendLinUpdate(string channel, int id, byte[] data, int dataLength)
    {
        var message = new WriteFrame
        {
            Id = id
        };

        for (int i = 0; i < dataLength; i++)
        {
            message.Data.Add(data[i]);
        }

        message.LinFrameFlags = new LinFrameFlags();

        _measurementManager?.UpdateLinMessage(channel, message);
    }

    /// <summary>
    /// Asks the measurement manager to clear the LIN frame with this id.
    /// </summary>
    private void SendLinClear(string channel, int id)
    {
        _measurementManager?.ClearLinMessage(channel, id);
    }

    /// <summary>
    /// Releases everything tied to this instance once; later calls return at the first check.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                // Dispose managed objects
                _disposalCts.Cancel();
                // Cancelled before being disposed, so anything observing the token sees
                // cancellation.
                _disposalCts.Dispose();

                // Queued transmissions are stopped before the native instance is destroyed.
                using (_queuedTransmissionsLock.EnterScope())
                {
                    foreach (var transmission in _queuedTransmissions)
                    {
                        transmission.Stop();
                    }
                    _queuedTransmissions.Clear();
                }

                // Destroy comes before the callback handles are freed, so the function pointers
                // held by the native side stay backed while it shuts down.
                if (_handle >= 0)
                {
                    CkServiceExtensionsHost.destroy(_handle);
                    _handle = -1;
                }

                // Free the GC handles
                if (_errorSetterHandle.IsAllocated) _errorSetterHandle.Free();
                // The IsAllocated checks skip any handle that was never allocated.
                if (_loggerHandle.IsAllocated) _loggerHandle.Free();
                if (_blockFrameHandle.IsAllocated) _blockFrameHandle.Free();
                if (_frameSenderHandle.IsAllocated) _frameSenderHandle.Free();
                if (_setFrameTxtPropertyHandle.IsAllocated) _setFrameTxtPropertyHandle.Free();
                if (_setFrameNumPropertyHandle.IsAllocated) _setFrameNumPropertyHandle.Free();
                if (_setFrameSignalValuesHandle.IsAllocated) _setFrameSignalValuesHandle.Free();
                if (_queueOutFramesHandle.IsAllocated) _queueOutFramesHandle.Free();
                if (_aquireEntitlementHandle.IsAllocated) _aquireEntitlementHandle.Free();
                if (_isEntitledHandle.IsAllocated) _isEntitledHandle.Free();

                if (_deleteDataFolderOnDispose)
                {
                    try
                    {
                        // Deletes the folder and everything the component wrote into it.
                        if (Directory.Exists(_wasmDataFolder))
                        {
                            Directory.Delete(_wasmDataFolder, true);
                        }
                    }
                    catch (Exception)
                    {
                        // Best effort: the component may still hold open files (e.g. log files),
                        // a leaked temporary folder is preferable to a failure on dispose.
                    }
                }
            }

            // Marked disposed even when called without disposing, so a second call does nothing.
            _disposedValue = true;
        }
    }

    /// <summary>
    /// Repeated calls do nothing after the first one.
    /// </summary>
    public void Dispose()
    {
        // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
