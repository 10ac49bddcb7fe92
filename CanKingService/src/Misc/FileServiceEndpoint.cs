/*
 * Opens a stream to one local user's file service and refuses it unless the process on the other
 * end runs as that user. Connect picks the platform. On Windows, given a SID, it opens a named
 * pipe and compares the pipe server's SID. On Linux, given a uid, it walks candidate socket
 * directories, skipping any that are missing, not private to that uid, or whose socket is not
 * owned by it, and then checks the peer credentials after connecting. Both low-level connectors
 * dispose their pipe or socket before rethrowing, so the caller owns a stream only on success.
 */
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace CanKingService.Misc
{
    internal static class FileServiceEndpoint
    {
        /// <summary>
        /// Bounds only the named-pipe connect wait; the Unix socket connect below is given no
        /// timeout.
        /// </summary>
        private const int ConnectTimeoutMilliseconds = 500;

        public static Stream Connect(FileAccessCaller caller, bool asynchronous, Action<string>? log = null)
        {
            if (OperatingSystem.IsWindows() && caller.WindowsSid is not null)
            {
                return ConnectWindows(caller, caller.WindowsSid, asynchronous, log);
            }
            if (OperatingSystem.IsLinux() && caller.UnixUid is uint uid)
            {
                return ConnectLinux(caller, uid, log);
            }
            // Reached when neither branch fits, for example a Windows caller with no SID or a
            // Linux caller with no uid.
            throw FileAccessDeniedException.FileServiceUnavailable(caller, null);
        }

        [SupportedOSPlatform("linux")]
        private static Stream ConnectLinux(FileAccessCaller caller, uint uid, Action<string>? log)
        {
            Exception? last = null;
            foreach (string directory in UnixIpcSocketSecurity.FileServiceSocketDirectories(uid, caller.UserName))
            {
                try
                {
                    // A directory that does not exist is skipped without a log entry.
                    if (UnixIpcSocketSecurity.LStat(directory) is null)
                    {
                        continue;
                    }
                    if (!UnixIpcSocketSecurity.IsPrivateDirectoryOwnedBy(directory, uid))
                    {
                        log?.Invoke($"Ignoring {directory} for {caller.Description}: it is not a private directory owned by uid {uid}.");
                        continue;
                    }
                    string path = Path.Combine(directory, "cankingfileservice.sock");
                    // A socket not owned by the uid is skipped silently, unlike a bad directory,
                    // which is logged.
                    if (!UnixIpcSocketSecurity.IsSocketOwnedBy(path, uid))
                    {
                        continue;
                    }
                    return ConnectUnixSocket(path, uid);
                }
                catch (Exception ex) when (ex is IOException or SocketException or UnauthorizedAccessException)
                {
                    // Only IO, socket and access errors move on to the next directory; the last
                    // one becomes the inner exception if no directory works.
                    last = ex;
                    log?.Invoke($"Could not use the file service of {caller.Description} in {directory}: {ex.Message}");
                }
            }
            throw FileAccessDeniedException.FileServiceUnavailable(caller, last);
        }

        [SupportedOSPlatform("linux")]
        internal static Stream ConnectUnixSocket(string path, uint expectedUid)
        {
            Socket socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                socket.Connect(new UnixDomainSocketEndPoint(path));
                var credentials = LocalPeerIdentityFeature.ReadPeerCredentials(socket);
                // A null credential result and a uid mismatch are both refused; a socket file
                // owned by the uid does not show which process accepted the connection.
                if (credentials is not (_, var peerUid) || peerUid != expectedUid)
                {
                    throw new UnauthorizedAccessException($"The process listening on {path} runs as uid {credentials?.Item2.ToString() ?? "unknown"}, not uid {expectedUid}.");
                }
                // The stream owns the socket, so disposing the returned stream closes it.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        [SupportedOSPlatform("windows")]
        private static Stream ConnectWindows(FileAccessCaller caller, string sid, bool asynchronous, Action<string>? log)
        {
            try
            {
                // Only the non-elevated pipe name for this SID is tried.
                return ConnectNamedPipe(IpcConnection.FileServicePipeName(sid, elevated: false), sid, asynchronous);
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                log?.Invoke($"Could not use the file service of {caller.Description}: {ex.Message}");
                throw FileAccessDeniedException.FileServiceUnavailable(caller, ex);
            }
        }

        [SupportedOSPlatform("windows")]
        internal static Stream ConnectNamedPipe(string pipeName, string expectedSid, bool asynchronous)
        {
            // Identification level lets the server learn the client's identity without
            // impersonating it.
            NamedPipeClientStream stream = new(".", pipeName, PipeDirection.InOut, asynchronous ? PipeOptions.Asynchronous : PipeOptions.None, TokenImpersonationLevel.Identification);
            try
            {
                stream.Connect(ConnectTimeoutMilliseconds);
                string actual = WindowsPipePeer.GetServer(stream.SafePipeHandle).Sid;
                // SIDs are compared case-insensitively.
                if (!string.Equals(actual, expectedSid, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnauthorizedAccessException($"The process serving pipe {pipeName} runs as {actual}, not as {expectedSid}.");
                }
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }
    }
}
