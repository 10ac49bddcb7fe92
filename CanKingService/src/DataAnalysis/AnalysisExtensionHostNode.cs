/*
 * Stands in as the data flow node that a WASM analysis extension is attached to, so the extension
 * can report errors, write log messages, look up installed extensions and insert frames while the
 * pipeline step calls it directly. Frames the extension inserts collect under a lock in AddFrame,
 * and TakeAddedFrames drains them after each call. The graph members hold no connections and
 * return empty results or completed tasks.
 */
using CanKingService.Data;
using CanKingService.DataFlows;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Extensions;
using CanKingService.Services;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.CanKing.ServiceExtensionsHost;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Channels;
using System.Threading.Tasks;
using Frame = CanKingService.Data.Frame;

namespace CanKingService.DataAnalysis;

/// <summary>
/// Data flow node for a WASM extension used as an analysis step. Frames the extension inserts
/// while processing are collected here and handed to the step after each call.
/// </summary>
internal sealed class AnalysisExtensionHostNode : IExtensionNode {
    private readonly ILogger _logger;
    private readonly ExtensionService _extensionService;

    public AnalysisExtensionHostNode(string identifier,
            string name,
            MeasurementManager measurementManager,
            ExtensionService extensionService,
            ILogger logger) {
        Identifier = identifier;
        Name = name;
        MeasurementManager = measurementManager;
        _extensionService = extensionService;
        _logger = logger;
        // Built from Identifier and Name, so both must be assigned before this line.
        DebugData = new DataFlowNodeDebugData(Identifier, Name);
    }

    public IList<string> Description { get; } = [];
    /// <summary>
    /// Both flags are set, which marks this node's properties and its connections as read-only.
    /// </summary>
    public BaseNodeProperties BaseNodeProperties { get; } = new() {
        ReadOnlyProperties = true,
        ReadOnlyConnections = true
    };
    public MeasurementManager MeasurementManager { get; }
    public ObservableCollection<IDataFlowNode> DataSources { get; } = [];
    public string Identifier { get; }
    public string Name { get; }
    /// <summary>
    /// Becomes true once SetError stores a non-empty string; ExtensionPipelineStep reads it after a
    /// failed start so it can report the extension's own message.
    /// </summary>
    public bool HasErrors => !string.IsNullOrEmpty(_errors);
    public string Errors => _errors;

    private string _errors = string.Empty;

    public bool Disabled { get; set; }
    public DataFlowNodeDebugData DebugData { get; }
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Returns a new empty dictionary on every read; the extension's property names are reported by
    /// ExtensionPipelineStep.GetFramePropertyNames.
    /// </summary>
    public IDictionary<string, string[]> FramePropertyNames => new Dictionary<string, string[]>();

    public event PropertyChangedEventHandler? PropertyChanged;

    public ExtensionInformation GetInstalledExtensionInformationWithEan(string ean, string version)
        => _extensionService.GetExtensionInformationWithEan(ean, version);

    /// <summary>
    /// Replaces any earlier error rather than appending to it; an empty string makes HasErrors
    /// false again.
    /// </summary>
    public void SetError(string error) => _errors = error;

    /// <summary>
    /// Every command is rejected with the same fixed message.
    /// </summary>
    public (bool, string) RunCommand(string commandId, string commandArgs)
        => (false, "Not supported for analysis extension hosts.");

    /// <summary>
    /// The text goes in as the argument for the {Message} placeholder, so braces in an extension's
    /// message are not read as template holes.
    /// </summary>
    public void Log(string message, LogLevel logLevel)
        => _logger.Log(logLevel, "{Message}", message);

    /// <summary>
    /// Both AddFrame and TakeAddedFrames lock on this list itself.
    /// </summary>
    private List<Frame> AddedFrames { get; } = [];

    public void AddFrame(Frame frame) {
        lock (AddedFrames) {
            AddedFrames.Add(frame);
        }
    }

    /// <summary>
    /// Takes the frames inserted by the extension since the previous call.
    /// </summary>
    public IReadOnlyList<Frame> TakeAddedFrames() {
        // The copy and the Clear happen inside one lock, so a frame added at the same time lands
        // either in this batch or in the next one. It is never lost and never returned twice.
        lock (AddedFrames) {
            if (AddedFrames.Count == 0) {
                // When nothing was added, this returns an empty result without copying the list.
                return [];
            }

            Frame[] frames = [.. AddedFrames];
            AddedFrames.Clear();
            return frames;
        }
    }

    public IList<IList<IDataFlowNode>> GetBranchesToSource() => [];
    public void ClearStatus() { }

    public bool ValidateConfiguration(IReadOnlyList<ISourceNode> sources,
            IReadOnlyList<IDataProcessorNode> dataProcessors,
            IReadOnlyList<ITargetNode> targets) => true;

    /// <summary>
    /// Nothing is started here; only IsRunning changes.
    /// </summary>
    public Task StartAsync(IReadOnlyList<ISourceNode> sources,
            IReadOnlyList<IDataProcessorNode> dataProcessors,
            IReadOnlyList<ITargetNode> targets) {
        IsRunning = true;
        return Task.CompletedTask;
    }

    public Task StopAsync() {
        IsRunning = false;
        return Task.CompletedTask;
    }

    public void Subscribe(ChannelWriter<Frame[]> channelWriter) { }
    public void Unsubscribe(ChannelWriter<Frame[]> channelWriter) { }
    public void UpdateDescription() { }
    public IList<ISourceNode> FindSources() => [];

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
