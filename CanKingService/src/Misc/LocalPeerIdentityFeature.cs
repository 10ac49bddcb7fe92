using System.Net.Sockets;
using System.Runtime.Versioning;

using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Http.Features;

namespace CanKingService.Misc;

/// <summary>
/// <see cref="ILocalPeerIdentityFeature"/> for a locally connected gRPC caller: the named
/// pipe client's process, read via GetNamedPipeClientProcessId (Windows) or the kernel's
/// peer credentials, read via SO_PEERCRED (Unix).
/// </summary>
internal sealed class LocalPeerIdentityFeature : ILocalPeerIdentityFeature
{
    private readonly Lazy<LocalPeer> _identity;

    private LocalPeerIdentityFeature(Func<LocalPeer> resolve)
    {
        // ExecutionAndPublication runs the resolver at most once, even when several reads on one
        // connection happen at the same time. Resolve catches its own exceptions, so no failure is
        // cached.
        _identity = new Lazy<LocalPeer>(resolve, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public bool IsPrivileged => _identity.Value.IsPrivileged;
    public string? Description => _identity.Value.Description;
    public uint? UnixUid => _identity.Value.UnixUid;
    public string? WindowsSid => _identity.Value.WindowsSid;
    public string? UserName => _identity.Value.UserName;

    /// <summary>
    /// Connection middleware that attaches the local peer identity to each connection it
    /// handles. The identity is resolved lazily, on first use.
    /// </summary>
    public static ConnectionDelegate Middleware(ConnectionDelegate next)
    {
        return connection =>
        {
            // The closure captures the connection's features, so the OS lookup runs only when a
            // property is first read, not when the connection is accepted.
            connection.Features.Set<ILocalPeerIdentityFeature>(new LocalPeerIdentityFeature(() => Resolve(connection.Features)));
            return next(connection);
        };
    }

    /// <summary>Builds an identity that reports a fixed peer, for callers driving the handler directly without a live connection.</summary>
    internal static ILocalPeerIdentityFeature CreateFixed(bool isPrivileged, string description = "test")
    {
        return new LocalPeerIdentityFeature(() => new LocalPeer(isPrivileged, description));
    }

    /// <summary>Builds an identity that reports a fixed <see cref="LocalPeer"/>, including an identity name and SID.</summary>
    internal static ILocalPeerIdentityFeature CreateFixed(LocalPeer peer)
    {
        return new LocalPeerIdentityFeature(() => peer);
    }

    private static LocalPeer Resolve(IFeatureCollection features)
    {
        try
        {
            // Other platforms, and connections without the expected feature, fall through to the
            // unknown-peer result below.
            if (OperatingSystem.IsWindows())
            {
                var feature = features.Get<IConnectionNamedPipeFeature>();
                if (feature is not null)
                    return ResolveNamedPipeClient(feature.NamedPipe);
            }
            else if (OperatingSystem.IsLinux())
            {
                var feature = features.Get<IConnectionSocketFeature>();
                // Only Unix-domain sockets carry peer credentials; a TCP socket falls through to
                // the unknown-peer result.
                if (feature is { Socket.AddressFamily: AddressFamily.Unix })
                    return ResolveUnixSocketPeer(feature.Socket);
            }
        }
        catch (Exception ex)
        {
            return LocalPeer.Unresolved("unresolved local peer (" + ex.GetType().Name + ")");
        }
        return LocalPeer.Unresolved("unknown local peer"); // no recognized named-pipe or Unix-socket feature — treat as unresolved
    }

    /// <summary>Reads the peer credential struct SO_PEERCRED gives a connected Unix domain socket, or null if the read fails.</summary>
    [SupportedOSPlatform("linux")]
    internal static (int Pid, uint Uid)? ReadPeerCredentials(Socket socket) // signed Pid, per POSIX pid_t
    {
        const int SolSocket = 1;    // SOL_SOCKET
        const int SoPeerCred = 17;  // SO_PEERCRED
        // The uid is at byte offset 4, and the gid at offset 8 is not read. BitConverter's host
        // byte order matches the kernel's native struct.
        const int UcredSize = 12;   // struct ucred { pid_t pid; uid_t uid; gid_t gid; }

        var ucredBytes = new byte[UcredSize];
        int read = socket.GetRawSocketOption(SolSocket, SoPeerCred, ucredBytes);
        if (read < UcredSize)
            return null;
        return (BitConverter.ToInt32(ucredBytes, 0), BitConverter.ToUInt32(ucredBytes, 4));
    }

    [SupportedOSPlatform("linux")]
    internal static LocalPeer ResolveUnixSocketPeer(Socket socket)
    {
        var credentials = ReadPeerCredentials(socket);
        if (credentials is not { } peer)
            return LocalPeer.Unresolved("unresolved local peer (short SO_PEERCRED)");

        // Only uid 0 counts as privileged; membership in an admin group does not.
        return new LocalPeer(IsPrivileged: peer.Uid == 0, Description: $"uid={peer.Uid} pid={peer.Pid}", UnixUid: peer.Uid,
            UserName: UnixIpcSocketSecurity.LookupUserName(peer.Uid));
    }

    [SupportedOSPlatform("windows")]
    private static LocalPeer ResolveNamedPipeClient(System.IO.Pipes.NamedPipeServerStream pipe)
    {
        var account = WindowsPipePeer.GetClient(pipe.SafePipeHandle);
        return new LocalPeer(
            IsPrivileged: account.IsElevatedAdministrator,
            Description: $"user={account.Name} pid={account.ProcessId}" + (account.IsElevatedAdministrator ? " (elevated)" : string.Empty),
            WindowsSid: account.Sid,
            UserName: account.Name);
    }
}
