using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CanKingService.Misc;

/// <summary>
/// Chooses the local transport per platform: named pipes on Windows, Unix domain socket files
/// elsewhere.
/// </summary>
internal static class IpcConnection
{
    /// <summary>
    /// On Windows the connect attempt gives up after 500 ms with a TimeoutException. On other
    /// platforms the connect fails at once when no socket file or listener exists.
    /// </summary>
    public static Stream Connect(string name, bool asynchronous = true)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var pipeOptions = asynchronous ? PipeOptions.Asynchronous : PipeOptions.None;
            var stream = new NamedPipeClientStream(".", name, PipeDirection.InOut, pipeOptions);
            // This bounded wait lets a caller tell "service not running" from a hang; without it
            // Connect would block until a server appears.
            stream.Connect(500);
            return stream;
        }
        else
        {
            var path = GetSocketPath(name);
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(path));
            // The stream owns the socket, so disposing the returned stream also closes the
            // connection.
            return new NetworkStream(socket, ownsSocket: true);
        }
    }

    /// <summary>
    /// currentUserOnly applies only to the Unix listener; the Windows pipe listener ignores it.
    /// </summary>
    public static IListener CreateListener(string name, bool currentUserOnly = false)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new WindowsNamedPipeListener(name);
        }
        else
        {
            return new UnixDomainSocketListener(name, currentUserOnly);
        }
    }

    /// <summary>
    /// Blocks the calling thread until one client connects. The listener is then disposed, which on
    /// Unix deletes the socket file, so only that single connection is ever accepted.
    /// </summary>
    public static Stream Listen(string name, bool currentUserOnly = false)
    {
        using var listener = CreateListener(name, currentUserOnly);
        return listener.AcceptAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Base name of the File Service's IPC endpoints.
    /// </summary>
    public const string FileServiceName = "cankingfileservice";

    /// <summary>
    /// Name of the per-user single-instance lock for the File Service.
    /// </summary>
    public const string FileServiceLockName = $"{FileServiceName}-v2.lock";

    /// <summary>
    /// Qualifies Windows named pipe names with the user name (and an <c>-admin</c> suffix when elevated) to keep different users separate.
    /// </summary>
    public static string QualifyPerUserName(string name)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return name;
        }

        // Example: user "Jane.Doe" in an elevated process gives "name-JaneDoe-admin". Elevated and
        // normal processes of one user therefore never share an endpoint.
        return $"{name}-{SanitizeForPipeName(Environment.UserName)}{(IsElevatedWindowsProcess.Value ? "-admin" : string.Empty)}";
    }

    /// <summary>
    /// Computed once per process; any failure reading the token counts as not elevated.
    /// </summary>
    private static readonly Lazy<bool> IsElevatedWindowsProcess = new(() =>
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity)
                .IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    });

    /// <summary>
    /// Each AcceptAsync call yields one connected stream; the caller owns and disposes it.
    /// </summary>
    public interface IListener : IDisposable
    {
        Task<Stream> AcceptAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// A new server pipe instance is created per accept, so many clients can be served concurrently
    /// up to the system limit. Dispose has nothing to release because only accepted instances
    /// exist, and the caller owns those.
    /// </summary>
    private sealed class WindowsNamedPipeListener(string name) : IListener
    {
        public async Task<Stream> AcceptAsync(CancellationToken cancellationToken = default)
        {
            var server = new NamedPipeServerStream(
                name,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

            try
            {
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                return server;
            }
            catch
            {
                // A cancelled or failed wait would otherwise leak the unconnected pipe instance.
                server.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
        }
    }

    private sealed class UnixDomainSocketListener : IListener
    {
        /// <summary>
        /// isPath treats name as a full socket path; otherwise it is resolved in the per-user
        /// socket directory.
        /// </summary>
        public UnixDomainSocketListener(string name, bool currentUserOnly = false, bool isPath = false)
        {
            _path = isPath ? name : GetSocketPath(name);
            // Bind fails if the socket file already exists, so a leftover file is removed first.
            // This also removes the file of a live listener with the same name.
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }

            _socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            _socket.Bind(new UnixDomainSocketEndPoint(_path));
            if (currentUserOnly && !OperatingSystem.IsWindows())
            {
                // The mode is set after Bind because Bind creates the file. Until then it carries
                // the default permissions.
                File.SetUnixFileMode(_path, UnixFileMode.UserWrite | UnixFileMode.UserRead);
            }
            // Backlog of 128 pending connections.
            _socket.Listen(128);
        }

        public async Task<Stream> AcceptAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            var clientSocket = await _socket.AcceptAsync(cancellationToken).ConfigureAwait(false);
            return new NetworkStream(clientSocket, ownsSocket: true);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _socket.Dispose();
            // The socket file outlives the socket, so it is deleted here; otherwise the next Bind
            // would find a stale file.
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }

        private readonly string _path;
        private readonly Socket _socket;
        private bool _disposed;
    }

    /// <summary>
    /// Name under which the File Service listens for its owner.
    /// </summary>
    public static string FileServicePipeName(string userSid, bool elevated) =>
        $"{FileServiceName}-{userSid}{(elevated ? "-admin" : string.Empty)}";

    /// <summary>
    /// Creates the File Service's own dedicated listener: a per-owner endpoint.
    /// The pipe name embeds the current user's SID and token elevation, so
    /// several File Service instances of different owners coexist on one machine.
    /// </summary>
    public static IListener CreateFileServiceListener()
    {
        // On Windows the owner is identified by SID and elevation. On Unix it is identified by a
        // socket path that only the owner can reach.
        if (OperatingSystem.IsWindows())
        {
            return new WindowsNamedPipeListener(OwnFileServicePipeName());
        }

        return new UnixDomainSocketListener(OwnFileServiceSocketPath(), currentUserOnly: true, isPath: true);
    }

    /// <summary>
    /// Connects to the File Service of the current user. Throws when the File Service
    /// is not running.
    /// </summary>
    public static Stream ConnectToOwnFileService()
    {
        if (OperatingSystem.IsWindows())
        {
            // Same 500 ms bound as Connect, so a missing service surfaces as a timeout instead of
            // a hang.
            var pipe = new NamedPipeClientStream(".", OwnFileServicePipeName(), PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(500);
            return pipe;
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            socket.Connect(new UnixDomainSocketEndPoint(OwnFileServiceSocketPath()));
        }
        catch
        {
            // Without this the socket handle would leak whenever no listener exists.
            socket.Dispose();
            throw;
        }
        return new NetworkStream(socket, ownsSocket: true);
    }

    /// <summary>
    /// Pipe name of the current user's File Service, based on the user's SID and elevation.
    /// </summary>
    private static string OwnFileServicePipeName()
    {
        if (!OperatingSystem.IsWindows())
        {
            // Linux owner is keyed by socket path, not by the pipe name.
            throw new PlatformNotSupportedException();
        }
        using var identity = WindowsIdentity.GetCurrent();
        // A SID, unlike the user name, never needs sanitizing and is unique per account.
        var userSid = (identity.User?.Value)
            ?? throw new InvalidOperationException("The current Windows account has no SID.");
        return FileServicePipeName(userSid, IsElevatedWindowsProcess.Value);
    }

    private static string OwnFileServiceSocketPath()
    {
        // Non-Linux Unix systems use the shared socket directory, not the per-user File Service
        // directory.
        if (!OperatingSystem.IsLinux())
        {
            return GetSocketPath(FileServiceName);
        }
        var dir = UnixIpcSocketSecurity.FileServiceSocketDirectoryForCurrentUser();
        // Restricts the directory to owner read, write and search before the socket path inside it
        // is used.
        UnixIpcSocketSecurity.PrepareSocketDirectory(
            dir, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead, _ => { });
        return Path.Combine(dir, "cankingfileservice.sock");
    }

    /// <summary>
    /// Named pipe names admit only a limited character set, so the account name is reduced to its
    /// letters and digits. The elevation state is appended by the caller.
    /// </summary>
    private static string SanitizeForPipeName(string userName)
    {
        var sanitized = new string(userName.Where(char.IsLetterOrDigit).ToArray());
        // An empty result would produce a name ending in "-", so "user" is substituted. Example:
        // "é" survives, since char.IsLetterOrDigit accepts non-ASCII letters.
        return sanitized.Length > 0 ? sanitized : "user";
    }

    /// <summary>
    /// Makes the current process the single owner of a per-user lock endpoint.
    /// The lock is held until the returned object is disposed.
    /// </summary>
    /// <exception cref="InvalidOperationException">Another instance already owns the endpoint.</exception>
    public static IDisposable AcquireSingleInstanceLock(string lockName)
    {
        // The returned object is the lock. It must be kept alive and disposed only to release the
        // lock.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // A pipe allowing a single server instance can be created only once;
            // qualification gives each user its own name.
            var qualifiedName = QualifyPerUserName(lockName);
            try
            {
                // With maxNumberOfServerInstances 1, a second create of the same name throws
                // IOException, and that failure is the "already running" signal.
                return new NamedPipeServerStream(
                    qualifiedName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.None);
            }
            catch (IOException e)
            {
                throw new InvalidOperationException(
                    "Another instance is already running for the current user.", e);
            }
        }
        else
        {
            var path = GetSocketPath(lockName);
            // The check is not atomic: two processes starting together can both find the file
            // stale. Bind then fails for one of them with SocketException, not
            // InvalidOperationException.
            if (File.Exists(path))
            {
                // Connect is the cross-process test of whether the socket file is bound and
                // backed by a live listener instead of a stale leftover of a crashed process.
                if (IsSocketLive(path))
                {
                    throw new InvalidOperationException("Another instance is already running for the current user.");
                }
                File.Delete(path);
            }

            var server = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                server.Bind(new UnixDomainSocketEndPoint(path));
                // Owner-only read and write, so other users cannot connect to the lock socket and
                // make it look live.
                File.SetUnixFileMode(path, UnixFileMode.UserWrite | UnixFileMode.UserRead);
                // Backlog of 1 is enough, since the socket only needs to accept probe connections.
                server.Listen(1);
                return new UnixLock(server, path);
            }
            catch
            {
                server.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Whether a process is currently listening on the unix domain socket endpoint.
    /// </summary>
    private static bool IsSocketLive(string path)
    {
        // Non-blocking, so probing a listener whose backlog is full cannot hang startup.
        using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)
        {
            Blocking = false,
        };
        try
        {
            probe.Connect(new UnixDomainSocketEndPoint(path));
            return true;
        }
        catch (SocketException e) when (e.SocketErrorCode is SocketError.WouldBlock or SocketError.InProgress)
        {
            // Non-blocking connect toward a busy listener: will-block means live.
            return true;
        }
        catch (SocketException)
        {
            // Refused or missing-file errors mean no process is bound, so the file is stale.
            return false;
        }
    }

    private sealed class UnixLock(Socket socket, string path) : IDisposable
    {
        private readonly Socket _socket = socket;
        private readonly string _path = path;
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _socket.Dispose();
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
    }

    /// <summary>
    /// Ensures the directory exists (on Linux with owner-only mode) on every call, before the path
    /// is returned.
    /// </summary>
    private static string GetSocketPath(string name)
    {
        var directory = GetSocketDirectory();
        if (OperatingSystem.IsLinux())
        {
            UnixIpcSocketSecurity.PrepareSocketDirectory(
                directory, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead, _ => { });
        }
        else
        {
            Directory.CreateDirectory(directory);
        }

        return Path.Combine(directory, $"{name}.sock");
    }

    /// <summary>
    /// Directory holding this user's IPC endpoints. On Linux the XDG runtime dir serves only
    /// when it is owned by the current user; otherwise the user's own runtime directory is used,
    /// and last a per-user folder in the temporary directory.
    /// </summary>
    internal static string GetSocketDirectory()
    {
        var runtimeDir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // On non-Linux platforms XDG_RUNTIME_DIR is trusted without an ownership check.
        if (!string.IsNullOrEmpty(runtimeDir)
            && (!OperatingSystem.IsLinux() || UnixIpcSocketSecurity.IsOwnedByCurrentUser(runtimeDir)))
        {
            return Path.Combine(runtimeDir, "canking");
        }
        if (OperatingSystem.IsLinux())
        {
            var runDir = UnixIpcSocketSecurity.OwnRuntimeDirectory();
            if (runDir is not null)
            {
                return Path.Combine(runDir, "canking");
            }
        }
        // Per-user folder inside the temporary directory.
        return Path.Combine(Path.GetTempPath(), $"canking-{Environment.UserName}");
    }
}
