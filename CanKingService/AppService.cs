/*
 * Exposes the service's own log, its installed extensions and its licences over gRPC. A client
 * opens a log stream with SubscribeForLog. That call registers a completion source under the
 * client's id in the static LogSubscribers map and hooks a writer into the shared
 * GrpcStreamLoggerProvider. The stream stays open until UnsubscribeFromLog, a separate call with
 * the same id, completes that source, or until the call is cancelled. Extension and licence calls
 * pass straight to their services, and the ToProto helpers convert the results.
 */
using System.Collections.Concurrent;
using CanKingService;
using CanKingService.Exceptions;
using CanKingService.Misc;
using CanKingService.Services;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.App;
using ExtensionInformation = Kvaser.CanKing.ServiceExtensionsHost.ExtensionInformation;
using LicensingClient;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Kvaser.CanKing.GrpcServer;

/// <summary>
/// The App gRPC service: the service's own log as a stream, installed extensions and licences.
/// </summary>
public sealed class AppService(
    ILoggerFactory loggerFactory,
    IEnumerable<ILoggerProvider> loggerProviders,
    StringsService stringsService,
    ExtensionService extensionService,
    ILicensingService licensingService) : Kvaser.CanKing.Protos.App.AppService.AppServiceBase
{
    /// <summary>Open log streams by client id; completing one ends that stream.</summary>
    private static readonly ConcurrentDictionary<string, TaskCompletionSource> LogSubscribers = new();

    /// <summary>
    /// Single throws unless exactly one GrpcStreamLoggerProvider is registered, so every log stream
    /// shares that one provider and its level.
    /// </summary>
    private readonly GrpcStreamLoggerProvider _logProvider = loggerProviders.OfType<GrpcStreamLoggerProvider>().Single();

    /// <summary>Streams the service's log messages at or above the set level until unsubscribed.</summary>
    public override async Task SubscribeForLog(Empty request, IServerStreamWriter<LogMessages> responseStream, ServerCallContext context)
    {
        string clientId = ClientId(context);
        // Continuations run asynchronously so that TrySetResult in UnsubscribeFromLog does not run
        // this call's cleanup inline on the unsubscribing call's thread.
        var unsubscribed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // One log stream per client id: a second subscribe from the same id fails here, before any
        // writer exists, so there is nothing to undo.
        if (!LogSubscribers.TryAdd(clientId, unsubscribed))
        {
            throw new FailedPreconditionException(stringsService["DuplicatedSubscriptions"]);
        }

        // Each batch of buffered log messages is wrapped into a single LogMessages response.
        var writer = new StreamWriterSubscriber<LogMessage, LogMessages>(loggerFactory, responseStream, items => [new LogMessages { Items = { items } }]);
        writer.Start();
        _logProvider.AddWriter(writer);
        try
        {
            // The headers tell the client that the subscription is in place.
            await context.WriteResponseHeadersAsync([]);
            // Cancellation of the call, for example when the client disconnects, surfaces as
            // OperationCanceledException, which is caught and treated as a normal end.
            await unsubscribed.Task.WaitAsync(context.CancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The writer leaves the provider before it is stopped, so no new messages are handed
            // to a stopping writer.
            _logProvider.RemoveWriter(writer);
            // The key-and-value overload removes the entry only if it still holds this call's
            // source; if UnsubscribeFromLog already removed it, or a newer subscription from the
            // same id took the slot, nothing is removed.
            LogSubscribers.TryRemove(new KeyValuePair<string, TaskCompletionSource>(clientId, unsubscribed));
            await writer.StopAsync();
        }
    }

    /// <summary>Ends the caller's log stream.</summary>
    public override Task<Empty> UnsubscribeFromLog(Empty request, ServerCallContext context)
    {
        // An id with no open stream is not an error; the call still returns Empty.
        if (LogSubscribers.TryRemove(ClientId(context), out var unsubscribed))
        {
            unsubscribed.TrySetResult();
        }
        return Task.FromResult(new Empty());
    }

    /// <summary>Sets the lowest level the log stream carries.</summary>
    public override Task<Empty> SetLogLevel(SetLogLevelRequest request, ServerCallContext context)
    {
        // The numeric level is cast straight to LogLevel and applies to every open log stream at
        // once, since all share the one provider.
        _logProvider.LogLevel = (LogLevel)request.Level;
        return Task.FromResult(new Empty());
    }

    /// <summary>Lists the installed extensions with their information.</summary>
    public override Task<GetExtensionsResponse> GetExtensions(Empty request, ServerCallContext context)
    {
        var response = new GetExtensionsResponse();
        foreach (string name in extensionService.GetInstalledExtensions())
        {
            // Extensions whose information comes back null are left out of the list.
            if (extensionService.GetExtensionInformation(name, verifySignature: true) is { } info)
            {
                response.Extensions.Add(ToProto(info));
            }
        }
        return Task.FromResult(response);
    }

    /// <summary>Installs an extension file from a path on the service's machine.</summary>
    public override Task<ExtensionInfo> InstallExtension(InstallExtensionRequest request, ServerCallContext context)
    {
        // A null result from the install becomes a FailedPrecondition error naming the path.
        var info = extensionService.InstallExtension(request.Path, request.ReplaceExisting)
            ?? throw new FailedPreconditionException($"Could not install the extension '{request.Path}'.");
        return Task.FromResult(ToProto(info));
    }

    /// <summary>Removes an installed extension.</summary>
    public override Task<UninstallExtensionResponse> UninstallExtension(UninstallExtensionRequest request, ServerCallContext context) =>
        Task.FromResult(new UninstallExtensionResponse { Success = extensionService.UninstallExtension(request.Name) });

    /// <summary>Lists the local licence files.</summary>
    public override Task<GetLicensesResponse> GetLicenses(Empty request, ServerCallContext context)
    {
        var response = new GetLicensesResponse();
        response.Licenses.AddRange(licensingService.LicenseFiles.Select(ToProto));
        return Task.FromResult(response);
    }

    /// <summary>Activates a licence key at the licence server; no licence when it refuses.</summary>
    public override async Task<LicenseResponse> ActivateLicense(ActivateLicenseRequest request, ServerCallContext context) =>
        ToResponse(await licensingService.ActivateAsync(request.LicenseKey, request.ProductEan, request.Version));

    /// <summary>Checks a licence with the licence server; no licence when none is valid.</summary>
    public override async Task<LicenseResponse> CheckLicense(CheckLicenseRequest request, ServerCallContext context) =>
        ToResponse(await licensingService.CheckLicenseAsync(request.ProductEan, request.Version));

    /// <summary>Deactivates a licence at the licence server.</summary>
    public override async Task<DeactivateLicenseResponse> DeactivateLicense(DeactivateLicenseRequest request, ServerCallContext context) =>
        new() { Success = await licensingService.DeactivateAsync(request.ProductEan) };

    /// <summary>
    /// The id is the decoded x-client-id header, or the peer address when decoding yields null, so
    /// subscribe and unsubscribe must carry the same header to reach the same stream.
    /// </summary>
    private static string ClientId(ServerCallContext context) =>
        MetadataHelper.DecodeBase64Value(context.RequestHeaders.GetValue("x-client-id") ?? string.Empty) ?? context.Peer;

    private static LicenseResponse ToResponse(LicenseFile? file) => file is null ? new() : new() { License = ToProto(file) };

    /// <summary>
    /// Protobuf string fields reject null, so missing values become empty strings; an unknown
    /// IsVerified becomes false.
    /// </summary>
    private static ExtensionInfo ToProto(ExtensionInformation info) => new()
    {
        Name = info.Name,
        DisplayName = info.DisplayName ?? string.Empty,
        Description = info.Description ?? string.Empty,
        Version = info.Version ?? string.Empty,
        Author = info.Author ?? string.Empty,
        Type = info.ExtensionType ?? string.Empty,
        Data = info.Data ?? string.Empty,
        Ean = info.Ean ?? string.Empty,
        DistributionTier = info.DistributionTier ?? string.Empty,
        IsVerified = info.IsVerified == true,
    };

    private static LicenseInfo ToProto(LicenseFile file) => new()
    {
        ProductEan = file.ProductEan,
        ProductName = file.ProductName,
        ProductVersion = file.ProductVersion,
        LicenseKey = file.LicenseKey,
        Active = file.Active,
        IsValid = file.IsValid,
        ActivationDateUnixS = UnixSeconds(file.ActivationDate),
        ExpirationDateUnixS = UnixSeconds(file.ExpirationDate),
    };

    /// <summary>
    /// SpecifyKind relabels the date as UTC without shifting it, so the stored clock time is read
    /// as UTC whatever its kind; for example 1970-01-02 00:00 gives 86400.
    /// </summary>
    private static long UnixSeconds(DateTime date) =>
        new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Utc)).ToUnixTimeSeconds();
}
