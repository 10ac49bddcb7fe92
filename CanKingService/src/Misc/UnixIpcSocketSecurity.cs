using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CanKingService.Misc;

/// <summary>
/// Unix domain socket placement and permissions for the Linux IPC transports.
///
/// The socket folder is created with an explicitly requested mode, which is
/// then applied once more with <see cref="System.IO.File.SetUnixFileMode"/>.
/// A socket file gets a group owner by <c>chown</c> when a known group exists
/// and the requested mode (e.g. <c>0660</c>) by a final <c>chmod</c>.
///
/// It also decides where a user's long-running processes keep their Unix
/// domain sockets.  Linux limits the path in <c>sockaddr_un.sun_path</c> to
/// 108 bytes, so short paths are used: the user's runtime folder
/// <c>/run/user/&lt;uid&gt;</c>, which is owned by the user, and a folder
/// under <c>/tmp</c> derived from the login name.  A folder owned by another
/// user is never reused.
///
/// The shared-socket folder is deliberately kept at 0755 rather than being
/// made writable by the whole sharing group.  On Linux, connecting to a
/// SOCK_STREAM socket needs both search permission on every directory on the
/// path and write permission on the socket file, so the folder's mode cannot
/// stop a user who has already reached the socket from using it: that is
/// decided by the socket file's own mode and group, which the server sets to
/// 0660 and the dedicated service group separately.  An owner-only (0700)
/// folder would only ever help a user with no access at all, and only in an
/// environment whose authentication is ignored, so it would add complexity
/// without any real security benefit.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class UnixIpcSocketSecurity
{
    /// <summary>
    /// The group a shared CanKing socket is restricted to.  A stock user
    /// cannot chown a socket to an arbitrary group, so the socket falls back
    /// to owner-only while the group does not exist.
    /// </summary>
    internal const string DefaultSocketGroup = "canking";

    /// <summary>rwxr-xr-x</summary>
    internal const UnixFileMode SharedDirectoryMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
        UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
        UnixFileMode.OtherRead | UnixFileMode.OtherExecute;

    /// <summary>rwx------</summary>
    internal const UnixFileMode PrivateDirectoryMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    /// <summary>rw-------</summary>
    internal const UnixFileMode OwnerOnlyMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>rw-rw----</summary>
    internal const UnixFileMode OwnerAndGroupMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite;

    /// <summary>S_IFMT</summary>
    private const uint FileTypeMask = 0xF000;

    /// <summary>S_IFDIR</summary>
    private const uint DirectoryType = 0x4000;

    /// <summary>S_IFSOCK</summary>
    private const uint SocketType = 0xC000;

    /// <summary>Group and other permission bits (----rwxrwx).</summary>
    private const uint GroupAndOtherBits = 0x3F;

    /// <summary>AT_FDCWD</summary>
    private const int AT_FDCWD = -100;

    /// <summary>AT_SYMLINK_NOFOLLOW</summary>
    private const int AT_SYMLINK_NOFOLLOW = 0x100;

    /// <summary>ENOENT</summary>
    private const int ENOENT = 2;

    /// <summary>
    /// Makes sure the socket folder exists as a directory owned by the
    /// current user, with mode <paramref name="mode"/>.
    ///
    /// A folder owned by another user — e.g. the predictable
    /// <c>/tmp/canking-&lt;user&gt;</c> fallback pre-created by someone else
    /// — is renamed aside (which needs only write and execute permission on
    /// its parent, both possessed in a world-writable folder, no matter who
    /// owns the folder itself) and replaced by a new one, so the socket is
    /// never created inside a folder someone else controls.  A regular file
    /// or symlink sitting where the folder is expected is replaced the same
    /// way.
    /// </summary>
    /// <param name="directory">Absolute folder path.</param>
    /// <param name="mode">Permission bits to apply.</param>
    /// <param name="log">Receives one line per noteworthy fix-up.</param>
    /// <exception cref="UntrustedSocketDirectoryException">
    /// The folder could not be moved aside.
    /// </exception>
    /// <exception cref="IOException">The folder could not be created.</exception>
    public static void PrepareSocketDirectory(string directory, UnixFileMode mode, Action<string> log)
    {
        // Ownership is checked against the effective uid, because that is the uid the kernel
        // assigns as owner to anything this process creates.
        uint euid = NativeMethods.geteuid();
        // LStat does not follow a symlink at the final component.
        FileStatus? entry = LStat(directory);

        // A null entry means nothing exists at the path, so the move-aside step is skipped and the
        // folder is simply created.
        if (entry is { } existing)
        {
            if (IsOwnedDirectory(existing, euid))
            {
                // Only the nine rwxrwxrwx bits are compared, so the file type and any setuid,
                // setgid or sticky bits are ignored. For example, st_mode 040755 & 0x1FF gives
                // 0755. The mode is rewritten only when those nine bits differ.
                if ((existing.Mode & 0x1FF) != (uint)mode)
                {
                    File.SetUnixFileMode(directory, mode);
                }
                return;
            }

            // The timestamp only has one-second resolution. The GUID keeps two moves within the
            // same second from choosing the same target name.
            string parked = $"{directory}.untrusted-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}";
            log($"The IPC socket directory '{directory}' is not a directory owned by uid {euid} " +
                $"(uid={existing.Uid}, mode={Convert.ToString(existing.Mode & 0xFFFF, 8)}). Moving it to '{parked}'.");
            // rename acts on the directory entry itself. A symlink is therefore moved as a link,
            // and its target is never touched.
            if (NativeMethods.rename(directory, parked) != 0)
            {
                // The errno is read straight after the failed call, before any other P/Invoke can
                // overwrite it.
                throw new UntrustedSocketDirectoryException(directory, existing.Uid, Marshal.GetLastPInvokeError());
            }
        }

        // Another process can create the path between the move and this call. A resulting
        // exception is swallowed so that the LStat check below stays the only deciding test.
        try
        {
            Directory.CreateDirectory(directory, mode);
        }
        catch (IOException)
        {
            // The check below decides whether the folder can be used.
        }

        // The folder is stat'ed again rather than trusting CreateDirectory. An existing symlink or
        // a foreign folder at the path would otherwise be accepted as if it had just been created.
        if (LStat(directory) is not ({ } created) || !IsOwnedDirectory(created, euid))
        {
            // Either a symlink, or a racing process replaced it again.
            throw new IOException($"The IPC socket directory '{directory}' could not be created safely.");
        }
        // mkdir masks the requested mode with the process umask. Applying the mode again makes the
        // final bits match mode exactly.
        File.SetUnixFileMode(directory, mode);
    }

    /// <summary>
    /// Restricts a socket file to the service group's members, falling back
    /// to owner-only while the group does not exist, and records what was
    /// done.
    /// </summary>
    /// <param name="socketPath">Absolute socket path.</param>
    /// <param name="groupName">The group to restrict the socket to.</param>
    /// <param name="log">Receives one line per noteworthy fix-up.</param>
    public static void ApplySocketPermissions(string socketPath, string groupName, Action<string> log)
    {
        UnixFileMode mode = OwnerAndGroupMode;
        uint? gid = LookupGroupId(groupName);
        if (gid is null)
        {
            log($"Error: the group '{groupName}' does not exist, so the IPC socket is restricted to its owner. " +
                $"Create the group (sudo groupadd --system {groupName}) and add the users who should use CanKing to it.");
            // Without the group, 0660 would open the socket to the owner's default group, so
            // owner-only is used instead.
            mode = OwnerOnlyMode;
        }
        else if (NativeMethods.chown(socketPath, uint.MaxValue, gid.Value) != 0)
        {
            // The failure is only logged. The socket keeps whatever group it already had.
            log($"Warning: could not give the IPC socket the group '{groupName}' (errno {Marshal.GetLastPInvokeError()}).");
        }
        // The mode is applied after the group change and runs whether or not chown succeeded. When
        // the group is missing, it narrows the socket to 0600.
        File.SetUnixFileMode(socketPath, mode);
    }

    /// <summary>
    /// Whether <paramref name="path"/> is a real directory owned by the
    /// current user.
    /// </summary>
    /// <param name="path">Path to check.</param>
    public static bool IsOwnedByCurrentUser(string path)
    {
        try
        {
            // LStat throws for any error other than ENOENT, such as a permission error. Such a
            // path is reported as not owned rather than raising.
            return LStat(path) is { } status && IsOwnedDirectory(status, NativeMethods.geteuid());
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// The mode comes from lstat-style data, so a symlink has S_IFLNK here and never counts as a
    /// directory, even when it points to one.
    /// </summary>
    private static bool IsOwnedDirectory(FileStatus status, uint euid)
        => (status.Mode & FileTypeMask) == DirectoryType && status.Uid == euid;

    /// <summary>uid of the process owning this session.</summary>
    public static uint EffectiveUserId => NativeMethods.geteuid();

    /// <summary>
    /// The user's own runtime folder <c>/run/user/&lt;uid&gt;</c>
    /// (<c>XDG_RUNTIME_DIR</c>), or <c>null</c> when it is missing or owned
    /// by someone else.
    ///
    /// The folder is created and permissioned by the operating system's
    /// session management (systemd-logind and the service manager it spawns):
    /// it is always owned by its own user and has directory mode 0700, and it
    /// exists independently of the user's primary group — which is why socket
    /// placement should prefer it over a folder under a group-owned location
    /// such as LocalAppData when a command runs from a login session.
    /// </summary>
    public static string? OwnRuntimeDirectory()
    {
        // The uid is the effective one, so this matches the directory the session manager creates
        // for that uid.
        string directory = $"/run/user/{EffectiveUserId}";
        return IsOwnedByCurrentUser(directory) ? directory : null;
    }

    /// <summary>
    /// Whether <paramref name="path"/> is a real directory owned by
    /// <paramref name="uid"/> with no group or other permission bits — a
    /// folder nobody else can step into.
    /// </summary>
    /// <param name="path">Path to check.</param>
    /// <param name="uid">Required owner uid.</param>
    public static bool IsPrivateDirectoryOwnedBy(string path, uint uid)
        => LStat(path) is { } status && IsOwnedDirectory(status, uid) && (status.Mode & GroupAndOtherBits) == 0;

    /// <summary>
    /// Whether <paramref name="path"/> is a real socket (not a symlink)
    /// owned by <paramref name="uid"/>.
    /// </summary>
    /// <param name="path">Path to check.</param>
    /// <param name="uid">Required owner uid.</param>
    public static bool IsSocketOwnedBy(string path, uint uid)
        => LStat(path) is { } status
            && (status.Mode & FileTypeMask) == SocketType
            && status.Uid == uid;

    /// <summary>
    /// Per-user folders for the socket of a long-running process of this
    /// user: the runtime folder first, then the short
    /// <c>/tmp/canking-&lt;name&gt;</c> fallback, which is offered only when
    /// the login name is a safe single path component.
    /// </summary>
    /// <param name="uid">Numeric user id.</param>
    /// <param name="userName">Login name; a name that is not a safe single path component drops the fallback.</param>
    public static IReadOnlyList<string> FileServiceSocketDirectories(uint uid, string userName)
    {
        string primary = $"/run/user/{uid}/canking";
        List<string> all = [primary];
        // The fallback name must stay one component directly under /tmp. A '/' would add levels, a
        // NUL would cut the string at the native boundary, and "." or ".." would resolve to /tmp
        // or /. An empty name drops the fallback.
        if (!string.IsNullOrEmpty(userName)
            && userName.IndexOfAny(['/', '\0']) < 0
            && userName != "."
            && userName != "..")
        {
            all.Add($"/tmp/canking-{userName}");
        }
        return all;
    }

    /// <summary>
    /// The folder to use for this session's long-running processes, and so
    /// for the file the CanKingFileService listens on: the runtime folder
    /// when <c>/run/user/&lt;uid&gt;</c> exists and is owned by this user,
    /// otherwise the user's own short folder under
    /// <c>/tmp/canking-&lt;name&gt;</c>
    /// (<see cref="FileServiceSocketDirectories"/>) when there is one.
    /// </summary>
    public static string FileServiceSocketDirectoryForCurrentUser()
    {
        uint uid = EffectiveUserId;
        IReadOnlyList<string> all = FileServiceSocketDirectories(uid, Environment.UserName);
        // With only one candidate there is no alternative, so the runtime path is returned even if
        // /run/user/<uid> is missing.
        if (all.Count == 1
            || (LStat(Path.GetDirectoryName(all[0])!) is { } runtimeEntry
                && IsOwnedDirectory(runtimeEntry, uid)))
        {
            // Path.GetDirectoryName("/run/user/1000/canking") gives "/run/user/1000". It is the
            // parent, not the canking folder, that must exist and belong to the uid.
            return all[0];
        }
        return all[1];
    }

    /// <summary>
    /// The login name of <paramref name="uid"/>, or <c>null</c> when the uid
    /// is not in the user database.
    /// </summary>
    /// <param name="uid">Numeric user id.</param>
    public static string? LookupUserName(uint uid)
    {
        const int BufferSize = 16384;
        // This block only has to hold struct passwd. The string fields point into the separate
        // buffer.
        nint pwdStorage = Marshal.AllocHGlobal(128); // struct passwd
        nint buffer = Marshal.AllocHGlobal(BufferSize);
        try
        {
            // getpwuid_r reports its error as the return value and does not use errno, which is
            // why its import omits SetLastError.
            int errno = NativeMethods.getpwuid_r(uid, pwdStorage, buffer, BufferSize, out nint pw);
            // A uid that is not in the database returns 0 with pw set to null. Both that case and
            // a real error give null here.
            if (errno != 0 || pw == nint.Zero)
            {
                return null;
            }
            // pw_name is the first field of struct passwd.
            return Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(pw));
        }
        finally
        {
            // The returned name points into buffer, so it is copied to a managed string before
            // either block is freed.
            Marshal.FreeHGlobal(buffer);
            Marshal.FreeHGlobal(pwdStorage);
        }
    }

    /// <summary>
    /// The gid of <paramref name="groupName"/>, or <c>null</c> when the
    /// group does not exist.
    /// </summary>
    private static uint? LookupGroupId(string groupName)
    {
        // getgrnam returns static storage that a later call can overwrite, so gr_gid is read at
        // once. It sits after two pointers: offset 16 on 64-bit and 8 on 32-bit.
        nint group = NativeMethods.getgrnam(groupName);
        // struct group on Linux is { gr_name, gr_passwd, gr_gid (uint32), ... }.
        return group == nint.Zero ? null : (uint)Marshal.ReadInt32(group, 2 * nint.Size);
    }

    /// <summary>
    /// The uid, gid and permission bits of the entry at
    /// <paramref name="path"/> (the symbolic link itself, not its target),
    /// or <c>null</c> when nothing exists there.
    ///
    /// Uses <c>statx(2)</c> rather than <c>stat(2)</c>, whose C library
    /// entry point differs per architecture and C library, and falls back
    /// to the raw system call when the C library does not export
    /// <c>statx</c>.  The 256-byte buffer is large enough for
    /// <c>struct statx</c>.
    /// </summary>
    /// <param name="path">Path to stat.</param>
    internal static FileStatus? LStat(string path)
    {
        const int Size = 256;
        // These are the basic fields, which include uid, gid and mode. The offsets below are valid
        // only when those fields are filled in.
        const uint Mask = 0x7FF; // STATX_BASIC_STATS
        byte[] buffer = new byte[Size];
        int result;
        try
        {
            // AT_FDCWD with a path makes statx resolve the path like lstat, and
            // AT_SYMLINK_NOFOLLOW keeps a final symlink from being followed.
            result = NativeMethods.statx(AT_FDCWD, path, AT_SYMLINK_NOFOLLOW, Mask, buffer);
        }
        catch (EntryPointNotFoundException)
        {
            // The C library has no statx wrapper; the raw system call only
            // relies on the exported `syscall` function.
            result = (int)NativeMethods.syscall(StatxSyscallNumber(), AT_FDCWD, path, AT_SYMLINK_NOFOLLOW, Mask, buffer);
        }
        if (result != 0)
        {
            // This is read immediately after the call because SetLastError captures errno only for
            // the most recent P/Invoke.
            int errno = Marshal.GetLastPInvokeError();
            if (errno == ENOENT)
            {
                return null;
            }
            // Errors such as EACCES or ENOTDIR throw rather than return null, so callers never
            // mistake an unreadable path for a free one.
            throw new IOException($"statx('{path}') failed (errno {errno}).");
        }
        // struct statx { __u32 stx_mask; __u32 stx_blksize; __u64 stx_attributes;
        //                __u32 stx_nlink; __u32 stx_uid; __u32 stx_gid; __u16 stx_mode; }
        return new FileStatus(
            Uid: BitConverter.ToUInt32(buffer, 20),
            Gid: BitConverter.ToUInt32(buffer, 24),
            Mode: BitConverter.ToUInt16(buffer, 28));
    }

    /// <summary>The statx system call number for x86_64, AArch64 and 32-bit ARM.</summary>
    private static long StatxSyscallNumber()
        => RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => 332,
            Architecture.Arm64 => 291,
            Architecture.Arm => 397,
            _ => throw new PlatformNotSupportedException("statx is not available on this architecture.")
        };

    /// <summary>
    /// Mode holds the 16-bit stx_mode: the file type in the upper four bits and the permissions in
    /// the lower twelve.
    /// </summary>
    internal readonly record struct FileStatus(uint Uid, uint Gid, uint Mode);

    private static class NativeMethods
    {
        private const string Libc = "libc";

        [DllImport(Libc, SetLastError = true)]
        public static extern uint geteuid();

        [DllImport(Libc, SetLastError = true)]
        public static extern int statx(
            int dirfd,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string pathname,
            int flags,
            uint mask,
            byte[] statxbuf);

        [DllImport(Libc, SetLastError = true)]
        public static extern long syscall(
            long number,
            int dirfd,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string pathname,
            int flags,
            uint mask,
            byte[] statxbuf);

        [DllImport(Libc, SetLastError = true)]
        public static extern int rename(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string oldpath,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string newpath);

        [DllImport(Libc, SetLastError = true)]
        public static extern int chown(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
            uint owner,
            uint group);

        [DllImport(Libc, SetLastError = true)]
        public static extern nint getgrnam([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

        [DllImport(Libc)]
        public static extern int getpwuid_r(uint uid, nint pwd, nint buf, nuint buflen, out nint result);
    }
}

/// <summary>
/// Thrown when the IPC socket folder is owned by another user and could not
/// be moved aside.  The message names the folder and its owner and gives the
/// command to remove it, so the operator does not have to guess why the
/// command fails.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class UntrustedSocketDirectoryException : IOException
{
    public UntrustedSocketDirectoryException(string directory, uint ownerUid, int errno)
        : base(BuildMessage(directory, ownerUid, errno))
    {
        Directory = directory;
        OwnerUid = ownerUid;
    }

    /// <summary>The offending folder.</summary>
    public string Directory { get; }

    /// <summary>uid the folder is owned by.</summary>
    public uint OwnerUid { get; }

    private static string BuildMessage(string directory, uint ownerUid, int errno)
    {
        // This can return null for a uid that has no user entry. The message then shows only the
        // number.
        string? ownerName = UnixIpcSocketSecurity.LookupUserName(ownerUid);
        string owner = ownerName is null ? $"uid {ownerUid}" : $"'{ownerName}', uid {ownerUid}";
        return $"The folder '{directory}' belongs to another user ({owner}), so it cannot be used safely and could not " +
            $"be moved aside (errno {errno}). Ask an administrator to remove it (sudo rm -rf '{directory}'), " +
            "or run the command in a login session, where the user's runtime folder /run/user/<uid> is used instead.";
    }
}
