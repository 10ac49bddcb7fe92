/*
 * Runs transmission commands during a measurement: queued frame batches, LIN slave actions, log
 * replays, traffic generators and periodic transmissions. Each command finds its node under
 * _syncObject, first by Identifier and then by Name; SingleOrDefault throws if two nodes share
 * that name. A queued transmission is checked, bound to a per-index write delegate and registered
 * in _queuedTransmissions while the lock is held. Its frames are written after the lock is
 * released, either without waiting or awaited and then removed. Each new registration prunes
 * finished entries down to the sixteen newest.
 */
using CanKingService.Data;
using CanKingService.DataFlows;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Misc;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.Sdk.Lin;
using System.Collections.Concurrent;
using System.Linq;

namespace CanKingService.Services
{
    public sealed partial class MeasurementManager :
        PropertyChangedNotifier
    {
        /// <summary>
        /// Checks the measurement and frames, picks a CAN or LIN target, and builds a delegate that
        /// writes the frame at a given index. With noWait it returns as soon as sending starts, and
        /// the entry stays listed until pruned. Otherwise it awaits the whole run and reports any
        /// failure as a CommandResult. It then removes the entry.
        /// </summary>
        public async Task<(string QueuedTransmissionId, CommandResult Result)> QueueMessagesAsync(string channelIdentifier, IEnumerable<WriteFrame> frames, uint firstFrameTimeMs, uint separationTimeMs, bool noWait, CancellationToken cancellationToken)
        {
            QueuedTransmissionData queuedTransmission;
            QueuedFrameWriter writeFrame;

            // The lock covers validation, target lookup and registration only, so it is not held
            // while frames are written with their delays.
            using (_syncObject.Lock())
            {
                if (!IsStarted)
                {
                    throw _commandExceptionsService.NoMeasurementIsStarted();
                }

                // A null sequence becomes an empty array, so null and empty input both throw
                // InvalidSettings.
                var queuedFrames = frames?.ToArray() ?? [];
                if (queuedFrames.Length == 0)
                {
                    throw _commandExceptionsService.InvalidSettings();
                }

                // A queue must be all CAN or all LIN. For example, two CAN frames plus one LIN
                // frame make both checks false, which throws InvalidSettings.
                var isCanQueue = queuedFrames.All(frame => frame.FlagsCase == WriteFrame.FlagsOneofCase.CanFrameFlags);
                var isLinQueue = queuedFrames.All(frame => frame.FlagsCase == WriteFrame.FlagsOneofCase.LinFrameFlags);
                if (!isCanQueue && !isLinQueue)
                {
                    throw _commandExceptionsService.InvalidSettings();
                }

                // Ids and byte arrays are built once, so the write delegate only indexes into
                // them. The data length given to Write is the length of the converted array.
                var serializedFrames = queuedFrames.Select(frame => (
                    frame.Id,
                    Data: frame.Data.Select(d => (byte)d).ToArray()
                )).ToArray();

                if (isCanQueue)
                {
                    var canFlags = queuedFrames.Select(frame => frame.CanFrameFlags.ToServiceFlags()).ToArray();
                    var canTarget = ResolveCanWriteTarget(channelIdentifier);
                    // Target lookup throws IdentifierNotFound before registration, so an unknown
                    // channel never creates a queued entry.
                    writeFrame = (index) => canTarget.Write(
                        serializedFrames[index].Id,
                        serializedFrames[index].Data,
                        serializedFrames[index].Data.Length,
                        canFlags[index]);
                }
                else
                {
                    var linFlags = queuedFrames.Select(frame => frame.LinFrameFlags.ToServiceFlags()).ToArray();
                    var linTarget = ResolveLinWriteTarget(channelIdentifier);
                    writeFrame = (index) => linTarget.Write(
                        serializedFrames[index].Id,
                        serializedFrames[index].Data,
                        serializedFrames[index].Data.Length,
                        linFlags[index]);
                }

                // Registering under the lock makes the entry visible to GetQueuedTransmissions and
                // StopQueuedTransmission before its first frame is written.
                queuedTransmission = RegisterQueuedTransmission(channelIdentifier, serializedFrames.Length, firstFrameTimeMs, separationTimeMs);
            }

            if (noWait)
            {
                // Start is not awaited. The entry stays in _queuedTransmissions, and
                // PruneFinishedQueuedTransmissions drops it later once it has finished.
                queuedTransmission.Start(writeFrame);
                _logger.LogInformation("Queued {frameCount} frame(s) for channel {channel} as queued transmission {identifier}.", queuedTransmission.TotalFrames, channelIdentifier, queuedTransmission.Identifier);
                return (queuedTransmission.Identifier, CommandResult.Success());
            }

            try
            {
                await queuedTransmission.RunAsync(writeFrame, cancellationToken).ConfigureAwait(false);
                // A null or empty description means every frame was written, which counts as
                // success.
                var error = DescribeQueuedTransmissionError(queuedTransmission);
                return (queuedTransmission.Identifier, string.IsNullOrEmpty(error)
                    ? CommandResult.Success()
                    : CommandResult.Failure(error));
            }
            finally
            {
                // The entry is removed and disposed even if RunAsync throws or is cancelled, so
                // awaited transmissions never linger in the listing.
                RemoveQueuedTransmission(queuedTransmission.Identifier);
            }
        }

        /// <summary>
        /// The identifier is a new GUID in hyphenated "D" form, and it is stored under that key.
        /// Pruning runs after the insert, so the sixteen-entry limit includes any entries that were
        /// already finished.
        /// </summary>
        public QueuedTransmissionData RegisterQueuedTransmission(string channelIdentifier, int totalFrames, uint firstFrameTimeMs, uint separationTimeMs)
        {
            var queuedTransmission = new QueuedTransmissionData(Guid.NewGuid().ToString("D"), channelIdentifier, totalFrames, firstFrameTimeMs, separationTimeMs);
            _queuedTransmissions[queuedTransmission.Identifier] = queuedTransmission;

            PruneFinishedQueuedTransmissions();
            return queuedTransmission;
        }

        /// <summary>
        /// An unknown id throws. Stopping does not remove the entry, so it stays queryable until it
        /// is pruned or its awaiting caller removes it.
        /// </summary>
        public void StopQueuedTransmission(string queuedTransmissionId)
        {
            if (!_queuedTransmissions.TryGetValue(queuedTransmissionId, out var queuedTransmission))
            {
                throw _commandExceptionsService.IdentifierNotFound();
            }

            queuedTransmission.Stop();
        }

        /// <summary>
        /// No lock is taken. Values is a snapshot of the concurrent dictionary, so entries added
        /// during the loop are not stopped.
        /// </summary>
        public void StopAllQueuedTransmissions()
        {
            foreach (var queuedTransmission in _queuedTransmissions.Values)
            {
                queuedTransmission.Stop();
            }
        }

        /// <summary>
        /// Entries are ordered by Sequence and materialised with ToList, so callers get a fixed
        /// list. Frame counts are cast to uint, and a null error becomes an empty string.
        /// </summary>
        public IEnumerable<QueuedTransmission> GetQueuedTransmissions()
        {
            return _queuedTransmissions.Values
                .OrderBy(queuedTransmission => queuedTransmission.Sequence)
                .Select(queuedTransmission => new QueuedTransmission
                {
                    Identifier = queuedTransmission.Identifier,
                    ChannelIdentifier = queuedTransmission.ChannelIdentifier,
                    TotalFrames = (uint)queuedTransmission.TotalFrames,
                    SentFrames = (uint)queuedTransmission.SentFrames,
                    Finished = queuedTransmission.Finished,
                    Error = DescribeQueuedTransmissionError(queuedTransmission) ?? string.Empty
                })
                .ToList();
        }

        /// <summary>
        /// FailedFrameIndex is zero-based and is shown one-based against the total. For example,
        /// index 2 of 5 frames gives "(3/5)". With no failed index the stored FailureMessage is
        /// returned, which may be null.
        /// </summary>
        private string DescribeQueuedTransmissionError(QueuedTransmissionData queuedTransmission)
        {
            if (queuedTransmission.FailedFrameIndex is int failedFrameIndex)
            {
                return $"{_stringsService["FailedSendMessage"]} ({failedFrameIndex + 1}/{queuedTransmission.TotalFrames})";
            }

            return queuedTransmission.FailureMessage;
        }

        private void PruneFinishedQueuedTransmissions()
        {
            const int MaxFinishedQueuedTransmissions = 16;

            // Only finished entries are candidates. They are sorted newest first by Sequence, and
            // the first sixteen are kept. For example, with 20 finished entries the 4 oldest are
            // removed, and unfinished ones are never touched.
            var queuedTransmissionsToRemove = _queuedTransmissions.Values
                .Where(queuedTransmission => queuedTransmission.Finished)
                .OrderByDescending(queuedTransmission => queuedTransmission.Sequence)
                .Skip(MaxFinishedQueuedTransmissions)
                .ToArray();

            foreach (var queuedTransmission in queuedTransmissionsToRemove)
            {
                RemoveQueuedTransmission(queuedTransmission.Identifier);
            }
        }

        private void RemoveQueuedTransmission(string queuedTransmissionId)
        {
            // Only the caller whose TryRemove succeeds disposes the entry. If the awaiting path
            // and pruning race on the same id, the entry is disposed once.
            if (_queuedTransmissions.TryRemove(queuedTransmissionId, out var queuedTransmission))
            {
                queuedTransmission.Dispose();
            }
        }

        /// <summary>
        /// The lookup tries four steps in order: an output node by Identifier, an output node by
        /// Name, then the OutChannelNode of a CAN source by Identifier and by Name. The
        /// null-conditional lets a CAN source that is missing fall through to the next step.
        /// </summary>
        private OutChannelNode ResolveCanWriteTarget(string channelIdentifier)
        {
            return Targets.OfType<OutChannelNode>().FirstOrDefault(ch => ch.Identifier == channelIdentifier)
                ?? Targets.OfType<OutChannelNode>().SingleOrDefault(ch => ch.Name == channelIdentifier)
                ?? Sources.OfType<CanChannelNode>().FirstOrDefault(ch => ch.Identifier == channelIdentifier)?.OutChannelNode
                ?? Sources.OfType<CanChannelNode>().SingleOrDefault(ch => ch.Name == channelIdentifier)?.OutChannelNode
                ?? throw _commandExceptionsService.IdentifierNotFound();
        }

        /// <summary>
        /// LIN frames are written straight to the LIN source node, since there is no separate
        /// output node for them.
        /// </summary>
        private LinChannelNode ResolveLinWriteTarget(string channelIdentifier)
        {
            return Sources.OfType<LinChannelNode>().FirstOrDefault(ch => ch.Identifier == channelIdentifier)
                ?? Sources.OfType<LinChannelNode>().SingleOrDefault(ch => ch.Name == channelIdentifier)
                ?? throw _commandExceptionsService.IdentifierNotFound();
        }

        /// <summary>
        /// A missing channel or stopped measurement throws. A wakeup the channel rejects instead
        /// returns a failure result. Count and interval are passed on unchanged.
        /// </summary>
        public CommandResult SendLinWakeupFrame(string channelIdentifier, int count, int interval)
        {
            using (_syncObject.Lock())
            {
                if (!IsStarted)
                {
                    throw _commandExceptionsService.NoMeasurementIsStarted();
                }

                var channel = Sources.OfType<LinChannelNode>().FirstOrDefault(ch => ch.Identifier == channelIdentifier)
                    ?? Sources.OfType<LinChannelNode>().SingleOrDefault(ch => ch.Name == channelIdentifier);

                if (channel is null)
                {
                    throw _commandExceptionsService.IdentifierNotFound();
                }

                if (!channel.WriteWakeup(count, interval))
                {
                    return CommandResult.Failure(_stringsService["FailedSendMessage"]);
                }

                return CommandResult.Success();
            }
        }

        /// <summary>
        /// Uses the same lookup and error split as SendLinWakeupFrame. Only the channel's
        /// RequestMessage result decides between success and a failure result.
        /// </summary>
        public CommandResult RequestLinMessage(string channelIdentifier, int frameId)
        {
            using (_syncObject.Lock())
            {
                if (!IsStarted)
                {
                    throw _commandExceptionsService.NoMeasurementIsStarted();
                }

                var channel = Sources.OfType<LinChannelNode>().FirstOrDefault(ch => ch.Identifier == channelIdentifier)
                    ?? Sources.OfType<LinChannelNode>().SingleOrDefault(ch => ch.Name == channelIdentifier);

                if (channel is null)
                {
                    throw _commandExceptionsService.IdentifierNotFound();
                }

                if (!channel.RequestMessage(frameId))
                {
                    return CommandResult.Failure(_stringsService["FailedRequestLinMessage"]);
                }

                return CommandResult.Success();
            }
        }

        public CommandResult UpdateLinMessage(string channelIdentifier, WriteFrame frame)
        {
            using (_syncObject.Lock())
            {
                if (!IsStarted)
                {
                    throw _commandExceptionsService.NoMeasurementIsStarted();
                }

                var channel = Sources.OfType<LinChannelNode>().FirstOrDefault(ch => ch.Identifier == channelIdentifier)
                    ?? Sources.OfType<LinChannelNode>().SingleOrDefault(ch => ch.Name == channelIdentifier);

                if (channel is null)
                {
                    throw _commandExceptionsService.IdentifierNotFound();
                }

                // Each data element is cast to byte. The length passed is frame.Data.Count, which
                // matches the converted array.
                var serviceData = frame.Data.Select(d => (byte)d).ToArray();

                if (!channel.UpdateMessage(frame.Id, serviceData, frame.Data.Count))
                {
                    return CommandResult.Failure(_stringsService["FailedUpdateLinMessage"]);
                }

                return CommandResult.Success();
            }
        }

        /// <summary>
        /// A false from ClearMessage becomes a failure result rather than an exception.
        /// </summary>
        public CommandResult ClearLinMessage(string channelIdentifier, int frameId)
        {
            using (_syncObject.Lock())
            {
                if (!IsStarted)
                {
                    throw _commandExceptionsService.NoMeasurementIsStarted();
                }

                var channel = Sources.OfType<LinChannelNode>().FirstOrDefault(ch => ch.Identifier == channelIdentifier)
                    ?? Sources.OfType<LinChannelNode>().SingleOrDefault(ch => ch.Name == channelIdentifier);

                if (channel is null)
                {
                    throw _commandExceptionsService.IdentifierNotFound();
                }

                if (!channel.ClearMessage(frameId))
                {
                    return CommandResult.Failure(_stringsService["FailedClearLinMessage"]);
                }

                return CommandResult.Success();
            }
        }

        public string StartLogReplay(string logReplayId)
        {
            using (_syncObject.Lock())
            {
                // Create read only collections during lock
                var sources = Sources.AsReadOnly();
                var dataProcessors = DataProcessors.AsReadOnly();
                var targets = Targets.AsReadOnly();

                // Unlike the LIN commands, this one does not check IsStarted.
                var logReplay = Sources.OfType<LogReplayNode>().FirstOrDefault(ch => ch.Identifier == logReplayId) ??
                               Sources.OfType<LogReplayNode>().SingleOrDefault(ch => ch.Name == logReplayId);

                if (logReplay is null)
                {
                    throw _commandExceptionsService.IdentifierNotFound();
                }

                // The replay is opened before StartAsync. The returned task goes into
                // _runningTasks instead of being awaited, so this method returns while replay
                // continues.
                logReplay.Open();

                _runningTasks.Add(logReplay.StartAsync(sources, dataProcessors, targets));

                return logReplay.Identifier;
            }
        }

        public void StopLogReplay(string logReplayId)
        {
            using (_syncObject.Lock())
            {
                // An unknown id is ignored here, whereas starting one throws.
                var replay = Sources.OfType<LogReplayNode>().FirstOrDefault(ch => ch.Identifier == logReplayId) ??
                               Sources.OfType<LogReplayNode>().SingleOrDefault(ch => ch.Name == logReplayId);

                if (replay is not null)
                {
                    // StopAsync is not awaited, and its exceptions are only logged. Close is
                    // called straight after the stop has been issued.
                    replay.StopAsync().LogUnhandledExceptions(_logger);
                    replay.Close();
                }
            }
        }

        public string StartTrafficGenerator(string trafficGeneratorId)
        {
            using (_syncObject.Lock())
            {
                var generator = Sources.OfType<TrafficGeneratorNode>().FirstOrDefault(ch => ch.Identifier == trafficGeneratorId) ??
                               Sources.OfType<TrafficGeneratorNode>().SingleOrDefault(ch => ch.Name == trafficGeneratorId);

                if (generator is null)
                {
                    throw _commandExceptionsService.IdentifierNotFound();
                }

                // Enable the node, instead of starting it directly, since we want it to be started with all the other sources when the measurement is started
                EnableNode(generator.Identifier, true);
                return generator.Identifier;
            }
        }

        public void StopTrafficGenerator(string trafficGeneratorId)
        {
            using (_syncObject.Lock())
            {
                var generator = Sources.OfType<TrafficGeneratorNode>().FirstOrDefault(ch => ch.Identifier == trafficGeneratorId) ??
                               Sources.OfType<TrafficGeneratorNode>().SingleOrDefault(ch => ch.Name == trafficGeneratorId);

                if (generator is null)
                {
                    throw _commandExceptionsService.IdentifierNotFound();
                }

                // Disabling the node mirrors the enable in StartTrafficGenerator. An unknown
                // generator throws here as well.
                DisableNode(generator.Identifier, true);
            }
        }

        public string StartPeriodicTransmission(PeriodicTransmissionSettings settings)
        {
            using (_syncObject.Lock())
            {
                // The node comes from the settings' ChannelIdentifier and may be a target or a
                // source.
                var node = FindPeriodicTransmissionNode(settings.ChannelIdentifier)
                    ?? throw _commandExceptionsService.IdentifierNotFound();

                var periodicTransmissionId = Guid.NewGuid().ToString("D");

                // Each start gets a fresh GUID, and the manager passes itself to the data object.
                // The id actually returned is whatever the node's StartPeriodicTransmission
                // yields.
                var periodicTransmissionData = new PeriodicTransmissionData(periodicTransmissionId, settings, this);

                return node.StartPeriodicTransmission(periodicTransmissionData);
            }
        }

        public void UpdatePeriodicTransmission(PeriodicTransmissionSettings settings, string periodicTransmissionId)
        {
            using (_syncObject.Lock())
            {
                var node = FindPeriodicTransmissionNode(settings.ChannelIdentifier)
                    ?? throw _commandExceptionsService.IdentifierNotFound();

                // There are two distinct errors: an unknown channel throws IdentifierNotFound, and
                // a channel that does not own the transmission id throws
                // PeriodicTransmissionIdentifierNotFound.
                if (!node.UpdatePeriodicTransmission(settings, periodicTransmissionId))
                {
                    throw _commandExceptionsService.PeriodicTransmissionIdentifierNotFound();
                }
            }
        }

        public void StopPeriodicTransmission(string periodicTransmissionId)
        {
            using (_syncObject.Lock())
            {
                // Each node is asked in turn until one reports it stopped the id. An id that no
                // node owns is ignored without error.
                foreach (var node in PeriodicTransmissionNodes)
                {
                    if (node.StopPeriodicTransmission(periodicTransmissionId))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Targets are listed before sources, so FindPeriodicTransmissionNode-style searches and
        /// StopPeriodicTransmission visit output nodes first.
        /// </summary>
        private IEnumerable<IPeriodicTransmissionNode> PeriodicTransmissionNodes =>
            Targets.OfType<IPeriodicTransmissionNode>().Concat(Sources.OfType<IPeriodicTransmissionNode>());
    }
}
