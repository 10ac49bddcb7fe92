/*
 * Resolves data-flow nodes from an identifier or a display name and answers queries about them:
 * which frame definitions and database files reach a node, which node handles periodic or
 * generated transmission, and which log file formats can be offered. Node lookups try identifier
 * matches before name matches and throw the command exceptions service's identifier-not-found
 * error when nothing fits. For subscriber nodes, results are gathered by walking each branch back
 * to its sources. Frame definitions are merged by message-qualified name, with their source
 * identifiers unioned. Log formats come from the kvlclib FileFormat enum, filtered by the caller's
 * flags, with CAN FD support queried from kvlclib under its shared lock.
 */
using Kvaser.CanKing.Protos;
using Kvaser.CanKing.Protos.Frame;
using Kvaser.CanKing.Protos.Measurement;
using Kvaser.KvlcLib;
using Kvaser.Sdk;
using CanKingService.DataFlows;
using CanKingService.DataFlows.DataProcessors;
using CanKingService.DataFlows.Sources;
using CanKingService.DataFlows.Targets;
using CanKingService.Misc;
using System.Collections.Immutable;
using static Kvaser.KvlcLib.Kvlclib;
namespace CanKingService.Services
{
    public sealed partial class MeasurementManager : PropertyChangedNotifier
    {
        /// <summary>
        /// Searches in a fixed order: output channels by identifier, then by name, then the output
        /// channel owned by a CAN source found by identifier or name, then a LIN source itself by
        /// identifier or name. The name lookups use SingleOrDefault, so two nodes with the same
        /// name throw InvalidOperationException instead of picking one. If nothing matches, the
        /// result is null.
        /// </summary>
        private IPeriodicTransmissionNode FindPeriodicTransmissionNode(string channelIdentifier)
        {
            // The cast on the first LIN operand gives the rest of the chain the shared
            // IPeriodicTransmissionNode type, because OutChannelNode and LinChannelNode are
            // otherwise unrelated types.
            return Targets.OfType<OutChannelNode>().FirstOrDefault(ch => ch.Identifier == channelIdentifier)
                ?? Targets.OfType<OutChannelNode>().SingleOrDefault(ch => ch.Name == channelIdentifier)
                ?? Sources.OfType<CanChannelNode>().FirstOrDefault(ch => ch.Identifier == channelIdentifier)?.OutChannelNode
                ?? Sources.OfType<CanChannelNode>().SingleOrDefault(ch => ch.Name == channelIdentifier)?.OutChannelNode
                ?? (IPeriodicTransmissionNode?)Sources.OfType<LinChannelNode>().FirstOrDefault(ch => ch.Identifier == channelIdentifier)
                ?? Sources.OfType<LinChannelNode>().SingleOrDefault(ch => ch.Name == channelIdentifier);
        }
        /// <summary>
        /// Turns whatever the caller passed (identifier, output channel name, or the name of the
        /// channel behind an output channel) into the node's canonical identifier. For example,
        /// passing a CAN channel's name matches the OutChannelNode whose ChannelNode has that name
        /// and returns the output node's identifier.
        /// </summary>
        private string ResolveTrafficGeneratorChannelIdentifier(string channelIdentifier)
        {
            // Any target is accepted by identifier, but only OutChannelNode targets by name. LIN
            // sources are checked last, by identifier and then by name. Duplicate names make
            // SingleOrDefault throw rather than choose one.
            var channel = Targets.FirstOrDefault(n => n.Identifier == channelIdentifier) as IDataFlowNode
                ?? (IDataFlowNode?)Targets.OfType<OutChannelNode>().SingleOrDefault(n => n.Name == channelIdentifier || n.ChannelNode.Name == channelIdentifier)
                ?? (IDataFlowNode?)Sources.OfType<LinChannelNode>().FirstOrDefault(n => n.Identifier == channelIdentifier)
                ?? (IDataFlowNode?)Sources.OfType<LinChannelNode>().SingleOrDefault(n => n.Name == channelIdentifier)
                ?? throw _commandExceptionsService.IdentifierNotFound();

            return channel.Identifier;
        }

