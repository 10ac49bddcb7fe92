/*
 * Checks the gRPC authorization rule and file-path confinement through direct static calls.
 * RemoteAuthInterceptor.Evaluate returns null to allow a call or a status to refuse it.
 * FileAccessRoot.EnsureContains throws FileAccessDeniedException for paths outside a root, and
 * FileSystemHelper refuses work when no caller is known.
 */
using CanKingService.Misc;
using Grpc.Core;

namespace CanKingService.Tests.Service;

public sealed class AccessTests
{
    /// <summary>
    /// A local peer whose only varying property is IsPrivileged, so each case tests privilege
    /// alone.
    /// </summary>
    private sealed record Peer(bool IsPrivileged) : ILocalPeerIdentityFeature
    {
        public string Description => "test peer";
        public uint? UnixUid => 1000;
        public string? WindowsSid => null;
        public string? UserName => "user";
    }

    [Fact]
    public void Callers_are_denied_by_peer_key_and_method()
    {
        var admin = RemoteAuthInterceptor.AdminMethods.First();
        const string read = "/canking.measurement.MeasurementService/GetSetup";

        // For local peers, any peer may call a read method, but an admin method needs a privileged
        // peer.
        Assert.Null(RemoteAuthInterceptor.Evaluate(read, new Peer(false), null, null));
        Assert.Null(RemoteAuthInterceptor.Evaluate(admin, new Peer(true), null, null));
        Assert.Equal(StatusCode.PermissionDenied, RemoteAuthInterceptor.Evaluate(admin, new Peer(false), null, null)?.StatusCode);

        // Without a peer, the two key arguments decide. A missing or differing key is
        // Unauthenticated, equal keys allow reads, and even equal keys get PermissionDenied on
        // admin methods.
        Assert.Equal(StatusCode.Unauthenticated, RemoteAuthInterceptor.Evaluate(read, null, null, "key")?.StatusCode);
        Assert.Equal(StatusCode.Unauthenticated, RemoteAuthInterceptor.Evaluate(read, null, "key", "kex")?.StatusCode);
        Assert.Equal(StatusCode.Unauthenticated, RemoteAuthInterceptor.Evaluate(admin, null, "key", null)?.StatusCode);
        Assert.Null(RemoteAuthInterceptor.Evaluate(read, null, "key", "key"));
        Assert.Equal(StatusCode.PermissionDenied, RemoteAuthInterceptor.Evaluate(admin, null, "key", "key")?.StatusCode);
    }

    [Fact]
    public void File_access_is_confined_to_the_root_and_refused_without_a_caller()
    {
        var root = Directory.CreateTempSubdirectory();
        var outside = Directory.CreateTempSubdirectory();
        try
        {
            File.WriteAllText(Path.Combine(root.FullName, "in.txt"), "x");
            File.WriteAllText(Path.Combine(outside.FullName, "out.txt"), "x");
            Directory.CreateSymbolicLink(Path.Combine(root.FullName, "link"), outside.FullName);

            FileAccessRoot.EnsureContains(Path.Combine(root.FullName, "in.txt"), root.FullName);
            FileAccessRoot.EnsureContains(Path.Combine(root.FullName, "new", "file.txt"), root.FullName);
            // Each of these is refused: an absolute path outside the root, a .. path climbing out
            // of it, a symbolic link inside the root pointing out, and a sibling whose name merely
            // starts with the root's path.
            foreach (var path in new[] { Path.Combine(outside.FullName, "out.txt"), Path.Combine(root.FullName, "..", outside.Name, "out.txt"), Path.Combine(root.FullName, "link", "out.txt"), root.FullName + "-sibling" })
            {
                Assert.Throws<FileAccessDeniedException>(() => FileAccessRoot.EnsureContains(path, root.FullName));
            }

            // With no caller known, every routed operation is refused.
            Assert.False(FileSystemHelper.FileExists(Path.Combine(root.FullName, "in.txt"), caller: FileAccessCaller.None));
            Assert.True(FileSystemHelper.FileExists(Path.Combine(root.FullName, "in.txt"), caller: FileAccessCaller.ServiceProcess));
        }
        finally
        {
            root.Delete(true);
            outside.Delete(true);
        }
    }
}
