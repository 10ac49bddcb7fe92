using Google.Protobuf.Collections;
using CanKingService.Data;
using Grpc.Core;
using Kvaser.CanKing.Protos.Frame;
using Microsoft.Extensions.Logging;

namespace CanKingService.Misc;

/// <summary>
/// Streams live frames to one client: only frames that match one of the client's frame
/// identifiers, or carry one of its signals, are passed on. Until the client subscribes to
/// something, nothing is sent.
/// </summary>
public sealed class FrameStreamWriterSubscriber(
    ILoggerFactory loggerFactory,
    IServerStreamWriter<Frames> streamWriter,
    Func<IList<Data.Frame[]>, Frames[]> toBatches)
    : StreamWriterSubscriber<Data.Frame[], Frames>(loggerFactory, streamWriter, toBatches)
{
    private volatile FixedPosFrameIdentifier[] _frameIds = [];
    private volatile HashSet<string> _signalNames = [];

    /// <summary>
    /// Replaces the frame subscription; the result is keyed by each identifier's text.
    /// </summary>
    public Dictionary<string, FixedPosFrameIdentifier> SetSubscribedFrames(RepeatedField<FixedPosFrameIdentifier> frameIds)
    {
        var result = new Dictionary<string, FixedPosFrameIdentifier>();
        foreach (var frameId in frameIds)
        {
            result[frameId.ToString()] = frameId;
        }
        _frameIds = [.. result.Values];
        return result;
    }

    /// <summary>
    /// Replaces the signal subscription (qualified signal names).
    /// </summary>
    public HashSet<string> SetSubscribedSignals(RepeatedField<string> signalQualifiedNames)
    {
        var result = new HashSet<string>(signalQualifiedNames);
        _signalNames = result;
        return result;
    }

    public override ValueTask WriteAsync(Data.Frame[] item, CancellationToken cancellationToken = default)
    {
        var frameIds = _frameIds;
        var signalNames = _signalNames;
        var frames = item.Where(f => frameIds.Any(id => id.MatchesFrame(f))
                                     || (signalNames.Count > 0 && f.DoubleSignalValues.Keys.Any(signalNames.Contains)))
                         .ToArray();
        return frames.Length == 0 ? ValueTask.CompletedTask : base.WriteAsync(frames, cancellationToken);
    }
}
