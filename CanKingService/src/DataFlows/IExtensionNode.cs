/*
 * Declares a subscriber node through which extensions report errors, write logs, inject frames,
 * look up installed extension information by EAN and version, and run commands.
 */
using Microsoft.Extensions.Logging;

namespace CanKingService.DataFlows;


using CanKingService.Extensions;
using Kvaser.CanKing.ServiceExtensionsHost;

public interface IExtensionNode : IDataFlowSubscriberNode
{
    void SetError(string error);
    void Log(string message, LogLevel logLevel);
    void AddFrame(CanKingService.Data.Frame frame);
    ExtensionInformation GetInstalledExtensionInformationWithEan(string ean, string version);
    (bool, string) RunCommand(string commandId, string commandArgs);
}
