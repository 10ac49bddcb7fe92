namespace CanKingService.Services;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CanKingService.Misc;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.FileSystem;
using Microsoft.Extensions.Options;
using static Kvaser.CanKing.Protos.FileSystem.FileSystemService;

/// <summary>
/// Provides access to files and directories on the local system for the
/// extensions and workspaces. Access is confined to the configured root
/// directory (see <see cref="CanKingServiceOptions.FileAccessRootPath"/>).
/// </summary>
public sealed class FileSystemService : FileSystemServiceBase {

    /// <summary>
    /// Exposed so other code can refer to the same default root without resolving options.
    /// </summary>
    internal static readonly string DefaultFileAccessRootPath = FileAccessRoot.DefaultPath;

    private readonly IOptions<CanKingServiceOptions> _options;

    public FileSystemService(IOptions<CanKingServiceOptions> options) {
        _options = options;
    }

    /// <summary>
    /// Resolved on every request, so a changed FileAccessRootPath option takes effect without a
    /// restart.
    /// </summary>
    private string GetConfiguredRoot() => FileAccessRoot.Resolve(this._options.Value.FileAccessRootPath);

    // Containment test used only for request validation (clear gRPC error)
    // where the target need not exist yet, or exist as a directory.
    private static bool IsUnderRoot(string path, string root) {
        // EnsureContains signals rejection by throwing; this turns that into a bool so each RPC
        // can choose its own error form.
        try {
            FileAccessRoot.EnsureContains(path, root);
            return true;
        } catch (FileAccessDeniedException) {
            return false;
        }
    }

    /// <summary>
    /// Gets the directory whose contents are exposed to the extensions.
    /// </summary>
    /// <returns></returns>
    public override Task<GetRootResponse> GetRoot(Empty request, ServerCallContext context) {
        GetRootResponse response = new();
        string root = this.GetConfiguredRoot();
        // The root is created on demand, so a fresh install returns a usable directory instead of
        // a missing one.
        if (!Directory.Exists(root)) {
            _ = Directory.CreateDirectory(root);
        }
        response.Entry = new() {
            Name = root,
            Path = root,
            IsDirectory = true
        };
        return Task.FromResult(response);
    }