        public FrameDefinitions GetFrameDefinitions(string identifier)
        {
            // Holds _syncObject for the whole lookup and merge so the node collections cannot
            // change while branches are walked; GetFrameDefinitionsLocked takes no lock itself.
            using (_syncObject.Lock())
            {
                return GetFrameDefinitionsLocked(identifier);
            }
        }
        internal FrameDefinitions GetFrameDefinitionsLocked(string identifier)
        {
            // An empty identifier means every node, not one endpoint.
            if (identifier == string.Empty)
            {
                return GetAllFrameDefinitions();
            }

            // Identifiers are checked in all three collections before any name is, so an
            // identifier always wins over a name that happens to equal it. Name matches use
            // SingleOrDefault and throw when two nodes in one collection share the name.
            var endpoint = Sources.FirstOrDefault(n => n.Identifier == identifier) as IDataFlowNode
                ?? (IDataFlowNode?)DataProcessors.FirstOrDefault(n => n.Identifier == identifier)
                ?? (IDataFlowNode?)Targets.FirstOrDefault(n => n.Identifier == identifier)
                ?? (IDataFlowNode?)Sources.SingleOrDefault(n => n.Name == identifier)
                ?? (IDataFlowNode?)DataProcessors.SingleOrDefault(n => n.Name == identifier)
                ?? (IDataFlowNode?)Targets.SingleOrDefault(n => n.Name == identifier)
                ?? throw _commandExceptionsService.IdentifierNotFound();

            // A node that subscribes to nothing has no upstream branches, so only its own
            // definitions count, or an empty set if it holds no database.
            if (endpoint is not IDataFlowSubscriberNode subscriberNode)
            {
                return (endpoint as IDatabaseNode)?.FrameDefinitions ?? new FrameDefinitions();
            }
            else
            {
                // Keyed by MessageQualifiedName: the first definition seen for a name is kept, and
                // later ones only add their source identifiers to it.
                Dictionary<string, FrameDefinition> frameDefsFromSources = [];

                foreach (var branch in subscriberNode.GetBranchesToSource())
                {
                    // The endpoint is skipped here because its own definitions form the base
                    // collection below. For example, if frame M is defined in two upstream
                    // database nodes with sources A and B, the result holds one M listing both A
                    // and B.
                    foreach (var databaseNode in branch.OfType<IDatabaseNode>().Where(n => n != endpoint))
                    {
                        foreach (var frameDef in databaseNode.FrameDefinitions.Items)
                        {
                            // The Contains check keeps each source identifier listed once, even
                            // when several branches pass through the same database node.
                            if (frameDefsFromSources.TryGetValue(frameDef.MessageQualifiedName, out var prevFrameDef))
                            {
                                foreach (var sourceIdentifier in frameDef.SourceIdentifiers)
                                {
                                    if (!prevFrameDef.SourceIdentifiers.Contains(sourceIdentifier))
                                    {
                                        prevFrameDef.SourceIdentifiers.Add(sourceIdentifier);
                                    }
                                }
                            }
                            else
                            {
                                frameDefsFromSources.Add(frameDef.MessageQualifiedName, frameDef);
                            }
                        }
                    }
                }

                var endpointDatabaseNode = endpoint as IDatabaseNode;

                // Starts from the endpoint's own definitions when it is a database node, and
                // appends the merged upstream ones after them.
                var frameDefinitions = endpointDatabaseNode?.FrameDefinitions ?? new FrameDefinitions();

                // Sorting by qualified name makes the appended order independent of branch and
                // node order.
                foreach (var frameDef in frameDefsFromSources.Values.OrderBy(f => f.MessageQualifiedName))
                {
                    frameDefinitions.Items.Add(frameDef);
                }

                return frameDefinitions;
            }
        }

