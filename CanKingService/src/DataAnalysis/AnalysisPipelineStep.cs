/*
 * Defines the analysis steps that each take a batch of frames and return the batch for the next
 * step: decoding signals from database files, filtering CAN messages, or running the frames
 * through a WASM extension. Each constructor does the fallible setup itself. If that fails, it
 * sets Error and leaves its worker field null, and Process then returns the input unchanged. The
 * database and extension steps also record which source ids appeared under each message key, so
 * GetFrameDefinitions can report only the observed sources; ResetObservedSources clears that
 * record.
 */
using CanKingService.Data;
using CanKingService.Exceptions;
using CanKingService.Extensions;
using CanKingService.DataFlows;
using CanKingService.Misc;
using CanKingService.Services;
using Kvaser.CanKing.Protos.DataAnalysis;
using Kvaser.CanKing.Protos.Frame;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Frame = CanKingService.Data.Frame;

namespace CanKingService.DataAnalysis;

/// <summary>
/// A configured analysis step. Constructing a step performs the fallible setup (loading the
/// databases, starting the extension) and records any failure in <see cref="Error"/>.
/// </summary>
internal abstract class AnalysisPipelineStep : IDisposable {
    /// <summary>
    /// An empty string means setup succeeded. A step whose setup failed keeps its error here and
    /// acts as a pass-through.
    /// </summary>
    public string Error { get; protected set; } = string.Empty;

    public abstract AnalysisProcessingStep Settings { get; }

    public abstract IReadOnlyList<Frame> Process(IReadOnlyList<Frame> frames);

    /// <summary>
    /// Whether <paramref name="settings"/> describes the same step this instance was built from.
    /// </summary>
    public virtual bool IsUnchanged(AnalysisProcessingStep settings)
        => Settings.Equals(settings);

    /// <summary>
    /// The base does nothing; only the extension step overrides this to stop and release its
    /// extension.
    /// </summary>
    public virtual void Dispose() { }
}

internal sealed class DatabasesPipelineStep : AnalysisPipelineStep, IFrameDefinitionsProvider {
    /// <summary>
    /// Stays null when any database file is missing or fails to open.
    /// </summary>
    private readonly Kvaser.Sdk.Database.MessageCollection? _messages;
    private readonly ObservedFrameSources _observedSources = new();

    public DatabasesPipelineStep(AnalysisProcessingStep settings, StringsService stringsService) {
        Settings = settings;

        string[] databaseFiles = settings.DatabasesSettings.DatabaseFiles.ToArray();
        // An empty file list is reported as file-not-found. Every path is checked before any
        // database is opened.
        if (databaseFiles.Length == 0 || databaseFiles.Any(f => !FileSystemHelper.FileExists(f))) {
            Error = stringsService["FileNotFound"];
            return;
        }

        using Kvaser.Sdk.Database.DatabaseCluster databaseCluster = new();
        foreach (string databaseFile in databaseFiles) {
            // Setup stops at the first file that fails to open, leaving _messages null, so no
            // decoding happens even for the files that did open.
            if (!databaseCluster.AddDatabase(databaseFile)) {
                Error = stringsService["CouldNotOpenFile", databaseFile];
                return;
            }
        }

        // The messages are read while the cluster is still open; the using declaration disposes
        // the cluster when the constructor returns.
        _messages = databaseCluster.GetMessages();
    }

    public override AnalysisProcessingStep Settings { get; }

    public FrameDefinitions GetFrameDefinitions(string[] sourceIdentifiers, bool observedSourcesOnly) {
        FrameDefinitions definitions = _messages!.ToFrameDefinitions(sourceIdentifiers);

        if (!observedSourcesOnly) {
            return definitions;
        }

        // Each definition's source list is replaced with the sources seen under its
        // MessageQualifiedName since the last reset. A message that was never observed ends up
        // with an empty list.
        foreach (FrameDefinition frameDef in definitions.Items) {
            frameDef.SourceIdentifiers.Clear();
            frameDef.SourceIdentifiers.AddRange(
                    _observedSources.GetSources(frameDef.MessageQualifiedName));
        }

        return definitions;
    }

    public void ResetObservedSources() => _observedSources.Reset();

