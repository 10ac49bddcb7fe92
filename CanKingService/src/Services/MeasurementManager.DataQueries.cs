/*
 * Answers queries about the measurement's node graph and its files, and keeps that graph and its
 * settings consistent. Log files are probed for channels and protocols, and database files for
 * their protocol. Message bytes are decoded or encoded by asking the database-capable nodes in the
 * order sources, data processors, targets. Frame and envelope queries go to the stream node while
 * _syncObject is held, and the same lock guards signal lookups and extension commands. Helpers
 * rewrite node names to identifiers in place, ConnectNodesInternal rewires DataSources lists, and
 * each setup change is pushed to every event subscriber as a MeasurementSetup snapshot.
 */
using CanKingService.DataFlows;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Misc;
using Google.Protobuf.WellKnownTypes;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.KvlcLib;
using Kvaser.Sdk;
using Kvaser.Sdk.Database;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Threading.Channels;

namespace CanKingService.Services
{
    public sealed partial class MeasurementManager : PropertyChangedNotifier
    {
        #region Public methods

        /// <summary>
        /// Reports which channels of a log file carry CAN or LIN traffic and whether Rx and Tx
        /// frames occur. The whole probe runs while _fileHandleLock is held. Failures never
        /// propagate: an unsupported extension or an exception while reading is logged, and
        /// whatever the response holds at that point is returned.
        /// </summary>
        public GetChannelsFromLogFileResponse GetChannelsFromLogFile(string logFile)
        {
            var response = new GetChannelsFromLogFileResponse();
            using var _ = _fileHandleLock.Lock();

            // The extension is taken from the resolved full path, so relative names work the same
            // way as absolute ones.
            var fullPath = Path.GetFullPath(logFile);            
            
            // Find the format by the file extension
            var inFileType = Path.GetExtension(fullPath).Replace(".", "");
            var formats = GetLogFileFormats(true, false, true);
            // Matching ignores case, so "log.ABC" and "log.abc" both select a format whose
            // Extension is "abc".
            var format = formats.Formats.FirstOrDefault(f => f.Extension.Equals(inFileType, StringComparison.CurrentCultureIgnoreCase));
            if (format == null)
            {
                // Unsupported log file
                _logger.LogError(AppLogEvents.Error, "{ErrorDescription}",
                    _stringsService["FileFormatNotSupported"]);
                // Nothing has been filled in yet, so the caller receives empty channel and
                // protocol lists.
                return response;
            }

            var inFileFormat = (Kvlclib.FileFormat)format.Format;

            try
            {
                // The reader is disposed at the end of the try block, before the response is
                // returned.
                using var stream = new ServiceLogFileReader(fullPath, inFileFormat, _logger);
                // A null result leaves the response empty apart from anything set earlier; no
                // channels are added.
                var info = stream.GetReaderInfo(25000);
                if (info != null)
                {
                    response.HasRxFrames = info.Value.directionMask.HasFlag(Kvaser.KvlcLib.Kvlclib.Directions.Rx);
                    response.HasTxFrames = info.Value.directionMask.HasFlag(Kvaser.KvlcLib.Kvlclib.Directions.Tx);

                    // For each channel found in the log file
                    for (int i = 0; i < 32; i++)
                    {
                        // Each of the 32 bits stands for a channel index. For example, channelMask
                        // 0b101 with canChannelMask 0b001 and linChannelMask 0b100 yields channel
                        // 0 as CAN and channel 2 as LIN.
                        if ((info.Value.channelMask & (1 << i)) != 0)
                        {
                            var protocol = string.Empty;
                            // CAN is checked first, so a channel flagged in both masks is reported
                            // as CAN.
                            if ((info.Value.canChannelMask & (1 << i)) != 0)
                            {
                                protocol = Kvaser.Sdk.Protocols.CAN.ToString();
                            }
                            else if ((info.Value.linChannelMask & (1 << i)) != 0)
                            {
                                protocol = Kvaser.Sdk.Protocols.LIN.ToString();
                            }

                            // A channel present in channelMask but in neither protocol mask is
                            // skipped entirely, so Channels and Protocols stay index-aligned.
                            if (!string.IsNullOrEmpty(protocol))
                            {
                                // Note! Channel numbers are 0-based in Kvlclib
                                response.Channels.Add(i);
                                response.Protocols.Add(protocol);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Flags and channels added before the exception stay in the response.
                _logger.LogError(exc, "{ErrorDescription}",
                    _stringsService["CouldNotOpenFile", fullPath]);
            }
            return response;
        }

        /// <summary>
        /// Decodes message bytes into signal values using the first database node that knows the
        /// qualified message name. Nodes are tried as sources, then data processors, then targets,
        /// and the list is copied under the lock before the loop. If no node recognises the
        /// message, an empty array is returned rather than null.
        /// </summary>
        public IEnumerable<SignalValue> GetSignalDataFromMessageData(string messageQualifiedName, byte[] data)
        {
            using var _ = _syncObject.Lock();

            var databaseNodes = Sources.OfType<IDatabaseNode>().Concat(DataProcessors.OfType<IDatabaseNode>()).Concat(Targets.OfType<IDatabaseNode>()).ToArray();
            foreach (var databaseNode in databaseNodes)
            {
                if (databaseNode.TryGetSignalValues(messageQualifiedName, data, data.Length, out IList<SignalValue> signalValues))
                {
                    return signalValues;
                }
            }

            return Array.Empty<SignalValue>();
        }

        /// <summary>
        /// Encodes signal values into the given buffer through the first database node that accepts
        /// the message name, and returns the values that node reports back. The search order and
        /// the empty result when no node matches are the same as for decoding.
        /// </summary>
        public IEnumerable<SignalValue> SetSignalDataToMessageData(string messageQualifiedName, IEnumerable<SignalValue> signalValues, byte[] data)
        {
            using var _ = _syncObject.Lock();

            var databaseNodes = Sources.OfType<IDatabaseNode>().Concat(DataProcessors.OfType<IDatabaseNode>()).Concat(Targets.OfType<IDatabaseNode>()).ToArray();
            foreach (var databaseNode in databaseNodes)
            {
                // The full length of the caller's buffer is passed, so the buffer must already be
                // sized for the message.
                if (databaseNode.TrySetSignalValues(messageQualifiedName, data, data.Length, signalValues, out IList<SignalValue> newSignalValues))
                {
                    return newSignalValues;
                }
            }

            return Array.Empty<SignalValue>();
        }

        /// <summary>
        /// Frame and envelope queries all hold _syncObject while the stream node answers, so they
        /// cannot interleave with graph changes made under the same lock.
        /// </summary>
        public Kvaser.CanKing.Protos.Frame.Frame[] GetDataFramesBeforeTimestamp(ulong timestampUs, int maxCount)
        {
            using var _ = _syncObject.Lock();
            return _streamNode.GetDataFramesBeforeTimestamp(timestampUs, maxCount);
        }

        public Kvaser.CanKing.Protos.Frame.Frame[] GetDataFramesBetweenTimestamps(ulong startTimestampUs, ulong endTimestampUs, FixedPosFrameIdentifier[] frameIdentifiers)
        {
            using var _ = _syncObject.Lock();
            return _streamNode.GetDataFramesBetweenTimestamps(startTimestampUs, endTimestampUs, frameIdentifiers);
        }

        public FrameDataEnvelope[] GetFrameEnvelopes(ulong startTimestampUs, ulong endTimestampUs, uint viewWidthPx, FixedPosFrameIdentifier[] frameIdentifiers)
        {
            using var _ = _syncObject.Lock();
            return _streamNode.GetFrameEnvelopes(startTimestampUs, endTimestampUs, viewWidthPx, frameIdentifiers);
        }

        public MeasurementSignalEnvelope[] GetSignalEnvelopes(ulong startTimestampUs, ulong endTimestampUs, uint viewWidthPx, IList<string> signalQualifiedNames, IList<string> sourceIdentifiers)
        {
            using var _ = _syncObject.Lock();
            return _streamNode.GetSignalEnvelopes(startTimestampUs, endTimestampUs, viewWidthPx, signalQualifiedNames, sourceIdentifiers);
        }

        /// <summary>
        /// Merges the frame property names that every node reports into one map. When two nodes
        /// report the same key, the first one in source, processor, target order keeps its value
        /// and later ones are ignored.
        /// </summary>
        public IDictionary<string, string[]> GetAvailableFramePropertyNames()
        {
            var framePropertyNames = new Dictionary<string, string[]>();

            var allNodes = Sources.OfType<IDataFlowNode>().Concat(DataProcessors.OfType<IDataFlowNode>()).Concat(Targets.OfType<IDataFlowNode>());
            foreach (var node in allNodes)
            {
                var propertyNames = node.FramePropertyNames;
                foreach (var pair in propertyNames)
                {
                    if (!framePropertyNames.ContainsKey(pair.Key))
                    {
                        framePropertyNames.Add(pair.Key, pair.Value);
                    }
                }
            }
            return framePropertyNames;
        }

        /// <summary>
        /// Collects the distinct database types of the given files as strings. The HashSet means
        /// several files of one type add a single entry. A file that cannot be opened or classified
        /// is logged as a warning and skipped, so the result may be empty.
        /// </summary>
        public IEnumerable<string> GetProtocolsInDatabaseFiles(IEnumerable<string> files)
        {
            var protocols = new HashSet<string>();
            foreach (var file in files)
            {
                try
                {
                    using var handle = new FileHandle(file, _logger, false);
                    var databaseType = Kvaser.Sdk.Database.Database.GetDatabaseType(handle.FilePath);
                    protocols.Add(databaseType.ToString());
                }
                catch (Exception)
                {
                    _logger.LogWarning("{message}", _stringsService["CouldNotParseFile", file]);
                }
            }
            return protocols;
        }

        /// <summary>
        /// Finds an extension node by identifier and runs a command on it.
        /// </summary>
        public (bool, string) RunExtensionCommand(string extensionNodeId, string commandId, string commandArgs)
        {
            using var syncLock = _syncObject.Lock();

            // Identifier matches in any list win over name matches. Name lookup uses
            // SingleOrDefault, which throws InvalidOperationException when one list holds more
            // than one extension node with that name.
            IExtensionNode? extensionNode =
                    Sources.OfType<IExtensionNode>().FirstOrDefault(n => n.Identifier == extensionNodeId)
                    ?? DataProcessors.OfType<IExtensionNode>().FirstOrDefault(n => n.Identifier == extensionNodeId)
                    ?? Targets.OfType<IExtensionNode>().FirstOrDefault(n => n.Identifier == extensionNodeId)
                    ?? Sources.OfType<IExtensionNode>().SingleOrDefault(n => n.Name == extensionNodeId)
                    ?? DataProcessors.OfType<IExtensionNode>().SingleOrDefault(n => n.Name == extensionNodeId)
                    ?? Targets.OfType<IExtensionNode>().SingleOrDefault(n => n.Name == extensionNodeId);

            if (extensionNode == null)
            {
                throw _commandExceptionsService.IdentifierNotFound();
            }
            else
            {
                return extensionNode.RunCommand(commandId, commandArgs);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Rewrites each source entry of the filter so that it holds a channel identifier, mutating
        /// the passed settings. Empty entries are left as they are. An entry that matches an
        /// identifier stays unchanged, one that matches a channel name is replaced by that
        /// channel's identifier, and one matching neither throws IdentifierNotFound. A null filter
        /// throws InvalidSettings.
        /// </summary>
        private void UpdateSignalFilterSettings(SignalFilterSettings signalFilter)
        {
            if (signalFilter is null)
            {
                throw _commandExceptionsService.InvalidSettings();
            }

            for (int i = 0; i < signalFilter.SourceIdentifiers.Count; i++)
            {
                string sourceId = signalFilter.SourceIdentifiers[i];
                if (!string.IsNullOrEmpty(sourceId))
                {
                    // First check if the ID matches
                    var node = Sources.OfType<IChannelNode>().FirstOrDefault(ch => ch.Identifier == sourceId);

                    // If not, check if the name matches instead
                    if (node == null)
                    {
                        node = Sources.OfType<IChannelNode>().FirstOrDefault(ch => ch.Name == sourceId);
                        if (node != null)
                        {
                            signalFilter.SourceIdentifiers[i] = node.Identifier;
                        }
                        else
                        {
                            // Could not find node matching ID nor name
                            throw _commandExceptionsService.IdentifierNotFound();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same identifier-or-name resolution to the source of a frame-received or
        /// signal-value trigger, writing the resolved identifier back into the trigger. Triggers of
        /// any other kind, or without a source set, are left untouched.
        /// </summary>
        private void UpdateTriggerSettings(TriggerSettings triggerSettings)
        {
            if (triggerSettings.TriggerCase == TriggerSettings.TriggerOneofCase.FrameReceivedTrigger && triggerSettings.FrameReceivedTrigger.HasSourceId)
            {
                var trigger = triggerSettings.FrameReceivedTrigger;

                // First check if the source ID matches any ID
                var node = Sources.OfType<IChannelNode>().FirstOrDefault(ch => ch.Identifier == trigger.SourceId);

                // If not, check if the name matches instead
                if (node == null)
                {
                    node = Sources.OfType<IChannelNode>().FirstOrDefault(ch => ch.Name == trigger.SourceId);
                    if (node != null)
                    {
                        trigger.SourceId = node.Identifier;
                    }
                    else
                    {
                        // Could not find node matching ID nor name
                        throw _commandExceptionsService.IdentifierNotFound();
                    }
                }
            }
            else if (triggerSettings.TriggerCase == TriggerSettings.TriggerOneofCase.SignalValueTrigger && triggerSettings.SignalValueTrigger.HasSourceId)
            {
                var trigger = triggerSettings.SignalValueTrigger;

                // First check if the ID matches
                var node = Sources.OfType<IChannelNode>().FirstOrDefault(ch => ch.Identifier == trigger.SourceId);

                // If not, check if the name matches instead
                if (node == null)
                {
                    node = Sources.OfType<IChannelNode>().FirstOrDefault(ch => ch.Name == trigger.SourceId);
                    if (node != null)
                    {
                        trigger.SourceId = node.Identifier;
                    }
                    else
                    {
                        // Could not find node matching ID nor name
                        throw _commandExceptionsService.IdentifierNotFound();
                    }
                }
            }
        }

        /// <summary>
        /// Resolves each trigger in turn; the first unresolvable source throws, and triggers
        /// processed before it have already been rewritten.
        /// </summary>
        private void UpdateTriggerSettings(IEnumerable<TriggerSettings> triggerSettingsList)
        {
            foreach (var triggerSettings in triggerSettingsList)
            {
                UpdateTriggerSettings(triggerSettings);
            }
        }

        /// <summary>
        /// Makes startNode a data source of endNode and strips redundant connections along the way.
        /// Connecting to the stream node works differently: startNode is then removed from every
        /// processor and target and nothing is added.
        /// </summary>
        private void ConnectNodesInternal(IDataFlowNode startNode, IDataFlowSubscriberNode endNode)
        {
            // 5  Cases
            // A: startNode is StreamNode
            // B: startNode and endNode might be influenced => Update branch start -> end
            // C: startNode could influence => Update all branches that start in startNode
            // D: endNode could be influenced => Update all branches that end in endNode
            // E: .. Nothing

            // Case A
            if (endNode.Identifier == _streamNodeId)
            {
                foreach (var processorNode in DataProcessors)
                {
                    processorNode.DataSources.Remove(startNode);
                }
                foreach (var targetNode in Targets)
                {
                    targetNode.DataSources.Remove(startNode);
                }
                return;
            }

            // Selects the stream node's branches that begin with one of endNode's branches. Each
            // branch is compared as a "/"-joined identifier path, so a stream branch "X/E/S" is
            // kept when endNode has the branch "E/S".
            var branchesFromEndToSource = endNode.GetBranchesToSource();
            var streamNodeBranchesToSource = _streamNode.GetBranchesToSource();
            
            var branchesFromStreamNodeThatContainsEndNode = streamNodeBranchesToSource
                .Where(streamBranch => branchesFromEndToSource.Any(endBranch => string.Join("/", streamBranch.Select(n => n.Identifier)).StartsWith(string.Join("/", endBranch.Select(n => n.Identifier)))))
                .ToArray();

            foreach (var branch in branchesFromStreamNodeThatContainsEndNode)
            {
                var nodes = branch.OfType<IDataFlowSubscriberNode>();
                foreach (var node in nodes)
                {
                    // Case B
                    if (node != _streamNode && node.DataSources.Contains(startNode))
                    {
                        node.DataSources.Remove(startNode);
                        // A non-source node left with no sources is then disconnected from all
                        // data processors and targets whose connections are writable.
                        if (node is not ISourceNode && !node.DataSources.Any())
                        {
                            // Mitigation: Ensure writable nodes are connected to non-source nodes if we removed all connections
                            //             as this could otherwise lead to infinite recursion which causes broken saved configs.
                            foreach (var writableDataProcessor in DataProcessors.Where(dp => !dp.BaseNodeProperties.ReadOnlyConnections))
                            {
                                writableDataProcessor.DataSources.Remove(node);
                            }
                            foreach (var writableTargetNode in Targets.Where(t => !t.BaseNodeProperties.ReadOnlyConnections))
                            {
                                writableTargetNode.DataSources.Remove(node);
                            }
                        }
                    }
                }
            }

            var startNodeSubscriber = startNode as IDataFlowSubscriberNode;
            var existingDataSourceNodes = startNodeSubscriber != null
                ? startNodeSubscriber.DataSources.OfType<ISourceNode>().ToArray()
                : Array.Empty<ISourceNode>();

            // Sources that startNode already has directly are removed from endNode's direct
            // sources. For example, endNode with [S1, P1] and startNode P2 with [S1] ends up as
            // [P1, P2] after the add below.
            var newDataSourceNodes = endNode.DataSources.OfType<ISourceNode>().ToArray();
            foreach (var newDataSourceNode in newDataSourceNodes)
            {
                // Case D
                if (existingDataSourceNodes.Contains(newDataSourceNode))
                {
                    endNode.DataSources.Remove(newDataSourceNode);
                }
            }

            // Case C
            if (!endNode.DataSources.Contains(startNode))
            {
                endNode.DataSources.Add(startNode);
            }
        }

        /// <summary>
        /// Builds a MeasurementSetup from the current nodes. The UI language is the first supported
        /// code that contains the two-letter system language, so "ja" yields "ja" and "sv" falls
        /// back to "en".
        /// </summary>
        private MeasurementSetup GetSetupInternal()
        {
            string systemLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            string[] supportedLanguages = ["en", "zh", "ja"];
            var setup = new MeasurementSetup
            {
                // Set default language to English
                Language = supportedLanguages.FirstOrDefault(language => language.Contains(systemLanguage)) ?? "en"
            };
            // Each list is sorted with its own comparer, and UpdateDescription is called before
            // the node's properties are added, so the snapshot carries current descriptions.
            var orderedSourceNodes = Sources.Order(new SourceNodeComparer()).ToArray();
            foreach (var source in orderedSourceNodes)
            {
                source.UpdateDescription();
                setup.Sources.Add(source.SourceNodeProperties);
            }

            var orderedProcessorNodes = DataProcessors.Order(new DataProcessorNodeComparer()).ToArray();
            foreach (var processor in orderedProcessorNodes)
            {
                processor.UpdateDescription();
                setup.DataProcessors.Add(processor.DataProcessorNodeProperties);
            }

            var orderedTargetNodes = Targets.Order(new TargetNodeComparer()).ToArray();
            foreach (var target in orderedTargetNodes)
            {
                target.UpdateDescription();
                setup.Targets.Add(target.TargetNodeProperties);
            }

            return setup;
        }

        /// <summary>
        /// Notifies in-process listeners first with read-only views of the three lists, then builds
        /// a fresh setup and queues it to every event subscriber.
        /// </summary>
        private void OnSetupChanged()
        {
            SetupChanged?.Invoke(this, new MeasurementSetupChangedEventArgs(Sources.AsReadOnly(), DataProcessors.AsReadOnly(), Targets.AsReadOnly()));

            // Update frontend setup
            var setup = GetSetupInternal();
            RaiseMeasurementEvent(new MeasurementEventArgs()
            {
                EventType = MeasurementEvent.SetupChanged,
                MeasurementSetup = setup
            });
        }

        /// <summary>
        /// Runs when the set of devices changes: channel nodes are re-resolved and the new setup is
        /// broadcast.
        /// </summary>
        private void DevicesChanged(object sender, EventArgs e)
        {
            // Refresh channels
            var refreshedChannelNumbers = new List<int>();

            // Refresh the channels that are not locked to serial numbers first
            var channelNodes = Sources.OfType<IChannelNode>().OrderBy(s => !s.ChannelSettings.LockedToSerialNumber).ToArray();
            foreach (var channelNode in channelNodes)
            {
                // Each call receives the channel numbers already taken by the nodes refreshed
                // before it. A node left without a channel adds nothing to the list.
                channelNode.RefreshChannel(true, refreshedChannelNumbers);

                // Add the channel number of the refreshed channel
                if (channelNode.Channel != null)
                {
                    refreshedChannelNumbers.Add(channelNode.Channel.Id);
                }
            }

            // Send update of the setup
            OnSetupChanged();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Queues the event on each subscriber's channel with TryWrite, which never blocks. When a
        /// write is refused, for example by a full bounded channel or a completed writer, that
        /// subscriber misses the event and only a debug message is logged.
        /// </summary>
        public void RaiseMeasurementEvent(MeasurementEventArgs e)
        {
            foreach (var subscriber in _eventSubscribers.Values)
            {
                if (subscriber.Writer.TryWrite(e))
                {
                    _logger.LogDebug("Successfully sent MeasurementEvent ({type})", e.EventType);
                }
                else
                {
                    _logger.LogDebug("Failed to send MeasurementEvent ({type})", e.EventType);
                }
            }
        }

        /// <summary>
        /// Returns the first source for which the predicate holds, or null when none does.
        /// </summary>
        public ISourceNode FindSource(Func<ISourceNode, bool> predicate)
        {
            return Sources.FirstOrDefault(x => predicate.Invoke(x));
        }

        /// <summary>
        /// Enumerates lazily over Sources, so changes to the list show up in later enumerations.
        /// </summary>
        public IEnumerable<IChannelNode> GetAllChannelNodes() => Sources.OfType<IChannelNode>();

        #endregion
    }
}