        /// <summary>
        /// Same merge as the subscriber case, but over every database node in sources, processors
        /// and targets. Results go into a fresh FrameDefinitions, so no node's collection is used
        /// as the base.
        /// </summary>
        private FrameDefinitions GetAllFrameDefinitions()
        {
            var databaseNodes = Sources.OfType<IDatabaseNode>().Concat(DataProcessors.OfType<IDatabaseNode>())
                .Concat(Targets.OfType<IDatabaseNode>()).ToArray();

            Dictionary<string, FrameDefinition> frameDefsFromNodes = [];

            foreach (var databaseNode in databaseNodes)
            {
                foreach (var frameDef in databaseNode.FrameDefinitions.Items)
                {
                    if (frameDefsFromNodes.TryGetValue(frameDef.MessageQualifiedName, out var prevFrameDef))
                    {
                        foreach (var sourceIdentifier in frameDef.SourceIdentifiers)
                        {
                            if (!prevFrameDef.SourceIdentifiers.Contains(sourceIdentifier))
                            {
                                prevFrameDef.SourceIdentifiers.Add(sourceIdentifier);
                            }
                        }
                    }
                    else
                    {
                        frameDefsFromNodes.Add(frameDef.MessageQualifiedName, frameDef);
                    }
                }
            }

            var frameDefinitions = new FrameDefinitions();

            foreach (var frameDef in frameDefsFromNodes.Values.OrderBy(f => f.MessageQualifiedName))
            {
                frameDefinitions.Items.Add(frameDef);
            }

            return frameDefinitions;
        }

        /// <summary>
        /// Collects DBC files from database nodes and LDF files from the configuration of LIN
        /// channel nodes. Each DBC list is appended as it is, while an LDF path is added only if it
        /// is not already present. It uses the same identifier-then-name lookup as
        /// GetFrameDefinitionsLocked.
        /// </summary>
        public DatabaseFiles GetDatabaseFiles(string identifier)
        {
            if (identifier == string.Empty)
            {
                return GetAllDatabaseFiles();
            }

            DatabaseFiles databaseFiles = new();

            var endpoint = Sources.FirstOrDefault(n => n.Identifier == identifier) as IDataFlowNode
                ?? (IDataFlowNode?)DataProcessors.FirstOrDefault(n => n.Identifier == identifier)
                ?? (IDataFlowNode?)Targets.FirstOrDefault(n => n.Identifier == identifier)
                ?? (IDataFlowNode?)Sources.SingleOrDefault(n => n.Name == identifier)
                ?? (IDataFlowNode?)DataProcessors.SingleOrDefault(n => n.Name == identifier)
                ?? (IDataFlowNode?)Targets.SingleOrDefault(n => n.Name == identifier)
                ?? throw _commandExceptionsService.IdentifierNotFound();

            // Without upstream branches, only the node's own database files are reported: its DBC
            // list if it is a database node, or its LDF file if it is a LIN channel.
            if (endpoint is not IDataFlowSubscriberNode subscriberNode)
            {
                if (endpoint is IDatabaseNode databaseNode)
                {
                    databaseFiles.DbcFiles.AddRange(databaseNode.DatabaseFiles);
                }
                else if (endpoint is ILinChannelNode linChannelNode)
                {
                    var ldfFile = linChannelNode.Configuration.DatabaseFile;
                    if (!databaseFiles.LdfFiles.Contains(ldfFile))
                    {
                        databaseFiles.LdfFiles.Add(ldfFile);
                    }
                }
                return databaseFiles;
            }
            else
            {
                // Each branch may hold both kinds of node, so DBC and LDF files are gathered
                // separately from every branch. A LIN node reached through several branches still
                // contributes its LDF once.
                foreach (var branch in subscriberNode.GetBranchesToSource())
                {
                    foreach (var databaseNode in branch.OfType<IDatabaseNode>())
                    {
                        databaseFiles.DbcFiles.AddRange(databaseNode.DatabaseFiles);
                    }
                    foreach (var linChannelNode in branch.OfType<ILinChannelNode>())
                    {
                        var ldfFile = linChannelNode.Configuration.DatabaseFile;
                        if (!databaseFiles.LdfFiles.Contains(ldfFile))
                        {
                            databaseFiles.LdfFiles.Add(ldfFile);
                        }
                    }
                }
                return databaseFiles;
            }
        }

