using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace CanKingService.Misc
{
    public static class FileSystemHelper
    {
        private const int BufferSize = 81920;

        /// <summary>
        /// AsyncLocal keeps each operation's caller separate across concurrent requests while still
        /// flowing through awaits.
        /// </summary>
        private static readonly AsyncLocal<FileAccessCaller> _currentCaller = new();

        /// <summary>
        /// The caller of the operation that is currently running, if any.
        /// Flows across awaits.
        /// </summary>
        public static FileAccessCaller? CurrentCaller
        {
            get => _currentCaller.Value;
            set => _currentCaller.Value = value;
        }

        /// <summary>
        /// What <see cref="ResolveCaller"/> falls back on when neither an explicit caller
        /// nor <see cref="CurrentCaller"/> is known.
        /// </summary>
        internal static FileAccessCaller? DefaultCaller { get; set; }

        /// <summary>
        /// Replaces connecting to <c>CanKingFileService</c>. For tests: it must return a
        /// stream that has already been told what to expect.
        /// </summary>
        internal static Func<FileAccessCaller, bool, Stream>? ConnectOverride { get; set; }

        /// <summary>
        /// The caller to check access for: the explicit one, else <see cref="CurrentCaller"/>,
        /// else <see cref="DefaultCaller"/>, else <see cref="FileAccessCaller.None"/> which
        /// refuses everything.
        /// </summary>
        public static FileAccessCaller ResolveCaller(FileAccessCaller? caller = null) =>
            caller ?? CurrentCaller ?? DefaultCaller ?? FileAccessCaller.None;

        /// <summary>
        /// Runs the check as the user by asking <c>CanKingFileService</c>, which
        /// runs as that user. That caps what the service can do on their behalf to
        /// what the user could do themselves.
        /// <para>
        /// Returns null when the check should be run by the service's own easier rules,
        /// for a privileged caller or a remote one.
        /// </para>
        /// <para>
        /// Remote clients stay in the service process: a remote peer needs TLS and a
        /// client-certificate pinning check before the service can answer on its behalf,
        /// so the path is only confined to the configured roots.
        /// </para>
        /// <exception cref="FileAccessDeniedException">
        /// The path is not inside the configured roots, there is no caller, or the user's
        /// file service could not be reached.
        /// </exception>
        /// </summary>
        private static Stream? OpenRoute(FileAccessCaller caller, string path, bool asynchronous, Microsoft.Extensions.Logging.ILogger? logger)
        {
            switch (caller.Kind)
            {
                // Returning null means the caller in hand runs the operation inside the service
                // process.
                case FileAccessCallerKind.LocalPrivileged:
                    // The caller has nothing to gain: they are the service itself,
                    // an administrator, a Service account, an admin account,
                    // or an inherited administrator.
                    // Check it here with the service's own easier rules.
                    return null;
                case FileAccessCallerKind.Remote:
                    // Remote peers need TLS and pinned-key checks before the service
                    // can answer on their behalf.  Until then, stay in the service
                    // process and keep the root confinement that protects other keys.
                    FileAccessRoot.EnsureContains(path);
                    return null;
                case FileAccessCallerKind.LocalUser:
                    try
                    {
                        // The test override wins; when it is unset or returns null, the real
                        // endpoint is used.
                        return ConnectOverride?.Invoke(caller, asynchronous)
                            ?? FileServiceEndpoint.Connect(caller, asynchronous, message => logger?.LogWarning("{Message}", message));
                    }
                    catch (FileAccessDeniedException)
                    {
                        // Denials from the endpoint already name the caller and are passed on
                        // unchanged.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Never answer a local user's check as the looser user.
                        throw FileAccessDeniedException.FileServiceUnavailable(caller, ex);
                    }
            }
            // Reached for any caller kind not listed above, including the caller that refuses
            // everything.
            throw FileAccessDeniedException.NoCaller();
        }

        /// <summary>
        /// Runs a yes/no check the way <see cref="OpenRoute"/> decides to:
        /// in the service by its own easier rules unless there is a user.
        /// </summary>
        private static bool Check(string operation, string path, FileAccessCaller? caller, Microsoft.Extensions.Logging.ILogger? logger, Func<bool> direct)
        {
            FileAccessCaller resolved = ResolveCaller(caller);
            Stream? client;
            try
            {
                // The routing decision itself can deny; that is logged and answered as false.
                client = OpenRoute(resolved, path, asynchronous: true, logger);
            }
            catch (FileAccessDeniedException ex)
            {
                logger?.LogWarning("{Operation}({Path}) for {Caller} denied: {Reason}", operation, path, resolved.Description, ex.Message);
                return false;
            }
            if (client is null)
            {
                return direct();
            }
            using (client)
            {
                try
                {
                    string response = Request(client, operation, path);
                    // A reply is "Success: " followed by a bool; index 9 is the length of that
                    // prefix.
                    if (response.StartsWith("Success: ", StringComparison.Ordinal) && bool.TryParse(response[9..], out bool result))
                    {
                        logger?.LogDebug("{Operation}({Path}) = {Result} via CanKingFileService", operation, path, result);
                        return result;
                    }
                    logger?.LogWarning("CanKingFileService gave an unexpected answer to {Operation}({Path}): {Response}", operation, path, response);
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException)
                {
                    logger?.LogWarning("Communication with CanKingFileService failed for {Operation}({Path}): {Error}", operation, path, ex.Message);
                }
            }
            // Reached when the service answered something other than a parsable success, or the
            // stream failed.
            return false;
        }

        public static bool DirectoryExists(string directoryPath, Microsoft.Extensions.Logging.ILogger? logger = null, FileAccessCaller? caller = null)
            => Check("directory-exists", directoryPath, caller, logger, () => Directory.Exists(directoryPath));

        public static bool FileExists(string filePath, Microsoft.Extensions.Logging.ILogger? logger = null, FileAccessCaller? caller = null)
            => Check("file-exists", filePath, caller, logger, () => File.Exists(filePath));

        /// <summary>
        /// Checks whether a directory is writable by attempting to create a temporary file.
        /// When <paramref name="caller"/> is a local user, it asks
        /// <c>CanKingFileService</c> whether that user may write there: a directory the
        /// service can write to but the user cannot is not a directory that may be used,
        /// because the next attempted write from the un-privileged user will still fail.
        /// </summary>
        public static bool IsDirectoryWritable(string directory, bool throwIfFails = false, FileAccessCaller? caller = null)
        {
            // When the check goes through the file service, throwIfFails only produces this
            // generic exception, not the underlying cause.
            bool result = Check("is-directory-writable", directory, caller, null, () => IsDirectoryWritableDirect(directory, throwIfFails));
            if (!result && throwIfFails)
            {
                throw new UnauthorizedAccessException("Directory is not writable: " + directory);
            }
            return result;
        }

        private static bool IsDirectoryWritableDirect(string directory, bool throwIfFails)
        {
            string tempFile = Path.Combine(directory, Path.GetRandomFileName());
            try
            {
                // A one-byte buffer and DeleteOnClose leave nothing behind when the create
                // succeeds.
                using (File.Create(tempFile, 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch
            {
                if (throwIfFails)
                {
                    throw;
                }
                return false;
            }
        }

        public static bool IsDirectoryOfFileWritable(string file, bool throwIfFails = false, FileAccessCaller? caller = null)
        {
            try
            {
                // The full path is needed so that a bare file name still yields its containing
                // directory.
                string filePath = Path.GetFullPath(file);
                string? directory = Path.GetDirectoryName(filePath);
                // A root path has no directory name, so it counts as invalid.
                if (string.IsNullOrWhiteSpace(directory))
                {
                    if (throwIfFails)
                    {
                        throw new ArgumentException("Invalid path");
                    }
                    return false;
                }
                return IsDirectoryWritable(directory, throwIfFails, caller);
            }
            catch
            {
                if (throwIfFails)
                {
                    throw;
                }
                return false;
            }
        }

        public static void DeleteFile(string filePath, Microsoft.Extensions.Logging.ILogger logger, FileAccessCaller? caller = null)
        {
            using Stream? client = OpenRoute(ResolveCaller(caller), filePath, asynchronous: true, logger);
            // A privileged or remote caller deletes in the service process; a local user deletes
            // through their own service.
            if (client is null)
            {
                File.Delete(filePath);
                return;
            }
            EnsureSuccess(Request(client, "delete-file", filePath));
        }

        public static void CopyFileSystemToUser(string sourcePath, string destPath, Microsoft.Extensions.Logging.ILogger logger, FileAccessCaller? caller = null)
        {
            StreamFileSystemToUser(sourcePath, destPath, logger, ResolveCaller(caller));
        }

        /// <summary>
        /// Copies a file to a local <em>user</em> in place of a move, so that ownership
        /// and permissions stay with that user, then deletes the source.
        /// </summary>
        /// <remarks>
        /// The copy is the part that has to run as the user because otherwise their files
        /// would come out owned by the service account.
        /// <para>
        /// There is a window where the destination exists and the source has not gone yet.
        /// </para>
        /// </remarks>
        public static void MoveFileSystemToUser(string sourcePath, string destPath, Microsoft.Extensions.Logging.ILogger logger, FileAccessCaller? caller = null)
        {
            // The delete of the source runs in the service process, not as the user, because the
            // source is on the system side.
            FileAccessCaller resolved = ResolveCaller(caller);
            StreamFileSystemToUser(sourcePath, destPath, logger, resolved);
            logger.LogDebug("Deleting source file after successful copy: {sourcePath}", sourcePath);
            File.Delete(sourcePath);
        }

        private static void StreamFileSystemToUser(string sourcePath, string destPath, Microsoft.Extensions.Logging.ILogger logger, FileAccessCaller caller)
        {
            using Stream? client = OpenRoute(caller, destPath, asynchronous: false, logger);
            if (client is null)
            {
                // Overwrites an existing destination, then hands it to the privileged caller it
                // was written for.
                File.Copy(sourcePath, destPath, true);
                SetFilePermissions(destPath, caller, logger);
                return;
            }
            // The size is read before the file is opened, so a source that grows or shrinks
            // meanwhile would not match the announced length.
            long size = new FileInfo(sourcePath).Length;
            WriteLineToStream(client, JsonSerializer.Serialize(new FileRequest { Operation = "write", FilePath = destPath }));
            // Wire format: a JSON request line, then an 8-byte little-endian length, then exactly
            // that many bytes; e.g. a 100000-byte file sends the length 100000 and then two full
            // 81920-byte buffers' worth split as needed.
            Span<byte> lengthPrefix = stackalloc byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(lengthPrefix, size);
            client.Write(lengthPrefix);
            using (FileStream source = File.OpenRead(sourcePath))
            {
                source.CopyTo(client, bufferSize: BufferSize);
            }
            client.Flush();
            // The service answers once after it has all the bytes, so the reply is read only after
            // the flush.
            EnsureSuccess(ReadLineFromStream(client));
        }

        public static void CopyFileUserToSystem(string sourcePath, string destPath,
            CancellationToken cancellationToken = default, IProgress<FileCopyProgress>? progress = null, FileAccessCaller? caller = null)
        {
            StreamFileUserToSystem(sourcePath, destPath, ResolveCaller(caller), cancellationToken, progress);
        }

        /// <summary>
        /// Moves a file from a local <em>user</em> into the system: copies it, then
        /// deletes the source as that user.
        /// </summary>
        /// <remarks>
        /// There is a window where both exist.
        /// </remarks>
        public static void MoveFileUserToSystem(string sourcePath, string destPath, Microsoft.Extensions.Logging.ILogger logger, FileAccessCaller? caller = null)
        {
            FileAccessCaller resolved = ResolveCaller(caller);
            // The copy here gets no cancellation or progress; only the delete afterwards runs as
            // the user.
            StreamFileUserToSystem(sourcePath, destPath, resolved);
            DeleteFile(sourcePath, logger, resolved);
        }

        /// <summary>
        /// Reads a whole file as the caller, through a temporary copy made the way
        /// <see cref="CopyFileUserToSystem"/> makes it.
        /// </summary>
        public static byte[] ReadAllBytes(string filePath, FileAccessCaller? caller = null)
        {
            string tempPath = Path.GetTempFileName();
            try
            {
                StreamFileUserToSystem(filePath, tempPath, ResolveCaller(caller));
                return File.ReadAllBytes(tempPath);
            }
            finally
            {
                File.Delete(tempPath);
            }
        }

        private static void StreamFileUserToSystem(string sourcePath, string destPath, FileAccessCaller caller,
            CancellationToken cancellationToken = default, IProgress<FileCopyProgress>? progress = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using Stream? client = OpenRoute(caller, sourcePath, asynchronous: false, logger: null);
            if (client is null)
            {
                CopyDirectly(sourcePath, destPath, progress);
                return;
            }
            string response = Request(client, "read", sourcePath);
            // A success reply carries the byte count that follows on the stream; any other reply
            // is turned into an error, by EnsureSuccess for "Error: " replies and by the next line
            // otherwise.
            if (!response.StartsWith("Success: ", StringComparison.Ordinal) || !long.TryParse(response[9..], out long size))
            {
                EnsureSuccess(response);
                throw new IOException($"CanKingFileService gave an unexpected answer when reading {sourcePath}: {response}");
            }
            using FileStream destination = new(destPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: BufferSize);
            if (size <= 0)
            {
                progress?.Report(new FileCopyProgress(0, 0));
                return;
            }
            byte[] buffer = new byte[BufferSize];
            long remaining = size;
            progress?.Report(new FileCopyProgress(0, size));
            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Never asks for more than announced, so bytes past the file's end are left on the
                // stream.
                int wanted = (int)Math.Min(remaining, buffer.Length);
                int read = client.Read(buffer, 0, wanted);
                // A zero read means the service closed early; the partly written destination is
                // left in place.
                if (read == 0)
                {
                    throw new IOException($"CanKingFileService stopped after {size - remaining} of {size} bytes of {sourcePath}.");
                }
                destination.Write(buffer, 0, read);
                remaining -= read;
                progress?.Report(new FileCopyProgress(size - remaining, size));
            }
        }

        private static void CopyDirectly(string sourcePath, string destPath, IProgress<FileCopyProgress>? progress)
        {
            File.Copy(sourcePath, destPath, true);
            if (progress is null)
            {
                return;
            }
            // The length is read from the destination after the copy, for a single completed
            // report.
            long size = new FileInfo(destPath).Length;
            progress.Report(new FileCopyProgress(size, size));
        }

        /// <summary>
        /// Gives a file written by the service to the caller it was written for,
        /// so it does not stay with the service account.
        /// </summary>
        /// <remarks>
        /// Only applies to privileged callers; well-known system and administrator
        /// accounts and root are left alone.
        /// <para>
        /// Other users are deliberately not let in.
        /// </para>
        /// </remarks>
        public static void SetFilePermissions(string filePath, FileAccessCaller caller, Microsoft.Extensions.Logging.ILogger logger)
        {
            // Local users wrote the file as themselves and remote callers have no local account to
            // hand it to, so only privileged callers need this.
            if (caller.Kind != FileAccessCallerKind.LocalPrivileged)
            {
                return;
            }
            try
            {
                if (OperatingSystem.IsWindows() && caller.WindowsSid is not null)
                {
                    SecurityIdentifier sid = new(caller.WindowsSid);
                    // These accounts already have access, so no rule is added for them.
                    if (sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
                        || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                        || sid.IsWellKnown(WellKnownSidType.NetworkServiceSid)
                        || sid.IsWellKnown(WellKnownSidType.LocalServiceSid))
                    {
                        return;
                    }
                    FileInfo info = new(filePath);
                    FileSecurity access = info.GetAccessControl();
                    // The rule is added to the existing ACL; nothing is removed.
                    access.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.ListDirectory | FileSystemRights.CreateFiles |
                            FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes |
                            FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes |
                            FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions,
                            AccessControlType.Allow));
                    info.SetAccessControl(access);
                    logger.LogDebug("Gave {Caller} access to {File}", caller.Description, filePath);
                }
                else if (OperatingSystem.IsLinux() && caller.UnixUid is uint uid && uid != 0
                        && NativeMethods.chown(filePath, uid, uint.MaxValue) != 0)
                {
                    logger.LogDebug("Could not give {File} to uid {Uid} (errno {Errno})", filePath, uid, Marshal.GetLastPInvokeError());
                }
            }
            catch (Exception ex)
            {
                logger.LogDebug("SetFilePermissions failed: {error}", ex.Message);
            }
        }

        public static async Task WatchFileAsync(string filePath, Action onChanged, Action onDeleted, CancellationToken cancellationToken = default, FileAccessCaller? caller = null)
        {
            Stream? client = OpenRoute(ResolveCaller(caller), filePath, asynchronous: true, null);
            if (client is null)
            {
                await WatchFileDirectAsync(filePath, onChanged, onDeleted, cancellationToken).ConfigureAwait(false);
                return;
            }
            try
            {
                // The service confirms the watch once, then sends one line per event until the
                // stream closes.
                EnsureSuccess(Request(client, "watch", filePath));
                while (!cancellationToken.IsCancellationRequested)
                {
                    string? response;
                    try
                    {
                        // Cancellation or a broken stream both end the watch without an exception.
                        response = await ReadLineFromStreamAsync(client, cancellationToken).ConfigureAwait(false);
                    }
                    catch
                    {
                        break;
                    }
                    // A closed stream and a blank line both end the watch; other unknown lines are
                    // ignored.
                    if (string.IsNullOrEmpty(response))
                    {
                        break;
                    }
                    if (response == "Changed")
                    {
                        onChanged();
                    }
                    else if (response == "Deleted")
                    {
                        onDeleted();
                    }
                }
            }
            finally
            {
                await client.DisposeAsync().ConfigureAwait(false);
            }
        }

        private static async Task WatchFileDirectAsync(string filePath, Action onChanged, Action onDeleted, CancellationToken cancellationToken)
        {
            using FileSystemWatcher watcher = new(Path.GetDirectoryName(filePath) ?? string.Empty, Path.GetFileName(filePath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            watcher.Changed += (_, _) => onChanged();
            watcher.Deleted += (_, _) => onDeleted();
            watcher.EnableRaisingEvents = true;
            try
            {
                // Keeps the watcher alive until cancelled; with no token this waits forever.
                await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Stop watching when the caller cancels.
            }
        }

        private sealed class FileRequest
        {
            public string Operation { get; set; } = "";
            public string FilePath { get; set; } = "";
        }

        private static string Request(Stream client, string operation, string path)
        {
            WriteLineToStream(client, JsonSerializer.Serialize(new FileRequest { Operation = operation, FilePath = path }));
            return ReadLineFromStream(client);
        }

        private static void EnsureSuccess(string response)
        {
            if (response.StartsWith("Success: ", StringComparison.Ordinal))
            {
                return;
            }
            // "Error: " is seven characters; its message is passed on without the prefix.
            throw new IOException(response.StartsWith("Error: ", StringComparison.Ordinal)
                ? response[7..]
                : "CanKingFileService gave an unexpected answer: " + response);
        }

        private static class NativeMethods
        {
            [DllImport("libc", EntryPoint = "chown", SetLastError = true)]
            public static extern int chown([MarshalAs(UnmanagedType.LPUTF8Str)] string path, uint owner, uint group);
        }

        /// <summary>
        /// Reads one byte at a time so that no bytes after the newline are consumed; the raw file
        /// data that follows a reply must stay on the stream. End of stream returns what was read
        /// so far, possibly empty.
        /// </summary>
        private static string ReadLineFromStream(Stream stream)
        {
            List<byte> bytes = new(256);
            byte[] buf = new byte[1];
            while (stream.Read(buf, 0, 1) == 1)
            {
                if (buf[0] == '\n')
                {
                    break;
                }
                bytes.Add(buf[0]);
            }
            return System.Text.Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        private static async Task<string?> ReadLineFromStreamAsync(Stream stream, CancellationToken cancellationToken)
        {
            List<byte> bytes = new(256);
            byte[] buf = new byte[1];
            while (await stream.ReadAsync(buf, cancellationToken).ConfigureAwait(false) == 1)
            {
                if (buf[0] == '\n')
                {
                    return System.Text.Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
                }
                bytes.Add(buf[0]);
            }
            // Null means the stream ended with nothing read; a last line without a newline is
            // still returned.
            return bytes.Count == 0 ? null : System.Text.Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        private static void WriteLineToStream(Stream stream, string line)
        {
            // The service reads one JSON request per line; the serializer escapes newlines inside
            // strings, so a path cannot split the line.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
