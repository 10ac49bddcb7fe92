/*
 * The file service program runs as a separate unprivileged process. FileSystemHelper, given that
 * user's FileAccessCaller, must check, copy, watch and delete files through it with the user's
 * rights. FileServiceUser is an xUnit class fixture: it starts the service once for the test
 * class, waits until it answers, and ends it with SIGTERM on disposal. Each test works in a
 * temporary folder everyone may write, so the service's user can create files there.
 */
using System.Diagnostics;
using CanKingService.Misc;
using Microsoft.Extensions.Logging.Abstractions;
using Mono.Unix;

namespace CanKingService.Tests.FileService;

/// <summary>
/// Runs the file service stand-in as a user without privileges: nobody when the tests run as root, else
/// the test user itself.
/// </summary>
public sealed class FileServiceUser : IDisposable
{
    private readonly Process _process;

    public FileServiceUser()
    {
        bool root = Environment.IsPrivilegedProcess;
        // Uid 65534 under root; otherwise the test's own effective uid.
        uint uid = root ? 65534 : (uint)UnixEnvironment.EffectiveUserId;
        Caller = new FileAccessCaller(FileAccessCallerKind.LocalUser, uid, null, new UnixUserInfo(uid).UserName);
        string program = Path.Combine(AppContext.BaseDirectory, "CanKingFileService");
        // Under root, setpriv switches to uid and gid 65534 with no supplementary groups before
        // starting the service.
        ProcessStartInfo start = root
            ? new("setpriv", ["--reuid=65534", "--regid=65534", "--clear-groups", program, "--background"])
            : new(program, ["--background"]);
        _process = Process.Start(start)!;
        // Asks the service about the root directory every 100 ms, for at most about ten seconds.
        // The constructor returns even if the service never answers.
        for (int i = 0; i < 100 && !FileSystemHelper.DirectoryExists("/", null, Caller); i++)
        {
            Thread.Sleep(100);
        }
    }

    public FileAccessCaller Caller { get; }

    public void Dispose()
    {
        // SIGTERM, then a wait, so the service has exited before the fixture is gone.
        Mono.Unix.Native.Syscall.kill(_process.Id, Mono.Unix.Native.Signum.SIGTERM);
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>
/// A local user's file operations through <see cref="FileSystemHelper"/>, served by that user's own file
/// service with the user's rights.
/// </summary>
public sealed class FileServiceTests : IClassFixture<FileServiceUser>, IDisposable
{
    private readonly FileAccessCaller _caller;
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

    public FileServiceTests(FileServiceUser user)
    {
        _caller = user.Caller;
        // 0x1FF grants read, write and execute to everyone, letting the service's user create and
        // delete files here.
        File.SetUnixFileMode(_directory, (UnixFileMode)0x1FF);
    }

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task A_file_is_checked_written_read_watched_and_deleted_as_the_user()
    {
        string file = Path.Combine(_directory, "data.txt");
        string system = Path.Combine(_directory, "system.txt");
        // Written by the test process itself, as the system-side source of the copy.
        File.WriteAllText(system, "one");
        Assert.True(FileSystemHelper.DirectoryExists(_directory, null, _caller));
        Assert.True(FileSystemHelper.IsDirectoryWritable(_directory, caller: _caller));
        Assert.False(FileSystemHelper.FileExists(file, null, _caller));

        FileSystemHelper.CopyFileSystemToUser(system, file, NullLogger.Instance, _caller);
        Assert.True(FileSystemHelper.FileExists(file, null, _caller));
        // The copy goes through the service, so the new file belongs to the caller's uid.
        Assert.Equal(_caller.UnixUid, (uint)new UnixFileInfo(file).OwnerUserId);

        FileSystemHelper.CurrentCaller = _caller;
        using FileHandle handle = new(file, NullLogger.Instance);
        Assert.Equal("one", File.ReadAllText(handle.FilePath));
        // Asynchronous continuations keep the test's code from running on the thread that raises
        // the file events.
        TaskCompletionSource changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource deleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        handle.FileChanged += (_, _) => changed.TrySetResult();
        handle.FileDeleted += (_, _) => deleted.TrySetResult();
        // The watch may not be in place yet, so the file is changed until a change is reported.
        for (int i = 0; i < 50 && !changed.Task.IsCompleted; i++)
        {
            File.AppendAllText(file, "+");
            await Task.WhenAny(changed.Task, Task.Delay(200));
        }
        Assert.True(changed.Task.IsCompleted);
        Assert.StartsWith("one+", File.ReadAllText(handle.FilePath));

        FileSystemHelper.DeleteFile(file, NullLogger.Instance, _caller);
        // Throws TimeoutException if no delete is reported within ten seconds.
        await deleted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void What_the_user_may_not_do_is_refused()
    {
        string secret = Path.Combine(_directory, "secret.txt");
        File.WriteAllText(secret, "secret");
        // No permission bits at all, so the unprivileged service cannot read the file.
        File.SetUnixFileMode(secret, UnixFileMode.None);
        // Only the owner may read and list it, so the service's user cannot write in it.
        string closed = Directory.CreateDirectory(Path.Combine(_directory, "closed"), UnixFileMode.UserRead | UnixFileMode.UserExecute).FullName;

        IOException read = Assert.Throws<IOException>(() => FileSystemHelper.CopyFileUserToSystem(secret, Path.Combine(_directory, "copy.txt"), caller: _caller));
        Assert.Contains("denied", read.Message);
        Assert.False(FileSystemHelper.IsDirectoryWritable(closed, caller: _caller));
        // Made readable again, so the next copy can fail only on the closed target folder.
        File.SetUnixFileMode(secret, UnixFileMode.UserRead);
        Assert.Throws<IOException>(() => FileSystemHelper.CopyFileSystemToUser(secret, Path.Combine(closed, "secret.txt"), NullLogger.Instance, _caller));
    }

    [Fact]
    public void A_user_without_a_reachable_file_service_is_denied()
    {
        string file = Path.Combine(_directory, "data.txt");
        File.WriteAllText(file, "data");
        // No service runs for the first; the second names the running service's user under another uid,
        // whose folder is then not trusted.
        FileAccessCaller[] callers = [new(FileAccessCallerKind.LocalUser, 4000000, null, "nobody-here"), _caller with { UnixUid = 4000001 }];
        foreach (FileAccessCaller caller in callers)
        {
            FileAccessDeniedException denied = Assert.Throws<FileAccessDeniedException>(() => FileSystemHelper.CopyFileUserToSystem(file, Path.Combine(_directory, "copy.txt"), caller: caller));
            Assert.Contains("CanKingFileService, which is not running", denied.Message);
            // For such callers, FileExists answers false rather than throwing.
            Assert.False(FileSystemHelper.FileExists(file, null, caller));
        }
    }
}
