/*
 * Runs a WebAssembly extension, loaded through ExtensionService by the extension name in the
 * node's settings, as a data-processor node. Each received, transmitted and error frame goes to
 * the extension, which can drop it by returning false; when no extension is loaded, frames pass
 * through unchanged. The node passes itself to the extension service, and its public SetError, Log
 * and AddFrame let a holder of that reference report errors, write log entries and inject frames.
 * Install and uninstall events load the extension once it becomes available and release it once it
 * is removed, with problems shown through Errors. Each time an extension is loaded, the stored
 * JSON configuration is merged onto the extension's default configuration.
 */
using CanKingService.Data;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Extensions;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CanKingService.DataFlows.DataProcessors;

public sealed class ExtensionNode : DataProcessorNode
{
    private readonly ILogger<ExtensionNode> _logger;
    private readonly ExtensionService _extensionService;
    private readonly ITimestampService _timestampService;
    private WasmExtension? _wasmExtension = null;
    private ExtensionInformation? _extensionInformation = null;

    public ExtensionNode(
        ILoggerFactory loggerFactory,
        MeasurementManager measurementManager,
        ExtensionService extensionService,
        ITimestampService timestampService,
        DataProcessorNodeProperties nodeProperties)
        : base(loggerFactory, measurementManager, nodeProperties)
    {
        // Any failure disposes the node before rethrowing, which unsubscribes the events and
        // releases a loaded extension so a half-built node is not left attached to the extension
        // service.
        try
        {
            if (nodeProperties.SettingsCase != DataProcessorNodeProperties.SettingsOneofCase.ExtensionSettings)
            {
                throw measurementManager.CommandExceptionsService.InvalidSettings();
            }
            
            _logger = loggerFactory.CreateLogger<ExtensionNode>();
            _timestampService = timestampService;
            _extensionService = extensionService;

            // A missing extension is not an exception here: the node is still built, with Errors
            // set, and loads the extension later when an install event arrives.
            CreateWasmExtension(disposeCurrent: true);

            _extensionService.ExtensionInstalled += ExtensionService_ExtensionInstalled;
            _extensionService.ExtensionUninstalled += ExtensionService_ExtensionUninstalled;

            UpdateDescription();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public ServiceExtensionSettings ExtensionSettings => DataProcessorNodeProperties.ExtensionSettings;

    public override DataProcessorNodeProperties DataProcessorNodeProperties 
    {
        get
        {
            return base.DataProcessorNodeProperties;
        }
        set
        {
            // A new value must keep the extension settings case and this node's own identifier.
            if (value.SettingsCase != DataProcessorNodeProperties.SettingsOneofCase.ExtensionSettings ||
                value.BaseNode.Identifier != Identifier)
            {
                throw MeasurementManager.CommandExceptionsService.InvalidSettings();
            }

            if (!object.Equals(DataProcessorNodeProperties, value))
            {
                var oldSettings = base.DataProcessorNodeProperties;

                base.DataProcessorNodeProperties = value;

                // Only a change of extension name reloads the extension; a configuration change
                // keeps the current instance and reaches it at the next PreStart.
                if (oldSettings.ExtensionSettings.ExtensionName != value.ExtensionSettings.ExtensionName)
                {
                    CreateWasmExtension(disposeCurrent: true);
                }

                // If the new extension cannot be loaded, the old properties are restored and the
                // old extension is loaded again before the error is thrown, so the node stays as
                // it was.
                if (!ValidateConfigurationInternal())
                {
                    base.DataProcessorNodeProperties = oldSettings;
                    CreateWasmExtension(disposeCurrent: true);
                    throw MeasurementManager.CommandExceptionsService.InvalidSettings();
                }

                UpdateDescription();
            };
        }
    }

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
        // The write is not awaited; exceptions from it are logged rather than returned to the
        // caller.
        _dataSink.WriteToSubscribersAsync(frame, default).LogUnhandledExceptions(_logger);
    }

    public override bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<ITargetNode> targets)
    {
        if (ValidateConfigurationInternal())
        {
            // Only this public path clears Errors on success; the internal check just reports
            // whether an extension is loaded.
            Errors = string.Empty;
            return true;
        }
        else
        {
            return false;
        }
    }

    private bool ValidateConfigurationInternal()
    {
        if (_wasmExtension == null)
        {
            Errors = (string)MeasurementManager.StringsService["CouldNotLoadExtension", ExtensionSettings.ExtensionName];
            return false;
        }

        return true;
    }

    public override void PreStart()
    {
        base.PreStart();
        // The merged configuration JSON is handed to the extension at each measurement start.
        _wasmExtension?.OnStartMeasurement(ExtensionSettings.Configuration);
    }

    public override void PostStop()
    {
        base.PostStop();
        _wasmExtension?.OnStopMeasurement();
    }