        /// <summary>
        /// Gathers files from every node regardless of data flow: DBC files from all database
        /// nodes, then each distinct LDF path from all LIN channel nodes.
        /// </summary>
        private DatabaseFiles GetAllDatabaseFiles()
        {
            var databaseNodes = Sources.OfType<IDatabaseNode>().Concat(DataProcessors.OfType<IDatabaseNode>())
                .Concat(Targets.OfType<IDatabaseNode>()).ToArray();

            DatabaseFiles databaseFiles = new();
            foreach (var databaseNode in databaseNodes)
            {
                databaseFiles.DbcFiles.AddRange(databaseNode.DatabaseFiles);
            }

            var linChannelNodes = Sources.OfType<ILinChannelNode>().Concat(DataProcessors.OfType<ILinChannelNode>())
                .Concat(Targets.OfType<ILinChannelNode>()).ToArray();

            foreach (var linChannelNode in linChannelNodes)
            {
                var ldfFile = linChannelNode.Configuration.DatabaseFile;
                if (!databaseFiles.LdfFiles.Contains(ldfFile))
                {
                    databaseFiles.LdfFiles.Add(ldfFile);
                }
            }

            return databaseFiles;
        }

        /// <summary>
        /// Filters the kvlclib format list down to the formats this service offers. XCP, FAMOS_XCP,
        /// DEBUG and any value not listed are skipped. Message formats need
        /// includeMessageLogFormats. CSV and all signal formats are also dropped when readSupport
        /// is set. For example, (true, false, true) returns the message formats without CSV, and
        /// (false, true, true) returns nothing.
        /// </summary>
        public GetLogFileFormatsResponse GetLogFileFormats(bool includeMessageLogFormats, bool includeSignalLogFormats,
            bool readSupport)
        {
            GetLogFileFormatsResponse res = new();
            // Enum.GetValues yields values in ascending numeric order, which sets the order of the
            // formats in the response.
            foreach (var format in Enum.GetValues<FileFormat>())
            {
                switch (format)
                {
                    case FileFormat.XCP:
                    case FileFormat.FAMOS_XCP:
                        continue;
                    case FileFormat.DEBUG:
                        continue;
                    case FileFormat.KME24:
                    case FileFormat.KME25:
                    case FileFormat.VECTOR_ASC:
                    case FileFormat.PLAIN_ASC:
                    case FileFormat.KME40:
                    case FileFormat.KME50:
                    case FileFormat.KME60:
                    case FileFormat.MDF:
                    case FileFormat.MDF_4X:
                    case FileFormat.VECTOR_BLF_FD:
                        if (!includeMessageLogFormats)
                            continue;
                        GetLogFileFormatInfo(res, format);
                        break;
                    case FileFormat.CSV:
                        // CSV counts as a message format but is left out whenever read support is
                        // requested.
                        if (!includeMessageLogFormats || readSupport)
                            continue;
                        GetLogFileFormatInfo(res, format);
                        break;
                    case FileFormat.CSV_SIGNAL:
                    case FileFormat.MATLAB:
                    case FileFormat.FAMOS:
                    case FileFormat.MDF_SIGNAL:
                    case FileFormat.MDF_4X_SIGNAL:
                        // Signal formats are listed only for writing, never when readSupport is
                        // true.
                        if (!includeSignalLogFormats || readSupport)
                            continue;
                        GetLogFileFormatInfo(res, format);
                        break;
                    default:
                        continue;
                }
            }
            return res;
        }

