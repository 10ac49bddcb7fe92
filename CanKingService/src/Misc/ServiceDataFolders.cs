using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CanKingService.Misc;

/// <summary>
/// Owns the service's data folder and keeps it trustworthy.
/// <para>
/// Other components read from it to talk to the service, so ordinary users must not be able
/// to write there. On Windows the folder gets protected ACLs owned by Administrators; on Linux
/// the folders get modes that leave writing to the service's own account.
/// </para>
/// </summary>
internal static class ServiceDataFolders
{
    /// <summary>
    /// The service's data folder under the common application data folder.
    /// </summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Kvaser", "CanKing");

    internal static readonly string[] ReadableFolders = { "extensions", "extension-data", "shared-files", "ca-certificates" };

    internal static readonly string[] PrivateFolders = { "licenses" };

    /// <summary>
    /// Whether the process runs as the privileged service: SYSTEM on Windows, root on Linux.
    /// Settable so that the check can be replaced.
    /// </summary>
    internal static Func<bool> IsPrivilegedService { get; set; } = DetectPrivilegedService;

    private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    private static bool DetectPrivilegedService()
    {
        if (OperatingSystem.IsWindows())
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.IsSystem;
        }

        return OperatingSystem.IsLinux() && UnixIpcSocketSecurity.EffectiveUserId == 0;
    }

    /// <summary>
    /// Makes sure the folder can be trusted. Call once, before anything is read from it.
    /// A no-op outside the privileged service so the host can still be started from a console
    /// without administrator rights.
    /// </summary>
    public static void Secure(Action<string> log) => Secure(Root, log);

    /// <summary>Secures a specific folder.</summary>
    internal static void Secure(string root, Action<string> log)
    {
        // Checked first, since the ACL and mode changes below need SYSTEM or root rights.
        if (!IsPrivilegedService())
        {
            // A host started from a console, without administrator rights, may be unable to do
            // this at all. It is not the deployed shape, so it does not take the host down with it.
            return;
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                SecureWindows(root, log);
            }
            else if (OperatingSystem.IsLinux())
            {
                SecureLinux(root, log);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            log($"Error: could not secure {root}: {exception.Message}");
            throw;
        }
    }

    /// <summary>
    /// Creates or takes back one folder under the data folder.
    /// <para>
    /// Windows: the folder and its contents get the inherited ACL again, with an untrusted
    /// owner replaced by Administrators, and links inside are removed. Linux: the folder is
    /// prepared so that only the service's account can write it, while others may read it.
    /// </para>
    /// </summary>
    public static void PrepareExtensionFolder(string folder, Action<string> log)
    {
        // Outside the privileged service the folder is only created, with no ACL or mode changes.
        if (!IsPrivilegedService())
        {
            Directory.CreateDirectory(folder);
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            PrepareFolderWindows(folder, log);
            return;
        }

        if (OperatingSystem.IsLinux())
        {
            UnixIpcSocketSecurity.PrepareSocketDirectory(folder,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead | UnixFileMode.OtherExecute, log);
            return;
        }

        Directory.CreateDirectory(folder);
    }

    /// <summary>
    /// Writes a file through a temporary file that only SYSTEM and administrators (and, outside
    /// the privileged service, the current user) may access, then moves it over the target.
    /// On other platforms the file is readable and writable by its owner only.
    /// </summary>
    public static void WriteAdministratorsOnlyFile(string path, byte[] content)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // The temporary name starts with a dot and holds a GUID, so it never clashes with the
        // target or another writer, and it sits in the target's directory so the final move is a
        // rename on the same volume.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var acl = new FileSecurity();
                // A protected ACL with no inherited rules keeps the content from ever being
                // readable through the parent folder's rules, even for a moment.
                acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                acl.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, AccessControlType.Allow));
                acl.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, AccessControlType.Allow));
                if (!IsPrivilegedService())
                {
                    using var identity = WindowsIdentity.GetCurrent();
                    acl.AddAccessRule(new FileSystemAccessRule(identity.User!, FileSystemRights.FullControl, AccessControlType.Allow));
                }

                // The ACL is applied at creation, so the file never exists with looser rights;
                // CreateNew fails if the name is already there.
                using var stream = new FileInfo(temporary).Create(FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, acl);
                stream.Write(content);
            }
            else
            {
                using var stream = new FileStream(temporary, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                });
                stream.Write(content);
            }

            // The content only appears at the target once it is fully written; overwrite replaces
            // an older copy in one step.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Only reached with a leftover file when the write or the move failed, so no partial
            // temporary file is left behind.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Sets the modes on Linux: the root and the readable folders may be written by the owner
    /// and read by everyone, the private folders are closed to everyone but the owner, and the
    /// private key files may be read and written by the owner only.
    /// </summary>
    [SupportedOSPlatform("linux")]
    private static void SecureLinux(string root, Action<string> log)
    {
        // Mode 755: the owner writes, everyone else may only list and read.
        UnixIpcSocketSecurity.PrepareSocketDirectory(root,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
            | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
            | UnixFileMode.OtherRead | UnixFileMode.OtherExecute, log);

        foreach (var name in ReadableFolders)
        {
            PrepareIfPresent(Path.Combine(root, name),
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead | UnixFileMode.OtherExecute, log);
        }

        foreach (var name in PrivateFolders)
        {
            // Mode 700: nobody but the owner may even list the private folders.
            PrepareIfPresent(Path.Combine(root, name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, log);
        }

        foreach (var file in ExistingPrivateKeyFiles(root))
        {
            // Mode 600 on each .pfx file, since these hold private keys.
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    /// <summary>
    /// Prepares the folder only if an entry exists at its path.
    /// </summary>
    [SupportedOSPlatform("linux")]
    private static void PrepareIfPresent(string folder, UnixFileMode mode, Action<string> log)
    {
        // LStat does not follow links, so an entry that is a link still counts as present and is
        // passed on to be prepared.
        if (UnixIpcSocketSecurity.LStat(folder) is not null)
        {
            UnixIpcSocketSecurity.PrepareSocketDirectory(folder, mode, log);
        }
    }

    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier Administrators => new(WellKnownSidType.BuiltinAdministratorsSid, null);
    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier LocalSystem => new(WellKnownSidType.LocalSystemSid, null);
    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier Users => new(WellKnownSidType.BuiltinUsersSid, null);

    [SupportedOSPlatform("windows")]
    private static void SecureWindows(string root, Action<string> log)
    {
        var directory = EnsureRealDirectory(root, log);
        // The root is secured before any subfolder, so that the subfolders reset to inherited
        // rules inherit this protected ACL (SYSTEM and Administrators full control, Users read and
        // execute).
        SetProtectedAcl(directory, usersMayRead: true);

        foreach (var name in ReadableFolders)
        {
            // Passing default leaves protectedAcl null, so readable folders go back to the
            // inherited ACL of the root rather than getting a protected ACL of their own.
            ReclaimIfPresent(Path.Combine(root, name), protectedAcl: default, log);
        }
        foreach (var name in PrivateFolders)
        {
            // False gives the private folders a protected ACL without the Users read rule, so only
            // SYSTEM and Administrators reach them.
            ReclaimIfPresent(Path.Combine(root, name), protectedAcl: false, log);
        }

        foreach (var file in ExistingPrivateKeyFiles(root))
        {
            var acl = new FileSecurity();
            acl.SetOwner(Administrators);
            acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            acl.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, AccessControlType.Allow));
            new FileInfo(file).SetAccessControl(acl);
        }
    }

    private static IEnumerable<string> ExistingPrivateKeyFiles(string root)
    {
        var certificates = Path.Combine(root, "ca-certificates");
        return Directory.Exists(certificates)
            ? Directory.EnumerateFiles(certificates, "*.pfx", new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint })
            : Array.Empty<string>();
    }

    [SupportedOSPlatform("windows")]
    private static void ReclaimIfPresent(string folder, bool? protectedAcl, Action<string> log)
    {
        // Missing entries are skipped, but a file at the path counts as present and is replaced by
        // a real folder.
        if (!Directory.Exists(folder) && !File.Exists(folder))
        {
            return;
        }

        var directory = EnsureRealDirectory(folder, log);
        if (protectedAcl is { } isProtected)
        {
            SetProtectedAcl(directory, isProtected);
        }
        else
        {
            ResetToInherited(directory);
        }
    }

    [SupportedOSPlatform("windows")]
    private static void PrepareFolderWindows(string folder, Action<string> log)
    {
        var directory = EnsureRealDirectory(folder, log);
        try
        {
            ResetToInherited(directory);
            ReclaimContents(directory, log);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            // The folder or something inside it could not be taken back. Move it aside and start
            // with a new empty folder instead of leaving it under someone else's control.
            var reserve = MoveAside(folder);
            log($"Warning: could not take back '{folder}' ({exception.Message}). It was moved to '{reserve}'.");
            // The new empty folder is reset to inherited too, so it carries the parent's rules
            // like a reclaimed one would.
            ResetToInherited(Directory.CreateDirectory(folder));
        }
    }

    /// <summary>
    /// Moves an entry out of the way under a unique name and returns where it now is.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string MoveAside(string path)
    {
        // The timestamp and a GUID keep the name unique, for example
        // "extensions.untrusted-20240101120000-<32 hex digits>", so repeated moves never collide.
        var destination = $"{path}.untrusted-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}";
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Move(path, destination);
            }
            else
            {
                File.Move(path, destination);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The entry cannot be used as it is, so say so instead of going on with it.
            throw new IOException($"'{path}' could not be moved aside: {exception.Message}", exception);
        }

        return destination;
    }

    [SupportedOSPlatform("windows")]
    private static DirectoryInfo EnsureRealDirectory(string path, Action<string> log)
    {
        var directory = new DirectoryInfo(path);
        // A junction or symbolic link reports Exists as true, so the ReparsePoint flag is what
        // tells a real folder apart from a link.
        if (directory.Exists && !directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return directory;
        }

        // A plain file or a link at the path is moved aside instead of deleted, so its contents
        // stay available for inspection.
        if (directory.Exists || File.Exists(path))
        {
            var reserve = MoveAside(path);
            log($"Warning: '{path}' was not a real folder (for example a junction created by another user). It was moved to '{reserve}'.");
        }

        return Directory.CreateDirectory(path);
    }

    /// <summary>
    /// Gives the folder a protected ACL owned by Administrators, with full control for SYSTEM
    /// and administrators. <paramref name="usersMayRead"/> adds read and execute for users.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void SetProtectedAcl(DirectoryInfo directory, bool usersMayRead)
    {
        var acl = new DirectorySecurity();
        acl.SetOwner(Administrators);
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        acl.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        if (usersMayRead)
        {
            acl.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }

        directory.SetAccessControl(acl);
    }

    /// <summary>
    /// Removes the explicit access rules of an entry so it only has the inherited ones, and
    /// hands it to Administrators unless its owner is already trusted.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void ResetToInherited(FileSystemInfo entry)
    {
        FileSystemSecurity security = entry is DirectoryInfo directory ? directory.GetAccessControl() : ((FileInfo)entry).GetAccessControl();

        // An owner that is not trusted is replaced by Administrators.
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !IsTrustedOwner(owner))
        {
            security.SetOwner(Administrators);
        }

        // Protection is turned off with preserveInheritance false and every explicit rule is then
        // removed, so the entry ends up with exactly what its parent passes down.
        security.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
        foreach (FileSystemAccessRule rule in security.GetAccessRules(includeExplicit: true, includeInherited: false, targetType: typeof(SecurityIdentifier)))
        {
            security.RemoveAccessRuleSpecific(rule);
        }

        if (entry is DirectoryInfo dir)
        {
            dir.SetAccessControl((DirectorySecurity)security);
        }
        else
        {
            ((FileInfo)entry).SetAccessControl((FileSecurity)security);
        }
    }

    internal static string? TrustedOwnerForTests { get; set; }

    [SupportedOSPlatform("windows")]
    private static bool IsTrustedOwner(SecurityIdentifier owner) =>
        owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
        || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
        || string.Equals(owner.Value, TrustedInstallerSid, StringComparison.OrdinalIgnoreCase)
        || string.Equals(owner.Value, TrustedOwnerForTests, StringComparison.OrdinalIgnoreCase);

    [SupportedOSPlatform("windows")]
    private static void ReclaimContents(DirectoryInfo directory, Action<string> log)
    {
        // IgnoreInaccessible is false so that an entry that cannot be read throws, which sends
        // PrepareFolderWindows to move the whole folder aside.
        var options = new EnumerationOptions { RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false };
        foreach (var entry in directory.EnumerateFileSystemInfos("*", options))
        {
            // Reparse points are checked before anything else so that no ACL is read or set
            // through a link and the recursion never leaves the folder.
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                // Links are removed rather than followed, so that nothing outside the folder is
                // reached through them.
                if (entry is DirectoryInfo folder)
                {
                    // Non-recursive delete removes only the link itself and leaves its target
                    // alone.
                    folder.Delete(recursive: false);
                }
                else
                {
                    entry.Delete();
                }

                log("Warning: removed the link '" + entry.FullName + "' from an extension folder.");
                continue;
            }

            ResetToInherited(entry);

            if (entry is DirectoryInfo subDirectory)
            {
                ReclaimContents(subDirectory, log);
            }
        }
    }
}
