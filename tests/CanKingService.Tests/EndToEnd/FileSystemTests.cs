/*
 * Exercises the FileSystem service over the fixture's channel. It covers reporting and creating
 * the root, listing entries, streamed writes and reads, and creating and deleting entries. It also
 * covers refusing paths that leave the root, and refusing callers on the remote connection that
 * lack the key. Write sends the path in a first message, then one message per data chunk, and
 * takes the single response after completing the request stream; Read joins every streamed chunk
 * in order. Each test removes what it created in a finally block.
 */
using System.Text;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Kvaser.CanKing.Protos.FileSystem;

namespace CanKingService.Tests.EndToEnd;

/// <summary>The FileSystem service's jobs, called over the socket within the configured file root.</summary>
[Collection(ServiceCollection.Name)]
public sealed class FileSystemTests(ServiceFixture service)
{
    private readonly FileSystemService.FileSystemServiceClient _files = new(service.Channel);

    /// <summary>
    /// Static and taking a client, so the same sequence serves both the local and the remote
    /// connection.
    /// </summary>
    private static async Task<WriteFileResponse> Write(FileSystemService.FileSystemServiceClient files, string path, params byte[][] chunks)
    {
        using var call = files.WriteFile();
        // The path goes alone in the first message; later messages carry only data.
        await call.RequestStream.WriteAsync(new WriteFileRequest { Path = path });
        foreach (var chunk in chunks)
        {
            await call.RequestStream.WriteAsync(new WriteFileRequest { Data = ByteString.CopyFrom(chunk) });
        }
        // Completing the request stream lets the server answer; awaiting the call gives that one
        // response or throws its RPC error.
        await call.RequestStream.CompleteAsync();
        return await call;
    }

    private async Task<byte[]> Read(string path)
    {
        using var call = _files.ReadFile(new ReadFileRequest { Path = path });
        var data = new MemoryStream();
        while (await call.ResponseStream.MoveNext())
        {
            call.ResponseStream.Current.Data.WriteTo(data);
        }
        return data.ToArray();
    }

    private async Task<string> Root() => (await _files.GetRootAsync(new Empty())).Entry.Path;

