/*
 * Manages analysis sessions over recorded log files. OpenAnalysisSession matches the file
 * extension to a known log format, opens a reader, collects channel and direction info, and stores
 * an AnalysisSession under a new GUID in a concurrent dictionary. Every other per-session call
 * finds the session by that id through GetSessionOrThrow, which also refreshes the last-access
 * time that CloseIdleSessionsAsync checks. SetAnalysisProcessing swaps the session's pipeline of
 * database, CAN filter or extension steps, and frame and envelope queries return results together
 * with the frame definitions observed so far.
 */
using CanKingService.Data;
using CanKingService.DataAnalysis;
using CanKingService.Exceptions;
using CanKingService.Misc;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Kvaser.CanKing.GrpcServer;
using Kvaser.CanKing.Protos.DataAnalysis;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.KvlcLib;
using Kvaser.Sdk;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace CanKingService.Services;

public sealed class DataAnalysisManager(
    ILoggerFactory loggerFactory,
    StringsService stringsService,
    CommandExceptionsService commandExceptionsService,
    MeasurementManager measurementManager,
    ExtensionService extensionService,
    IOptions<CanKingServiceOptions>? serviceOptions = null)
{
    private readonly ILoggerFactory _loggerFactory = loggerFactory;
    private readonly ILogger<DataAnalysisManager> _logger = loggerFactory.CreateLogger<DataAnalysisManager>();
    private readonly StringsService _stringsService = stringsService;
    private readonly CommandExceptionsService _commandExceptionsService = commandExceptionsService;
    private readonly MeasurementManager _measurementManager = measurementManager;
    private readonly ExtensionService _extensionService = extensionService;
    /// <summary>
    /// Computed once at construction and passed to every session opened by this manager.
    /// </summary>
    private readonly AnalysisCacheOptions _cacheOptions = BuildCacheOptions(serviceOptions?.Value);
    /// <summary>
    /// Keyed by session id; entries leave only through CloseAnalysisSessionAsync or
    /// CloseIdleSessionsAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, AnalysisSession> _sessions = new();

    private static AnalysisCacheOptions BuildCacheOptions(CanKingServiceOptions? options)
    {
        if (options is null)
        {
            return AnalysisCacheOptions.Default;
        }

        // Non-positive numbers fall back to defaults. For example, AnalysisCacheMaxFrames 0
        // becomes DefaultMaxFrames, a bucket count of 1 becomes DefaultSignalSummaryBuckets
        // because at least 2 are required, and MaxAnalysisSignalSummarySeries 0 becomes null.
        return new AnalysisCacheOptions
        {
            MaxFrames = options.AnalysisCacheMaxFrames > 0
                ? options.AnalysisCacheMaxFrames
                : AnalysisCacheOptions.DefaultMaxFrames,
            PrefetchEnabled = options.EnableAnalysisCachePrefetch,
            SignalSummaryEnabled = options.EnableAnalysisSignalSummary,
            SignalSummaryBuckets = options.AnalysisSignalSummaryBuckets > 1
                ? options.AnalysisSignalSummaryBuckets
                : AnalysisCacheOptions.DefaultSignalSummaryBuckets,
            MaxSignalSummarySeries = options.MaxAnalysisSignalSummarySeries > 0
                ? options.MaxAnalysisSignalSummarySeries
                : null,
            EnvelopeFileRescanEnabled = options.EnableAnalysisEnvelopeFileRescan,
        };
    }

    public OpenAnalysisSessionResponse OpenAnalysisSession(string logFile)
    {
        string path = Path.GetFullPath(logFile);
        // The extension is compared without its dot, so run.abc gives abc, which is then matched
        // case-insensitively against the known format extensions.
        string extension = Path.GetExtension(path).Replace(".", "");
        GetLogFileFormatsResponse formatsResponse = _measurementManager.GetLogFileFormats(true, false, true);
        LogFileFormatInfo? formatInfo = formatsResponse.Formats.FirstOrDefault(f => f.Extension.Equals(extension, StringComparison.CurrentCultureIgnoreCase));

        if (formatInfo is null)
        {
            // An unmatched extension is reported with the generic invalid-settings message rather
            // than a file error.
            throw _commandExceptionsService.InvalidSettings();
        }

        Kvlclib.FileFormat format = (Kvlclib.FileFormat)formatInfo.Format;
        ServiceLogFileReader reader;
        // FileAccessDeniedException passes through unchanged. Any other failure is logged and
        // rethrown as InvalidArgumentException with the CouldNotOpenFile message for the full
        // path.
        try
        {
            reader = new ServiceLogFileReader(
                path,
                format,
                _loggerFactory.CreateLogger<ServiceLogFileReader>());
        }
        catch (FileAccessDeniedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{ErrorDescription}", _stringsService["CouldNotOpenFile", path]);
            throw new InvalidArgumentException(_stringsService["CouldNotOpenFile", path]);
        }

        string sessionId = Guid.NewGuid().ToString("D");
        // Every session opened here gets the Vehicle kind.
        AnalysisLogKind kind = AnalysisLogKind.Vehicle;

        OpenAnalysisSessionResponse response = new()
        {
            SessionId = sessionId,
            Format = formatInfo.Format,
            Kind = kind,
        };

        List<int> channels = [];
        // When no info is returned, the response keeps its default flags and counts, and the
        // session gets an empty channel list.
        Kvlclib.ReaderInfo? readerInfo = reader.GetReaderInfo(25000);
        if (readerInfo.HasValue)
        {
            response.HasRxFrames = readerInfo.Value.directionMask.HasFlag(Kvlclib.Directions.Rx);
            response.HasTxFrames = readerInfo.Value.directionMask.HasFlag(Kvlclib.Directions.Tx);
            response.TotalEventCount = (ulong)readerInfo.Value.eventCount;
            // A negative start is left unset instead of being cast, which would wrap it to a huge
            // ulong.
            if (readerInfo.Value.startOfMeasurement >= 0)
            {
                response.StartOfMeasurement = (ulong)readerInfo.Value.startOfMeasurement;
            }

            // Scans bits 0 to 31 of channelMask and keeps a channel only if it also appears in the
            // CAN mask or, failing that, the LIN mask. For example, channelMask 0b101, CAN mask
            // 0b001 and LIN mask 0b100 give channels [0, 2] and protocols [CAN, LIN], with
            // Channels and Protocols kept index-aligned.
            for (int i = 0; i < 32; i++)
            {
                if (((1 << i) & readerInfo.Value.channelMask) != 0)
                {
                    string? protocol = string.Empty;
                    if ((readerInfo.Value.canChannelMask & (1 << i)) != 0)
                    {
                        protocol = Kvaser.Sdk.Protocols.CAN.ToString();
                    }
                    else if ((readerInfo.Value.linChannelMask & (1 << i)) != 0)
                    {
                        protocol = Kvaser.Sdk.Protocols.LIN.ToString();
                    }

                    if (!string.IsNullOrEmpty(protocol))
                    {
                        channels.Add(i);
                        response.Channels.Add(i);
                        response.Protocols.Add(protocol);
                    }
                }
            }
        }

        AnalysisSession session = new(sessionId, path, formatInfo.Format, kind, reader, channels, _cacheOptions, _loggerFactory.CreateLogger<AnalysisSession>());

        // The session becomes reachable only after it is fully built, with a fresh GUID as its
        // key.
        _sessions[sessionId] = session;
        return response;
    }

    public ListAnalysisSessionsResponse ListAnalysisSessions()
    {
        ListAnalysisSessionsResponse response = new();
        // Enumerates the dictionary's current values without calling Touch, so listing sessions
        // does not keep them from going idle.
        foreach (AnalysisSession session in _sessions.Values)
        {
            response.Sessions.Add(new AnalysisSessionInfo
            {
                SessionId = session.SessionId,
                LogFile = session.LogFile,
                Format = session.Format,
                Kind = session.Kind,
                OpenedAtUnixS = session.OpenedAtUtc.ToUnixTimeSeconds(),
            });
        }

        return response;
    }

    public SetAnalysisProcessingResponse SetAnalysisProcessing(string sessionId, IReadOnlyList<AnalysisProcessingStep> steps)
    {
        AnalysisSession session = GetSessionOrThrow(sessionId);
        SetAnalysisProcessingResponse response = new();
        // The factory runs once per step with its index. A settings case that BuildStep does not
        // handle throws InvalidSettings, while a step that is built but carries an Error is kept
        // and reported in StepErrors.
        session.ReplacePipeline(steps, (index, settings) =>
        {
            AnalysisPipelineStep? step = BuildStep(sessionId, index, settings)
                ?? throw _commandExceptionsService.InvalidSettings();

            if (!string.IsNullOrEmpty(step.Error))
            {
                response.StepErrors.Add(new StepError { StepIndex = index, Error = step.Error });
            }

            return step;
        });

        // observedSourcesOnly is false, so definitions cover every session channel, not only
        // channels seen in read frames.
        response.FrameDefinitions.AddRange(BuildFrameDefinitions(session, observedSourcesOnly: false).Items);

        // Query frame property names after swap to use the new pipeline steps.
        List<KeyValuePair<string, string[]>> perStepNames = session.QueryPipeline(pipeline =>
            pipeline.OfType<IFramePropertyNamesProvider>()
                .SelectMany(step => step.GetFramePropertyNames())
                .ToList());

        foreach ((string extensionName, string[] propertyNames) in perStepNames)
        {
            FramePropertyNames frameProperties = new();
            frameProperties.Names.AddRange(propertyNames);
            response.FramePropertyNamesByExtension.Add(extensionName, frameProperties);
        }

        return response;
    }

    public AnalysisFrames GetAnalysisFramesBeforeTimestamp(string sessionId, ulong timestampUs, uint maxCount, CancellationToken cancellationToken = default)
    {
        AnalysisSession session = GetSessionOrThrow(sessionId);
        // Unlike the after and between queries, this one passes maxCount straight to the session,
        // which also does the timestamp filtering.
        IReadOnlyList<Data.Frame> frames = session.GetFramesBefore(timestampUs, (int)maxCount, cancellationToken);
        return ToAnalysisFrames(session, frames);
    }

    public AnalysisFrames GetAnalysisFramesAfterTimestamp(string sessionId, ulong timestampUs, uint maxCount, CancellationToken cancellationToken = default)
    {
        AnalysisSession session = GetSessionOrThrow(sessionId);
        List<Data.Frame> matches = [];
        // A zero limit returns an empty result without reading, though it still includes the
        // observed frame definitions.
        if (maxCount == 0)
        {
            return ToAnalysisFrames(session, matches);
        }

        // The callback gets batches of frames. It returns false to stop reading and true to ask
        // for more. The comparison is strict, so with timestamp 10, limit 2 and frames at 10, 20
        // and 30, the result is [20, 30].
        session.ReadFramesAfter(timestampUs, frames =>
        {
            foreach (var frame in frames)
            {
                if (frame.TimeUs > timestampUs)
                {
                    matches.Add(frame);
                    if (matches.Count >= maxCount)
                    {
                        return false;
                    }
                }
            }

            return true;
        }, 1000, cancellationToken);
        return ToAnalysisFrames(session, matches);
    }

    public AnalysisFrames GetAnalysisFramesBetweenTimestamps(string sessionId, ulong startTimestampUs, ulong endTimestampUs, uint maxCount, CancellationToken cancellationToken = default)
    {
        AnalysisSession session = GetSessionOrThrow(sessionId);
        List<Data.Frame> matches = [];
        if (maxCount == 0)
        {
            return ToAnalysisFrames(session, matches);
        }

        // This selects the half-open range from start up to but not including end. Earlier frames
        // in a batch are skipped, and reading stops at the first frame at or past the end. With
        // start 100, end 200 and frames at 90, 100, 150 and 200, the result is [100, 150].
        session.ReadFramesAtOrAfter(startTimestampUs, frames =>
        {
            foreach (var frame in frames)
            {
                if (frame.TimeUs < startTimestampUs)
                {
                    continue;
                }

                if (frame.TimeUs >= endTimestampUs)
                {
                    return false;
                }

                matches.Add(frame);
                if (matches.Count >= maxCount)
                {
                    return false;
                }
            }

            return true;
        }, 1000, cancellationToken);
        return ToAnalysisFrames(session, matches);
    }

    public GetAnalysisSignalEnvelopesResponse GetAnalysisSignalEnvelopes(
        string sessionId,
        IReadOnlyList<string> signalQualifiedNames,
        IReadOnlyList<string> sourceIdentifiers,
        ulong startTimestampUs,
        ulong endTimestampUs,
        uint viewWidthPx,
        CancellationToken cancellationToken = default)
    {
        AnalysisSession session = GetSessionOrThrow(sessionId);
        // The envelope computation is delegated to SignalEnvelopeBuilder. Observed frame
        // definitions are appended afterwards, so they reflect any frames it read.
        GetAnalysisSignalEnvelopesResponse response = SignalEnvelopeBuilder.Build(
            session,
            signalQualifiedNames,
            sourceIdentifiers,
            startTimestampUs,
            endTimestampUs,
            viewWidthPx,
            cancellationToken);
        response.FrameDefinitions.AddRange(GetObservedFrameDefinitions(session).Items);
        return response;
    }

    public async Task CloseAnalysisSessionAsync(string sessionId)
    {
        // TryRemove lets only one caller dispose a given session. An unknown id is ignored without
        // error.
        if (_sessions.TryRemove(sessionId, out AnalysisSession? session))
        {
            await session.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async Task CloseIdleSessionsAsync(TimeSpan idleTimeout)
    {
        // For example, a 10 minute timeout at 12:00 selects sessions last accessed before 11:50.
        DateTimeOffset cutoff = DateTimeOffset.UtcNow - idleTimeout;
        // Ids are copied first and then removed one by one. A session that another caller has
        // already closed fails TryRemove and is skipped.
        string[] idleSessionIds = [.. _sessions.Values
            .Where(s => s.LastAccessedUtc < cutoff)
            .Select(s => s.SessionId)];

        foreach (string sessionId in idleSessionIds)
        {
            if (_sessions.TryRemove(sessionId, out AnalysisSession? session))
            {
                _logger.LogInformation(
                    "Closing idle analysis session {SessionId} for file {LogFile}",
                    sessionId,
                    session.LogFile);
                await session.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private AnalysisSession GetSessionOrThrow(string sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out AnalysisSession? session))
        {
            throw _commandExceptionsService.IdentifierNotFound();
        }

        // Every public per-session call passes through here, so each one resets the idle clock.
        session.Touch();
        return session;
    }

    private AnalysisPipelineStep? BuildStep(string sessionId, int index, AnalysisProcessingStep settings)
    {
        // An unhandled settings case returns null, which SetAnalysisProcessing turns into
        // InvalidSettings.
        return settings.SettingsCase switch
        {
            AnalysisProcessingStep.SettingsOneofCase.DatabasesSettings =>
                new DatabasesPipelineStep(settings, _stringsService),
            AnalysisProcessingStep.SettingsOneofCase.CanMessageFilterSettings =>
                new CanMessageFilterPipelineStep(settings, _commandExceptionsService),
            AnalysisProcessingStep.SettingsOneofCase.ExtensionSettings =>
                BuildExtensionStep(sessionId, index, settings),
            _ => null,
        };
    }

    private ExtensionPipelineStep BuildExtensionStep(
        string sessionId,
        int index,
        AnalysisProcessingStep settings)
    {
        // The node name combines session id, step index and extension name, for example
        // abc-step2-Foo. The same extension at two indices therefore gets distinct node names.
        AnalysisExtensionHostNode extensionNode = new(
            $"{sessionId}-step{index}-{settings.ExtensionSettings.ExtensionName}",
            settings.ExtensionSettings.ExtensionName,
            _measurementManager,
            _extensionService,
            _loggerFactory.CreateLogger($"AnalysisExtension.{settings.ExtensionSettings.ExtensionName}"));

        return new ExtensionPipelineStep(settings, _extensionService, extensionNode, _stringsService);
    }

    private static string[] GetSourceIdentifiers(AnalysisSession session)
    {
        // Channel numbers serve as source identifiers in decimal text form, for example [0, 2]
        // becomes ["0", "2"].
        return [.. session.Channels.Select(c => c.ToString())];
    }

    private static Kvaser.CanKing.Protos.Frame.FrameDefinitions BuildFrameDefinitions(AnalysisSession session, bool observedSourcesOnly)
    {
        string[] sourceIdentifiers = GetSourceIdentifiers(session);
        // Runs inside QueryPipeline so it reads the current pipeline. It concatenates the
        // definitions of every provider step in pipeline order.
        return session.QueryPipeline(pipeline =>
        {
            Kvaser.CanKing.Protos.Frame.FrameDefinitions response = new();
            foreach (IFrameDefinitionsProvider provider in pipeline.OfType<IFrameDefinitionsProvider>())
            {
                response.Items.AddRange(provider.GetFrameDefinitions(sourceIdentifiers, observedSourcesOnly).Items);
            }

            return response;
        });
    }

    private static Kvaser.CanKing.Protos.Frame.FrameDefinitions GetObservedFrameDefinitions(AnalysisSession session)
    {
        return session.GetObservedFrameDefinitions(GetSourceIdentifiers(session));
    }

    private static AnalysisFrames ToAnalysisFrames(AnalysisSession session, IReadOnlyList<Data.Frame> frames)
    {
        AnalysisFrames response = new();
        foreach (Data.Frame frame in frames)
        {
            // Each frame is tagged with the session id during conversion.
            response.Items.Add(frame.ToProtobufFrame(session.SessionId, false));
        }

        response.FrameDefinitions.AddRange(GetObservedFrameDefinitions(session).Items);
        return response;
    }
}