    public override IReadOnlyList<Frame> Process(IReadOnlyList<Frame> frames) {
        if (_messages is null) {
            return frames;
        }

        // PGN lookup is on only when the field is explicitly present and true; an unset field
        // counts as off.
        bool usePgn = Settings.DatabasesSettings.HasUsePgnLookup && Settings.DatabasesSettings.UsePgnLookup;

        // Each frame is decoded, and its SourceId is recorded under the message key the decoder
        // reports. The same input list is then returned as the output.
        foreach (Frame frame in frames) {
            _messages.DecodeSignalValues(frame, usePgn, out string messageKey);
            _observedSources.Observe(messageKey, frame.SourceId);
        }

        return frames;
    }
}

internal sealed class CanMessageFilterPipelineStep : AnalysisPipelineStep {
    /// <summary>
    /// Null when the filter constructor threw a CanKingException; exceptions of any other type
    /// propagate out of the constructor.
    /// </summary>
    private readonly CanMessageFilter? _filter;

    public CanMessageFilterPipelineStep(AnalysisProcessingStep settings, CommandExceptionsService commandExceptionsService) {
        Settings = settings;

        try {
            _filter = new CanMessageFilter(commandExceptionsService, settings.CanMessageFilterSettings);
        } catch (CanKingException exception) {
            Error = exception.Status.Detail;
        }
    }

    public override AnalysisProcessingStep Settings { get; }

    public override IReadOnlyList<Frame> Process(IReadOnlyList<Frame> frames) {
        if (_filter is null) {
            return frames;
        }

        // Sized for the case where every frame passes. Surviving frames keep their input order.
        List<Frame> passed = new(frames.Count);
        foreach (Frame frame in frames) {
            if (_filter.PassFilter(frame)) {
                passed.Add(frame);
            }
        }

        return passed;
    }
}

internal sealed class ExtensionPipelineStep : AnalysisPipelineStep, IFrameDefinitionsProvider, IFramePropertyNamesProvider {
    private readonly WasmExtension? _wasmExtension;
    private readonly AnalysisExtensionHostNode _hostNode;
    private readonly ObservedFrameSources _observedSources = new();

    public ExtensionPipelineStep(AnalysisProcessingStep settings,
            ExtensionService extensionService,
            AnalysisExtensionHostNode hostNode,
            StringsService stringsService) {
        Settings = settings;
        _hostNode = hostNode;

        // The host node is handed to the extension, so its error reports, log messages and
        // inserted frames all arrive at that node.
        _wasmExtension = extensionService.CreateWasmExtension(
                settings.ExtensionSettings.ExtensionName,
                Kvaser.CanKing.ServiceExtensionsHost.ExtensionType.Analysis,
                null,
                hostNode);

        if (_wasmExtension is null) {
            Error = stringsService["CouldNotLoadExtension", settings.ExtensionSettings.ExtensionName];
            return;
        }

        // The configuration is optional; when it is absent, the extension starts with an empty
        // string.
        bool started = _wasmExtension.OnStartMeasurement(settings.ExtensionSettings.HasConfiguration
                ? settings.ExtensionSettings.Configuration
                : string.Empty);

        if (!started) {
            // A message the extension reported through the host node takes precedence over the
            // generic load error.
            Error = _hostNode.HasErrors
                    ? _hostNode.Errors
                    : stringsService["CouldNotLoadExtension", settings.ExtensionSettings.ExtensionName];
        }
    }

    public override AnalysisProcessingStep Settings { get; }

    public FrameDefinitions GetFrameDefinitions(string[] sourceIdentifiers, bool observedSourcesOnly) {
        try {
            FrameDefinitions definitions = new();
            if (_wasmExtension is null) {
                return definitions;
            }

            IList<WasmFrameDefinition> wasmDefs = _wasmExtension.GetFrameDefinitions();
            if (wasmDefs.Count == 0) {
                return definitions;
            }

            // When no sources are requested and the result is not limited to observed sources, the
            // result is empty even if the extension defines frames.
            if (sourceIdentifiers.Length == 0 && !observedSourcesOnly) {
                return definitions;
            }

            foreach (WasmFrameDefinition wasmFrameDef in wasmDefs) {
                string[] frameSources = observedSourcesOnly
                        ? ObservedSourcesFor(wasmFrameDef)
                        : sourceIdentifiers;

                definitions.Items.Add(wasmFrameDef.ToProtoFormat(frameSources));
            }

            return definitions;
        } catch (Exception exception) {
            // Any exception is logged through the host node and turned into an empty result, so a
            // failing extension cannot break the definitions query.
            _hostNode.Log($"{nameof(ExtensionPipelineStep)}.{nameof(GetFrameDefinitions)} failed: {exception}",
                    Microsoft.Extensions.Logging.LogLevel.Error);
            return new FrameDefinitions();
        }
    }