    public override Frame? OnRxMessage(Frame message)
    {
        // Comparing the nullable result with false treats a missing extension (null) as
        // pass-through; only an explicit false drops the frame.
        if (_wasmExtension?.OnRxFrame(message) == false)
        {
            return null;
        }

        return message;
    }

    public override Frame? OnTxMessage(Frame message)
    {
        if (_wasmExtension?.OnTxFrame(message) == false)
        {
            return null;
        }

        return message;
    }

    public override Frame? OnErrorMessage(Frame message)
    {
        if (_wasmExtension?.OnErrorFrame(message) == false)
        {
            return null;
        }

        return message;
    }

    public override void UpdateDescription()
    {
        if (_extensionInformation is not null)
        {
            // For example, a display name of "Filter" with version "1.2" gives "Filter v1.2".
            Description =
            [
                _extensionInformation.DisplayName + " v" + _extensionInformation.Version
            ];
        }
        else
        {
            Description =
            [
                ExtensionSettings.ExtensionName
            ];
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        // The service can still be null when the constructor failed before assigning it.
        if (_extensionService is not null)
        {
            _extensionService.ExtensionInstalled -= ExtensionService_ExtensionInstalled;
            _extensionService.ExtensionUninstalled -= ExtensionService_ExtensionUninstalled;
        }
        _wasmExtension?.Dispose();
        _wasmExtension = null;
        _extensionInformation = null;
    }

    private void ExtensionService_ExtensionUninstalled(object? sender, EventArgs e)
    {
        // Reacts only when this node's own extension is no longer listed among the installed
        // extensions; other uninstalls are ignored.
        if (_wasmExtension is not null && !_extensionService.GetInstalledExtensions().Contains(ExtensionSettings.ExtensionName))
        {
            _wasmExtension.Dispose();
            _wasmExtension = null;
            _extensionInformation = null;
            Errors = (string)MeasurementManager.StringsService["CouldNotLoadExtension", ExtensionSettings.ExtensionName];
        }
    }

    private void ExtensionService_ExtensionInstalled(object? sender, EventArgs e)
    {
        // Passing false keeps an extension that is already loaded, so an install event only fills
        // a missing one.
        CreateWasmExtension(disposeCurrent: false);
    }

    private void CreateWasmExtension(bool disposeCurrent)
    {
        if (disposeCurrent == false && _wasmExtension is not null)
        {
            return;
        }

        if (_wasmExtension is not null)
        {
            _wasmExtension.Dispose();
            _wasmExtension = null;
            _extensionInformation = null;
        }

        Errors = string.Empty;

        _wasmExtension = _extensionService.CreateWasmExtension(
            ExtensionSettings.ExtensionName,
            MeasurementManager,
            this);

        if (_wasmExtension == null)
        {
            Errors = (string)MeasurementManager.StringsService["CouldNotLoadExtension", ExtensionSettings.ExtensionName];
            return;
        }

        _extensionInformation = _wasmExtension.ExtensionInformation;

        try
        {
            // A JSON null literal gives an empty object, so the merge still runs.
            var defaultSettings = JsonNode.Parse(_extensionInformation.DefaultConfig, nodeOptions: null, documentOptions: default)?.AsObject() ?? [];
            var loadedSettings = JsonNode.Parse(ExtensionSettings.Configuration, nodeOptions: null, documentOptions: default)?.AsObject() ?? [];

            MergeSettings(defaultSettings, loadedSettings);
            // The merged result replaces the stored configuration, so keys the extension no longer
            // defines are dropped.
            ExtensionSettings.Configuration = defaultSettings.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
        catch (JsonException ex)
        {
            _logger.LogError(AppLogEvents.Error, ex, "Exception thrown while parsing configuration: {message}", ex.Message);
            ExtensionSettings.Configuration = _extensionInformation.DefaultConfig;
        }
    }

    /// <summary>
    /// Merges two JSON objects (configuration/settings might be nested) into the target object,
    /// copying source values only for keys the target already contains; other source keys are ignored.
    /// </summary>
    private static void MergeSettings(JsonObject target, JsonObject source)
    {
        foreach (var sourceNode in source)
        {
            // Nested objects on both sides are merged key by key rather than replaced whole, so
            // defaults for keys missing from the stored object survive.
            if (sourceNode.Value is JsonObject sourceChild &&
                target.TryGetPropertyValue(sourceNode.Key, out var targetNode) &&
                targetNode is JsonObject targetChild)
            {
                MergeSettings(targetChild, sourceChild);
                continue;
            }

            // A source object whose target counterpart is not an object is skipped. For example,
            // target {"a":1,"b":{"c":2,"d":3}} with source {"a":5,"b":{"c":9},"x":7} becomes
            // {"a":5,"b":{"c":9,"d":3}}.
            if (sourceNode.Value is not JsonObject && target.ContainsKey(sourceNode.Key))
            {
                // The value is cloned because a JSON node can belong to only one parent.
                target[sourceNode.Key] = sourceNode.Value?.DeepClone();
            }
        }
    }
}
