/*
 * Runs a WebAssembly extension as a data-flow target node. The extension is chosen by name from
 * the node's settings, and it can call back into this node to emit frames, set errors, log
 * messages and run commands. The extension is loaded in the constructor and again whenever the
 * properties setter changes the extension name. It is dropped when uninstalled and reloaded on a
 * later install event. Each load merges the extension's default JSON configuration with the stored
 * configuration and writes the result back into the settings. A failed load or an uninstall leaves
 * a localized message in Errors.
 */
using CanKingService.Data;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.Extensions;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.ServiceExtensionsHost;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CanKingService.DataFlows.Targets
{
	public sealed class TargetExtensionNode : TargetNode, IExtensionNode
	{
		#region Fields/properties

		private readonly ILogger<TargetExtensionNode> _logger;
		private readonly ExtensionService _extensionService;
		private readonly ITimestampService _timestampService;

		private WasmExtension? _wasmExtension;
		private ExtensionInformation? _extensionInformation;

		public ServiceExtensionSettings ExtensionSettings => TargetNodeProperties.ExtensionSettings;

		public override TargetNodeProperties TargetNodeProperties
		{
			get => base.TargetNodeProperties;
			set
			{
				// Only extension settings carrying this node's own identifier are accepted;
				// anything else throws before any state changes.
				if (value.SettingsCase == TargetNodeProperties.SettingsOneofCase.ExtensionSettings && value.BaseNode.Identifier == Identifier)
				{
					// Equal properties return early, so re-sending unchanged settings does not
					// reload the extension.
					if (!Equals(TargetNodeProperties, value))
					{
						var oldValue = base.TargetNodeProperties;
						base.TargetNodeProperties = value;

						// The extension is reloaded only when the name changes; a
						// configuration-only change keeps the running instance. ExtensionSettings
						// already reads the new value here.
						if (oldValue.ExtensionSettings.ExtensionName != value.ExtensionSettings.ExtensionName)
							CreateWasmExtension(true);

						// If the new extension could not be loaded, the old properties are
						// restored and the old extension reloaded, so the node is back in its
						// previous state before the exception propagates.
						if (!ValidateConfigurationInternal())
						{
							base.TargetNodeProperties = oldValue;
							CreateWasmExtension(true);
							throw MeasurementManager.CommandExceptionsService.InvalidSettings();
						}

						UpdateDescription();
					}
				}
				else
					throw MeasurementManager.CommandExceptionsService.InvalidSettings();
			}
		}

		[AllowNull]
		public override IDictionary<string, string[]> FramePropertyNames
		{
			get
			{
				if (_wasmExtension == null)
					return new Dictionary<string, string[]>();

				// Materialized once so that the emptiness check and the returned dictionary use
				// the same sequence.
				var frameProperties = _wasmExtension.GetFramePropertyNames().ToArray();

				if (frameProperties.Length == 0)
					return new Dictionary<string, string[]>();

				// Holds a single entry keyed by the extension's display name.
				return new Dictionary<string, string[]>()
				{
					{ _wasmExtension.DisplayName, frameProperties },
				};
			}
		}

		#endregion

		#region Constructors

		public TargetExtensionNode(ILoggerFactory loggerFactory, MeasurementManager measurementManager, ExtensionService extensionService, ITimestampService timestampService,
			TargetNodeProperties nodeProperties) : base(loggerFactory, measurementManager, nodeProperties)
		{
			// On any failure, Dispose unsubscribes the events and frees a partly created
			// extension. Dispose checks _extensionService for null because it may not be assigned
			// yet.
			try
			{
				if (nodeProperties.SettingsCase != TargetNodeProperties.SettingsOneofCase.ExtensionSettings)
					throw measurementManager.CommandExceptionsService.InvalidSettings();

				_logger = loggerFactory.CreateLogger<TargetExtensionNode>();
				_timestampService = timestampService;
				_extensionService = extensionService;

				// Must run after _extensionService is assigned, because the load goes through that
				// service.
				CreateWasmExtension(true);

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

		#endregion

		#region Public methods

		public ExtensionInformation? GetInstalledExtensionInformationWithEan(string ean, string version)
		{
			return _extensionService.GetExtensionInformationWithEan(ean, version);
		}

		/// <summary>
		/// Returns false with a localized load-failure message when no extension is loaded;
		/// otherwise it passes the extension's own result through.
		/// </summary>
		public (bool, string) RunCommand(string commandId, string commandArgs)
		{
			if (_wasmExtension == null)
				return (false, MeasurementManager.StringsService["CouldNotLoadExtension", ExtensionSettings.ExtensionName]);

			return _wasmExtension.OnCommand(commandId, commandArgs);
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
			// The write is not awaited; exceptions from it are logged instead of reaching the
			// caller.
			_dataSink.WriteToSubscribersAsync([frame]).LogUnhandledExceptions(_logger);
		}

		/// <summary>
		/// Errors is cleared only on success; on failure it keeps the message set by
		/// ValidateConfigurationInternal. The sources, processors and targets lists are not
		/// consulted.
		/// </summary>
		public override bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources, IReadOnlyList<IDataProcessorNode> dataProcessors, IReadOnlyList<ITargetNode> targets)
		{
			if (ValidateConfigurationInternal())
			{
				Errors = string.Empty;
				return true;
			}

			return false;
		}

		#endregion

		#region Private methods

		/// <summary>
		/// The configuration counts as valid exactly when an extension instance is loaded.
		/// </summary>
		private bool ValidateConfigurationInternal()
		{
			if (_wasmExtension == null)
			{
				Errors = MeasurementManager.StringsService["CouldNotLoadExtension", ExtensionSettings.ExtensionName];
				return false;
			}

			return true;
		}

		public override void PreStart()
		{
			base.PreStart();

			// The extension receives the merged configuration produced by CreateWasmExtension.
			_wasmExtension?.OnStartMeasurement(ExtensionSettings.Configuration);
		}

		public override void PostStop()
		{
			base.PostStop();

			_wasmExtension?.OnStopMeasurement();
		}

		public override IList<Frame> OnFrames(IList<Frame> frames)
		{
			if (_wasmExtension != null)
			{
				// A null result from the extension, or having no extension loaded, passes the
				// incoming frames through unchanged.
				var extensionFrames = _wasmExtension.OnFrames(frames);

				if (extensionFrames != null)
					return extensionFrames;
			}

			return frames;
		}

		public override void UpdateDescription()
		{
			// For example, a loaded extension shows "DisplayName v1.2", while an unloaded one
			// shows only the configured extension name.
			if (_extensionInformation != null)
			{
				Description = [
					$"{_extensionInformation.DisplayName} v{_extensionInformation.Version}",
				];
			}
			else
			{
				Description = [
					ExtensionSettings.ExtensionName,
				];
			}
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			if (_extensionService != null)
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
			// The event carries no extension name, so the node checks whether its own extension is
			// still installed and drops it only if not.
			if (_wasmExtension != null && !_extensionService.GetInstalledExtensions().Contains(ExtensionSettings.ExtensionName))
			{
				_wasmExtension.Dispose();
				_wasmExtension = null;
				_extensionInformation = null;
				Errors = MeasurementManager.StringsService["CouldNotLoadExtension", ExtensionSettings.ExtensionName];
			}
		}

		private void ExtensionService_ExtensionInstalled(object? sender, EventArgs e)
		{
			// Passing false keeps an already loaded extension; only a missing one is retried.
			CreateWasmExtension(false);
		}

		private void CreateWasmExtension(bool disposeCurrent)
		{
			if (!disposeCurrent && _wasmExtension != null)
				return;

			if (_wasmExtension != null)
			{
				_wasmExtension.Dispose();
				_wasmExtension = null;
				_extensionInformation = null;
			}

			// Cleared before loading so that an earlier failure message does not outlive a
			// successful load.
			Errors = string.Empty;

			_wasmExtension = _extensionService.CreateWasmExtension(ExtensionSettings.ExtensionName, ExtensionType.Node, MeasurementManager, this);

			if (_wasmExtension == null)
			{
				Errors = MeasurementManager.StringsService["CouldNotLoadExtension", ExtensionSettings.ExtensionName];
				return;
			}

			_extensionInformation = _wasmExtension.ExtensionInformation;

			// Merge the configuration from the extension with the one from the settings.
			try
			{
				// A JSON null literal in either source falls back to an empty object.
				var extensionConfig = JsonNode.Parse(_extensionInformation.Data)?.AsObject() ?? new JsonObject();
				var settingsConfig = JsonNode.Parse(ExtensionSettings.Configuration)?.AsObject() ?? new JsonObject();

				MergeSettings(extensionConfig, settingsConfig);

				// The merged result is written back into the settings, so the stored configuration
				// takes the extension's keys while keeping the user's values for them.
				ExtensionSettings.Configuration = extensionConfig.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
			}
			catch (JsonException ex)
			{
				// A parse failure discards the stored values and falls back to the extension's own
				// defaults.
				_logger.LogError(AppLogEvents.Error, ex, "Exception thrown while parsing configuration: {message}", ex.Message);
				ExtensionSettings.Configuration = _extensionInformation.Data;
			}
		}

		/// <summary>
		/// Copies source values into target only for keys that target already has, and merges
		/// nested objects recursively. Source-only keys are dropped, and a source object whose
		/// target counterpart is not an object is ignored. Example: target
		/// {"a":1,"b":{"c":2,"d":3}} with source {"a":5,"b":{"c":9},"x":7} gives
		/// {"a":5,"b":{"c":9,"d":3}}.
		/// </summary>
		private static void MergeSettings(JsonObject target, JsonObject source)
		{
			foreach (var sourceChild in source)
			{
				if (sourceChild.Value is JsonObject sourceValue && target.TryGetPropertyValue(sourceChild.Key, out var targetValue) && targetValue is JsonObject targetChild)
				{
					MergeSettings(targetChild, sourceValue);
				}
				else if (sourceChild.Value is not JsonObject && target.ContainsKey(sourceChild.Key))
				{
					// The clone is needed because a JsonNode can have only one parent, and the
					// source node is still attached to source.
					target[sourceChild.Key] = sourceChild.Value?.DeepClone();
				}
			}
		}

		#endregion
	}
}