    public void ResetObservedSources() => _observedSources.Reset();

    public IDictionary<string, string[]> GetFramePropertyNames() {
        try {
            if (_wasmExtension is null) {
                return new Dictionary<string, string[]>();
            }

            string[] propertyNames = [.. _wasmExtension.GetFramePropertyNames()];
            if (propertyNames.Length == 0) {
                return new Dictionary<string, string[]>();
            }

            // The property names are keyed by the extension's display name.
            return new Dictionary<string, string[]> {
                { _wasmExtension.DisplayName, propertyNames }
            };
        } catch (Exception exception) {
            _hostNode.Log($"{nameof(ExtensionPipelineStep)}.{nameof(GetFramePropertyNames)} failed: {exception}",
                    Microsoft.Extensions.Logging.LogLevel.Error);
            return new Dictionary<string, string[]>();
        }
    }

    public override IReadOnlyList<Frame> Process(IReadOnlyList<Frame> frames) {
        if (_wasmExtension is null) {
            return frames;
        }

        // The extension receives a fresh array copy of the batch rather than the caller's list.
        IList<Frame> outFrames = _wasmExtension.OnFrames([.. frames]);

        // Frames added during the callback are delivered to subsequent steps.
        IReadOnlyList<Frame> addedFrames = _hostNode.TakeAddedFrames();
        // With no inserted frames, the extension's output is copied as-is.
        if (addedFrames.Count == 0) {
            ObserveSources(outFrames);
            return [.. outFrames];
        }

        List<Frame> merged = MergeByTimestamp(outFrames, addedFrames);
        ObserveSources(merged);
        return merged;
    }

    /// <summary>
    /// A two-way merge that assumes each input is already in time order. Ties go to outFrames
    /// because the comparison is a strict less-than. For example, out [10, 20] and added [10, 15]
    /// yield 10 (out), 10 (added), 15, 20.
    /// </summary>
    private static List<Frame> MergeByTimestamp(IList<Frame> outFrames, IReadOnlyList<Frame> addedFrames) {
        List<Frame> merged = new(outFrames.Count + addedFrames.Count);

        int outIndex = 0, addedIndex = 0;
        while (outIndex < outFrames.Count && addedIndex < addedFrames.Count) {
            merged.Add(addedFrames[addedIndex].TimeUs < outFrames[outIndex].TimeUs
                    ? addedFrames[addedIndex++]
                    : outFrames[outIndex++]);
        }

        while (outIndex < outFrames.Count) {
            merged.Add(outFrames[outIndex++]);
        }

        while (addedIndex < addedFrames.Count) {
            merged.Add(addedFrames[addedIndex++]);
        }

        return merged;
    }

    /// <summary>
    /// Every frame is recorded under its id key, and also under its name key when it has a message
    /// name, so definitions can be matched either way.
    /// </summary>
    private void ObserveSources(IEnumerable<Frame> frames) {
        foreach (Frame frame in frames) {
            if (!string.IsNullOrEmpty(frame.MessageName)) {
                _observedSources.Observe(NameKey(frame.MessageName), frame.SourceId);
            }

            _observedSources.Observe(IdKey(frame.Id, frame.ExtendedId), frame.SourceId);
        }
    }

    /// <summary>
    /// The name key is tried first; the id key is used only when the name has no observed sources.
    /// </summary>
    private string[] ObservedSourcesFor(WasmFrameDefinition wasmFrameDef) {
        string[] sources = _observedSources.GetSources(NameKey(wasmFrameDef.Name));
        if (sources.Length == 0) {
            sources = _observedSources.GetSources(IdKey((int)wasmFrameDef.Id, wasmFrameDef.IsExtendedId));
        }

        return sources;
    }

    private static string NameKey(string messageName) => "name:" + messageName;
    /// <summary>
    /// The key includes the extended flag, so a standard frame and an extended frame with the same
    /// number stay separate, e.g. "id:256:True".
    /// </summary>
    private static string IdKey(int id, bool extendedId) => $"id:{id}:{extendedId}";

    /// <summary>
    /// OnStopMeasurement runs before Dispose, pairing the start call made in the constructor. Both
    /// calls are skipped when the extension never loaded.
    /// </summary>
    public override void Dispose() {
        if (_wasmExtension is not null) {
            _wasmExtension.OnStopMeasurement();
            _wasmExtension.Dispose();
        }
    }
}