        /// <summary>
        /// Builds one LogFileFormatInfo with a localized name and description looked up by key,
        /// plus a default extension, then adds it to res. Extensions are not unique: CSV and
        /// CSV_SIGNAL both use csv, and MDF_4X and MDF_4X_SIGNAL both use mf4.
        /// </summary>
        private void GetLogFileFormatInfo(GetLogFileFormatsResponse res, FileFormat format)
        {
            LogFileFormatInfo? info = null;
            switch (format)
            {
                case FileFormat.KME24:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_KME24_Name"],
                        Description = _stringsService["FileFormat_KME24_Desc"],
                        Extension = "kme"
                    };
                    break;
                case FileFormat.KME25:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_KME25_Name"],
                        Description = _stringsService["FileFormat_KME25_Desc"],
                        Extension = "kme25"
                    };
                    break;
                case FileFormat.VECTOR_ASC:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_VECTOR_ASC_Name"],
                        Description = _stringsService["FileFormat_VECTOR_ASC_Desc"],
                        Extension = "asc"
                    };
                    break;
                case FileFormat.CSV:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_CSV_Name"],
                        Description = _stringsService["FileFormat_CSV_Desc"],
                        Extension = "csv"
                    };
                    break;
                case FileFormat.PLAIN_ASC:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_PLAIN_ASC_Name"],
                        Description = _stringsService["FileFormat_PLAIN_ASC_Desc"],
                        Extension = "txt"
                    };
                    break;
                case FileFormat.KME40:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_KME40_Name"],
                        Description = _stringsService["FileFormat_KME40_Desc"],
                        Extension = "kme40"
                    };
                    break;
                case FileFormat.KME50:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_KME50_Name"],
                        Description = _stringsService["FileFormat_KME50_Desc"],
                        Extension = "kme50"
                    };
                    break;
                case FileFormat.KME60:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_KME60_Name"],
                        Description = _stringsService["FileFormat_KME60_Desc"],
                        Extension = "kme60"
                    };
                    break;
                case FileFormat.MDF:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_MDF_Name"],
                        Description = _stringsService["FileFormat_MDF_Desc"],
                        Extension = "log"
                    };
                    break;
                case FileFormat.MDF_4X:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_MDF_4X_Name"],
                        Description = _stringsService["FileFormat_MDF_4X_Desc"],
                        Extension = "mf4"
                    };
                    break;
                case FileFormat.VECTOR_BLF_FD:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_VECTOR_BLFFD_Name"],
                        Description = _stringsService["FileFormat_VECTOR_BLFFD_Desc"],
                        Extension = "blf"
                    };
                    break;
                case FileFormat.CSV_SIGNAL:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_CSV_SIGNAL_Name"],
                        Description = _stringsService["FileFormat_CSV_SIGNAL_Desc"],
                        Extension = "csv"
                    };
                    break;
                case FileFormat.MATLAB:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_MATLAB_Name"],
                        Description = _stringsService["FileFormat_MATLAB_Desc"],
                        Extension = "mat"
                    };
                    break;
                case FileFormat.FAMOS:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_FAMOS_Name"],
                        Description = _stringsService["FileFormat_FAMOS_Desc"],
                        Extension = "dat"
                    };
                    break;
                case FileFormat.MDF_SIGNAL:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_MDF_SIGNAL_Name"],
                        Description = _stringsService["FileFormat_MDF_SIGNAL_Desc"],
                        Extension = "mdf"
                    };
                    break;
                case FileFormat.MDF_4X_SIGNAL:
                    info = new()
                    {
                        Format = (LogFileFormat)format,
                        Name = _stringsService["FileFormat_MDF_4X_SIGNAL_Name"],
                        Description = _stringsService["FileFormat_MDF_4X_SIGNAL_Desc"],
                        Extension = "mf4"
                    };
                    break;
            }
            // A format without a case above leaves info null and adds nothing to the response.
            if (info != null)
            {
                int isSupported;
                // Calls into kvlclib are serialized through the shared KvlcLibSync lock, so this
                // query cannot run at the same time as other code that holds that lock.
                lock (Kvaser.Sdk.LogFile.KvlcLibSync.SyncLock)
                {
                    Kvlclib.IsPropertySupported(format, Property.CAN_FD, out isSupported);
                }
                info.SupportedProtocols.Add(Protocols.CAN.ToString());
                // CAN is listed for every format. CAN FD is added only when kvlclib reports the
                // property as supported with the value 1; any other value, including an unchanged
                // default, leaves CAN as the only protocol.
                if (isSupported == 1)
                {
                    info.SupportedProtocols.Add(Protocols.CAN_FD.ToString());
                }

                res.Formats.Add(info);
            }
        }
    }
}