    /// <summary>
    /// Gets the entries (files and/or directories) in the specified path.
    /// The <paramref name="request"/> lets the caller filter by file extension.
    /// </summary>
    /// <returns></returns>
    public override Task<GetEntriesResponse> GetEntries(GetEntriesRequest request, ServerCallContext context) {
        GetEntriesResponse response = new();
        string root = this.GetConfiguredRoot();
        // Containment is checked before existence so callers outside the root cannot probe which
        // paths exist.
        if (!IsUnderRoot(request.Path, root)) {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Access to the requested path is not permitted."));
        }
        // A missing directory yields an empty list rather than an error.
        if (!Directory.Exists(request.Path)) {
            return Task.FromResult(response);
        }
        // Filters are normalised to a leading dot and compared case-insensitively, so "txt",
        // ".TXT" and ".txt" all match "a.txt". An empty filter list returns every file.
        HashSet<string> extensions = request.FileExtensions
            .Select(e => e.StartsWith('.') ? e : "." + e)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        try {
            // Always include sub-directories, as the user needs to be able
            // to navigate through them.
            foreach (string dirPath in Directory.EnumerateDirectories(request.Path)) {
                DirectoryInfo info = new(dirPath);
                response.Entries.Add(new FileSystemEntry {
                    Name = info.Name,
                    Path = info.FullName,
                    IsDirectory = true
                });
            }
            foreach (string filePath in Directory.EnumerateFiles(request.Path)) {
                FileInfo info = new(filePath);
                if (extensions.Count <= 0 || extensions.Contains(info.Extension)) {
                    FileSystemEntry item = new() {
                        Name = info.Name,
                        Path = info.FullName,
                        IsDirectory = false,
                        Size = info.Length
                    };
                    try {
                        // Converts to microseconds since the Unix epoch; for example 1 second
                        // after the epoch gives 10,000,000 ticks / 10 = 1,000,000. A failure only
                        // leaves the field unset instead of dropping the entry.
                        item.LastModifiedUs = (info.LastWriteTimeUtc.ToUniversalTime() - DateTime.UnixEpoch).Ticks / TimeSpan.TicksPerMicrosecond;
                    } catch (Exception) { }
                    response.Entries.Add(item);
                }
            }
        } catch (UnauthorizedAccessException) {
            // This exception may occur when calling EnumerateDirectories or
            // EnumerateFiles above.
            // Just return the entries that were added until that moment.
        }
        return Task.FromResult(response);
    }
    /// <summary>
    /// Streams the contents of an existing file from a specified path on the Canking Service host machine.
    /// </summary>
    public override async Task ReadFile(
        ReadFileRequest request,
        IServerStreamWriter<ReadFileResponse> responseStream,
        ServerCallContext context) {
        string root = this.GetConfiguredRoot();
        // Rejected as an RpcException before any stream is opened, so no data is sent for a path
        // outside the root.
        if (!IsUnderRoot(request.Path, root)) {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Access to the requested path is not permitted."));
        }
        if (!File.Exists(request.Path)) {
            throw new RpcException(new Status(StatusCode.NotFound, $"File not found: {request.Path}"));
        }
        // Each streamed message carries at most 1 MB (1,048,576 bytes); a 2.5 MB file goes out as
        // 1 MB, 1 MB and 0.5 MB chunks.
        const int BufferSize = 1 << 20; // 1 MB
        byte[] buffer = new byte[BufferSize];
        using FileStream fileStream = new(
            request.Path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: BufferSize,
            useAsync: true);
        int bytesRead;
        while ((bytesRead = await fileStream
                .ReadAsync(buffer.AsMemory(), context.CancellationToken)
                .ConfigureAwait(false)) > 0) {
            // Copies only the bytes read, because the shared buffer is reused for the next read
            // and the last chunk is usually shorter.
            await responseStream.WriteAsync(new ReadFileResponse() {
                Data = Google.Protobuf.ByteString.CopyFrom(buffer, 0, bytesRead)
            }, context.CancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes the streamed contents to a new file specified by the path in the
    /// first received message and returns a response indicating success or failure.
    /// </summary>
    public override async Task<WriteFileResponse> WriteFile(
        IAsyncStreamReader<WriteFileRequest> requestStream,
        ServerCallContext context) {
        string root = this.GetConfiguredRoot();
        string? filePath = null;
        FileStream? fileStream = null;
        try {
            await foreach (WriteFileRequest request in requestStream
                    .ReadAllAsync(context.CancellationToken)
                    .ConfigureAwait(false)) {
                // Only the first message's path is used; paths in later messages are ignored.
                if (filePath is null) {
                    // First message establishes the target path.
                    if (string.IsNullOrWhiteSpace(request.Path)) {
                        // Validation failures here are reported in the response body, not as
                        // RpcException, unlike the other methods.
                        return new WriteFileResponse {
                            Success = false,
                            ErrorMessage = "File path must be provided in the first message."
                        };
                    }
                    if (!IsUnderRoot(request.Path, root)) {
                        return new WriteFileResponse {
                            Success = false,
                            ErrorMessage = "Access to the requested path is not permitted."
                        };
                    }
                    filePath = request.Path;
                    string? dir = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(dir)) {
                        // Missing parent folders are created so a write into a new subfolder under
                        // the root succeeds.
                        _ = Directory.CreateDirectory(dir);
                    }
                    // FileMode.Create truncates an existing file, and FileShare.None keeps other
                    // readers and writers out until disposal.
                    fileStream = new FileStream(
                        filePath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 1 << 20,
                        useAsync: true);
                }
                // Write chunk if present (data may be empty in a path-only message).
                if (request.Data is not null && !request.Data.IsEmpty) {
                    // fileStream is set whenever filePath is, so the null-forgiving access holds
                    // after the first message.
                    await fileStream!.WriteAsync(
                        request.Data.Memory, context.CancellationToken)
                        .ConfigureAwait(false);
                }
            }
            // An empty request stream never opens a file and still reports success.
            await (fileStream?.FlushAsync(context.CancellationToken)
                ?? Task.CompletedTask).ConfigureAwait(false);
            return new WriteFileResponse { Success = true };
        } catch (UnauthorizedAccessException ex) {
            return new WriteFileResponse {
                Success = false, ErrorMessage = $"Permission denied: {ex.Message}"
            };
        } catch (IOException ex) {
            return new WriteFileResponse {
                Success = false, ErrorMessage = $"I/O error: {ex.Message}"
            };
        } finally {
            // Always dispose on any exit: normal, error response, or
            // exception (including cancellation).
            if (fileStream is not null) {
                await fileStream.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Deletes a file or a directory (with all its content). The root directory itself cannot be deleted.
    /// </summary>
    /// <param name="request"></param>
    /// <param name="context"></param>
    /// <returns></returns>
    /// <exception cref="RpcException"></exception>
    public override Task<DeleteEntryResponse> DeleteEntry(
        DeleteEntryRequest request,
        ServerCallContext context) {
        string root = this.GetConfiguredRoot();
        if (!IsUnderRoot(request.Path, root)) {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Access to the requested path is not permitted."));
        }
        // Compared after normalisation so relative or differently formed spellings of the root
        // cannot slip past the root check.
        string fullPath = Path.GetFullPath(request.Path);
        // Case-insensitive, so a root differing only in letter case is still protected.
        if (Path.TrimEndingDirectorySeparator(fullPath).Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)), StringComparison.OrdinalIgnoreCase)) {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "The root directory cannot be deleted."));
        }
        try {
            // Directories are checked first and removed recursively with all content.
            if (Directory.Exists(fullPath)) {
                Directory.Delete(fullPath, recursive: true);
            } else if (File.Exists(fullPath)) {
                File.Delete(fullPath);
            } else {
                throw new RpcException(new Status(StatusCode.NotFound, $"Entry not found: {fullPath}"));
            }
            return Task.FromResult(new DeleteEntryResponse { Success = true });
        } catch (RpcException) {
            // Rethrown unchanged so the NotFound status is not rewrapped by the handlers below.
            throw; // Already handled above.
        } catch (UnauthorizedAccessException ex) {
            throw new RpcException(new Status(StatusCode.PermissionDenied, $"Permission denied: {ex.Message}"));
        } catch (IOException ex) {
            throw new RpcException(new Status(StatusCode.Internal, $"I/O error: {ex.Message}"));
        }
    }

    /// <summary>
    /// Creates a directory at the specified path. Does not fail if the directory already exists.
    /// </summary>
    /// <param name="request"></param>
    /// <param name="context"></param>
    /// <returns></returns>
    /// <exception cref="RpcException"></exception>
    public override Task<CreateDirectoryResponse> CreateDirectory(
        CreateDirectoryRequest request,
        ServerCallContext context) {
        string root = this.GetConfiguredRoot();
        if (!IsUnderRoot(request.Path, root)) {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Access to the requested path is not permitted."));
        }
        // Normalised so the directory created is the same absolute path that passed the root
        // check.
        string fullPath = Path.GetFullPath(request.Path);
        try {
            // Is idempotent - does not fail if the directory already exists.
            _ = Directory.CreateDirectory(fullPath);
            return Task.FromResult(new CreateDirectoryResponse { Success = true });
        } catch (UnauthorizedAccessException ex) {
            throw new RpcException(new Status(StatusCode.PermissionDenied, $"Permission denied: {ex.Message}"));
        } catch (IOException ex) {
            throw new RpcException(new Status(StatusCode.Internal, $"I/O error: {ex.Message}"));
        }
    }
}
