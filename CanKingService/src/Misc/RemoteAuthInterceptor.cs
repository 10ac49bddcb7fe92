using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text;

using Grpc.Core;
using Grpc.Core.Interceptors;

using Kvaser.CanKing.Protos.App;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace CanKingService.Misc;

/// <summary>
/// Authorizes every call against its connection: admin methods need root (Linux) or an
/// elevated administrator (Windows) on a local connection; any other local peer is granted
/// the full API; a remote peer must prove the configured API key.
///
/// Local peers are never matched against the API key, whatever value the client sends in
/// the x-api-key header.
/// </summary>
internal sealed class RemoteAuthInterceptor : Interceptor
{
    private readonly IOptions<CanKingServiceOptions> _options;
    private readonly ILogger<RemoteAuthInterceptor> _logger;

    private const string ApiKeyHeader = "x-api-key";

    /// <summary>
    /// Service methods that change the service itself rather than reading state.
    /// Requires root (Linux) or an elevated administrator (Windows) to call.
    /// </summary>
    internal static readonly FrozenSet<string> AdminMethods = new[]
    {
        "EnableRemoteConnections",
        "DisableRemoteConnections",
        "GenerateCertificate",
    }.Select(name => $"/{AppService.Descriptor.FullName}/{name}").ToFrozenSet(StringComparer.Ordinal);
    internal const string AdminRequiredMessage = "This operation requires root (Linux) or an elevated Administrator (Windows) on the service host. Run the command with sudo or from an elevated prompt.";
    internal const string AdminNotRemoteMessage = "This operation is only available locally on the service host.";

    public RemoteAuthInterceptor(IOptions<CanKingServiceOptions> options, ILogger<RemoteAuthInterceptor> logger)
    {
        _options = options;
        _logger = logger;
    }

    public override Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
        TRequest request, ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation)
    {
        // Authorize throws on denial, so the handler never runs for a rejected call.
        Authorize(context);
        return base.UnaryServerHandler(request, context, continuation);
    }

    public override Task ServerStreamingServerHandler<TRequest, TResponse>(
        TRequest request, IServerStreamWriter<TResponse> responseStream, ServerCallContext context,
        ServerStreamingServerMethod<TRequest, TResponse> continuation)
    {
        Authorize(context);
        return base.ServerStreamingServerHandler(request, responseStream, context, continuation);
    }

    public override Task<TResponse> ClientStreamingServerHandler<TRequest, TResponse>(
        IAsyncStreamReader<TRequest> requestStream, ServerCallContext context,
        ClientStreamingServerMethod<TRequest, TResponse> continuation)
    {
        Authorize(context);
        return base.ClientStreamingServerHandler(requestStream, context, continuation);
    }

    public override Task DuplexStreamingServerHandler<TRequest, TResponse>(
        IAsyncStreamReader<TRequest> requestStream, IServerStreamWriter<TResponse> responseStream, ServerCallContext context,
        DuplexStreamingServerMethod<TRequest, TResponse> continuation)
    {
        Authorize(context);
        return base.DuplexStreamingServerHandler(requestStream, responseStream, context, continuation);
    }

    private void Authorize(ServerCallContext context)
    {
        // Without an HttpContext the connection kind is unknown, so the call is rejected rather
        // than treated as local or remote.
        var http = context.GetHttpContext()
            ?? throw new RpcException(new Status(StatusCode.Internal, "Connection type cannot be determined; request rejected."));

        // Null means no identity was attached to the connection, and Evaluate then treats the
        // caller as remote.
        var localPeer = http.Features.Get<ILocalPeerIdentityFeature>();

        // Only an unset variable falls back to the options; one that is set but empty disables
        // remote access. Both are read on every call.
        var configuredKey = Environment.GetEnvironmentVariable("CANKING_REMOTE_API_KEY") ?? _options.Value.RemoteApiKey;
        // The header carries base64. An absent or undecodable value becomes null and fails the key
        // check.
        var providedKey = MetadataHelper.DecodeBase64Value(context.RequestHeaders.GetValue(ApiKeyHeader));

        if (Evaluate(context.Method, localPeer, configuredKey, providedKey) is { } denied)
        {
            // Only admin-method denials are logged; other rejections just return the status.
            if (AdminMethods.Contains(context.Method))
            {
                _logger.LogWarning("Denied {Method} for {Peer}: {Reason}",
                    context.Method, localPeer?.Description ?? $"remote {http.Connection.RemoteIpAddress}", denied.Detail);
            }

            throw new RpcException(denied);
        }

        // Assigned only after the call passes, before the handler runs.
        FileSystemHelper.CurrentCaller = ResolveFileAccessCaller(localPeer);
    }

    /// <summary>
    /// Maps the caller to the <see cref="FileAccessCaller"/> stored in
    /// <see cref="FileSystemHelper.CurrentCaller"/>: remote when there is no local peer,
    /// otherwise derived from the local peer's identity.
    /// </summary>
    internal static FileAccessCaller ResolveFileAccessCaller(ILocalPeerIdentityFeature? localPeer)
    {
        return localPeer is null
            ? FileAccessCaller.Remote
            : FileAccessCaller.FromLocalPeer(localPeer);
    }

    /// <summary>
    /// Pure allow/deny decision for a call: privilege for admin methods on local peers,
    /// otherwise the constant-time API-key check. Returns null when the call is allowed.
    /// </summary>
    internal static Status? Evaluate(string method, ILocalPeerIdentityFeature? localPeer, string? configuredKey, string? providedKey)
    {
        var isAdmin = AdminMethods.Contains(method);

        if (localPeer is not null)
        {
            // Any local peer gets non-admin methods, including one whose identity could not be
            // resolved; IsPrivileged decides only admin calls.
            if (isAdmin && !localPeer.IsPrivileged)
                return new Status(StatusCode.PermissionDenied, AdminRequiredMessage);

            return null;
        }

        // A remote peer must prove the configured API key.
        if (string.IsNullOrEmpty(configuredKey))
            return new Status(StatusCode.Unauthenticated, "Remote access is not available.");

        // The key is checked before the admin test, so a remote caller without a valid key gets
        // Unauthenticated and never learns which methods are admin-only.
        if (string.IsNullOrEmpty(providedKey) || !CryptographicEquals(configuredKey, providedKey))
            return new Status(StatusCode.Unauthenticated, "Invalid or missing API key.");

        if (isAdmin)
            return new Status(StatusCode.PermissionDenied, AdminNotRemoteMessage);

        return null;
    }

    private static bool CryptographicEquals(string a, string b)
    {
        var bytesA = Encoding.UTF8.GetBytes(a);
        var bytesB = Encoding.UTF8.GetBytes(b);

        // FixedTimeEquals returns false at once for different lengths, so timing can reveal the
        // key's byte length but not its content.
        return CryptographicOperations.FixedTimeEquals(bytesA, bytesB);
    }
}