    [Fact]
    public async Task GetRoot_creates_the_configured_root_and_GetEntries_lists_folders_and_matching_files()
    {
        var root = await Root();
        var folder = Path.Combine(root, "entries");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "a.dbc"), "dbc");
        File.WriteAllText(Path.Combine(folder, "b.txt"), "text");
        try
        {
            // DBC in capitals still matches a.dbc, and the folder sub is kept despite the filter
            // and listed before the file.
            var filtered = await _files.GetEntriesAsync(new GetEntriesRequest { Path = folder, FileExtensions = { "DBC" } });
            var all = await _files.GetEntriesAsync(new GetEntriesRequest { Path = folder });
            // A folder that does not exist gives an empty list rather than an error.
            var missing = await _files.GetEntriesAsync(new GetEntriesRequest { Path = Path.Combine(folder, "none") });

            Assert.Equal(service.FileRoot, root);
            Assert.True(Directory.Exists(root));
            Assert.Equal([("sub", true), ("a.dbc", false)], filtered.Entries.Select(e => (e.Name, e.IsDirectory)));
            Assert.Equal(3, filtered.Entries[1].Size);
            // LastModifiedUs counts microseconds since the Unix epoch, and multiplying by 10 gives
            // 100 ns ticks: 1,000,000 µs becomes 10,000,000 ticks, one second.
            Assert.InRange(DateTime.UnixEpoch.AddTicks(filtered.Entries[1].LastModifiedUs * 10), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            // The order of the unfiltered listing is not asserted, so the names are sorted first.
            Assert.Equal(["a.dbc", "b.txt", "sub"], all.Entries.Select(e => e.Name).Order());
            Assert.Empty(missing.Entries);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task WriteFile_creates_a_file_or_replaces_an_existing_one_and_ReadFile_returns_it()
    {
        var path = Path.Combine(await Root(), "written", "data.bin");
        // 1 MiB plus 1000 bytes, sent as chunks of 500,000 and 549,576 bytes, must read back
        // identical.
        var big = new byte[(1 << 20) + 1000];
        Random.Shared.NextBytes(big);
        try
        {
            var created = await Write(_files, path, big[..500_000], big[500_000..]);
            var readBig = await Read(path);
            // Writing five bytes over the long file must leave only those bytes, so an existing
            // file is replaced rather than overwritten in place.
            var replaced = await Write(_files, path, Encoding.UTF8.GetBytes("short"));

            Assert.True(created.Success, created.ErrorMessage);
            Assert.Equal(big, readBig);
            Assert.True(replaced.Success, replaced.ErrorMessage);
            Assert.Equal("short", Encoding.UTF8.GetString(await Read(path)));
            // An empty path is reported in the response as Success false, not thrown.
            var noPath = await Write(_files, "", [1]);
            Assert.False(noPath.Success);
            var missing = await Assert.ThrowsAsync<RpcException>(() => Read(path + ".none"));
            Assert.Equal(StatusCode.NotFound, missing.StatusCode);
        }
        finally
        {
            // Removes the whole written folder, not just the file.
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }

    [Fact]
    public async Task CreateDirectory_and_DeleteEntry_change_the_tree_but_never_remove_the_root()
    {
        var root = await Root();
        var folder = Path.Combine(root, "made", "deep");
        var file = Path.Combine(root, "made", "f.txt");

        Assert.True((await _files.CreateDirectoryAsync(new CreateDirectoryRequest { Path = folder })).Success);
        // Creating a folder that already exists still succeeds; the first call also created the
        // missing parent folder made.
        Assert.True((await _files.CreateDirectoryAsync(new CreateDirectoryRequest { Path = folder })).Success);
        Assert.True(Directory.Exists(folder));
        File.WriteAllText(file, "x");

        Assert.True((await _files.DeleteEntryAsync(new DeleteEntryRequest { Path = file })).Success);
        Assert.False(File.Exists(file));
        // Deleting made removes it together with its remaining contents, here the deep subfolder.
        Assert.True((await _files.DeleteEntryAsync(new DeleteEntryRequest { Path = Path.Combine(root, "made") })).Success);
        Assert.False(Directory.Exists(Path.Combine(root, "made")));
        var missing = await Assert.ThrowsAsync<RpcException>(() => _files.DeleteEntryAsync(new DeleteEntryRequest { Path = file }).ResponseAsync);
        Assert.Equal(StatusCode.NotFound, missing.StatusCode);
        // The root is refused with or without a trailing separator, and it stays in place.
        foreach (var rootPath in new[] { root, root + Path.DirectorySeparatorChar })
        {
            var rootRefused = await Assert.ThrowsAsync<RpcException>(() => _files.DeleteEntryAsync(new DeleteEntryRequest { Path = rootPath }).ResponseAsync);
            Assert.Equal(StatusCode.PermissionDenied, rootRefused.StatusCode);
            Assert.True(Directory.Exists(root));
        }
    }

    [Fact]
    public async Task Paths_outside_the_root_and_remote_callers_without_the_key_are_refused()
    {
        var root = await Root();
        // A sibling of the root, reached three different ways below.
        var outside = Path.Combine(Path.GetDirectoryName(root)!, "outside");
        var link = Path.Combine(root, "link");
        Directory.CreateDirectory(outside);
        File.WriteAllText(Path.Combine(outside, "secret.txt"), "secret");
        // A link inside the root that points outside it.
        Directory.CreateSymbolicLink(link, outside);
        try
        {
            // The outside folder is reached by absolute path, by a .. segment from the root, and
            // through the link. Each operation gives PermissionDenied, while Write reports Success
            // false in its response.
            foreach (var path in new[] { outside, Path.Combine(root, "..", "outside"), link })
            {
                var file = Path.Combine(path, "secret.txt");
                var calls = new Func<Task>[]
                {
                    () => _files.GetEntriesAsync(new GetEntriesRequest { Path = path }).ResponseAsync,
                    () => Read(file),
                    () => _files.CreateDirectoryAsync(new CreateDirectoryRequest { Path = Path.Combine(path, "new") }).ResponseAsync,
                    () => _files.DeleteEntryAsync(new DeleteEntryRequest { Path = file }).ResponseAsync,
                };
                foreach (var call in calls)
                {
                    Assert.Equal(StatusCode.PermissionDenied, (await Assert.ThrowsAsync<RpcException>(call)).StatusCode);
                }
                Assert.False((await Write(_files, file, [1])).Success);
            }
            // The outside folder stays unchanged: the file keeps its content and no folder was
            // made.
            Assert.Equal("secret", File.ReadAllText(Path.Combine(outside, "secret.txt")));
            Assert.False(Directory.Exists(Path.Combine(outside, "new")));

            using var remote = service.Remote();
            var remoteFiles = new FileSystemService.FileSystemServiceClient(remote);
            // The remote connection without key metadata is refused as unauthenticated, and the
            // file never appears.
            var refused = await Assert.ThrowsAsync<RpcException>(() => Write(remoteFiles, Path.Combine(root, "remote.txt"), [1]));
            Assert.Equal(StatusCode.Unauthenticated, refused.StatusCode);
            Assert.False(File.Exists(Path.Combine(root, "remote.txt")));
            var key = service.Key();
            // With the key, listing the root works and shows the link as an entry, even though
            // following the link is refused.
            Assert.Contains((await remoteFiles.GetEntriesAsync(new GetEntriesRequest { Path = root }, key)).Entries, e => e.Name == "link");
            // The key does not lift the confinement to the root.
            var keyedOutside = await Assert.ThrowsAsync<RpcException>(() => remoteFiles.GetEntriesAsync(new GetEntriesRequest { Path = outside }, key).ResponseAsync);
            Assert.Equal(StatusCode.PermissionDenied, keyedOutside.StatusCode);
        }
        finally
        {
            // The link is removed before the folder it points to.
            File.Delete(link);
            Directory.Delete(outside, recursive: true);
        }
    }
}
