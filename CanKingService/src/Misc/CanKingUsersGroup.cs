using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace CanKingService.Misc;

/// <summary>
/// Manages the local group whose members may use the service. The group is created
/// with the interactively signed-in users as members the first time it is resolved;
/// administrators can edit the membership afterwards.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class CanKingUsersGroup
{
    public const string Name = "CanKing Users";
    private const string Comment = "Members can use the Kvaser CanKing service.";

    private const int NerrSuccess = 0;

    private const int NerrGroupExists = 2223;

    /// <summary>ERROR_ALIAS_EXISTS, reported by NetLocalGroupAdd when the group already exists.</summary>
    private const int ErrorAliasExists = 1379;

    /// <summary>MAX_PREFERRED_LENGTH, lets the call allocate as much as needed for all entries.</summary>
    private const int MaxPreferredLength = -1;

    /// <summary>ERROR_MORE_DATA, the buffer only holds part of the members.</summary>
    private const int ErrorMoreData = 234;

    /// <summary>The membership as the service should use it.</summary>
    /// <param name="Group">SID of the access control group.</param>
    /// <param name="Members">
    /// SIDs of the group's direct members. Snapshot, taken when the group was resolved.
    /// </param>
    internal readonly record struct Membership(
        SecurityIdentifier Group,
        IReadOnlyList<SecurityIdentifier> Members);

    /// <summary>
    /// Resolves the group, optionally creating it. Returns null if the group cannot be
    /// resolved or is missing and <paramref name="create"/> is false. Errors and
    /// progress are reported through <paramref name="log"/>.
    /// </summary>
    public static Membership? Resolve(Action<string> log, string name = Name, bool create = true)
    {
        // Looked up by name first, so an existing group is never recreated and its membership is
        // left as administrators set it.
        SecurityIdentifier? group = LookUp(name);
        if (group is null)
        {
            if (!create)
            {
                return null;
            }

            const int Level1 = 1;

            LocalGroupInfo1 info = new()
            {
                Name = name,
                Comment = Comment,
            };

            // A group created concurrently or already present under another form counts as
            // success, and the code goes on to add members and look it up again.
            int error = NativeMethods.NetLocalGroupAdd(serverName: null, level: Level1, buffer: in info, parameterError: out int _);
            if (error is not NerrSuccess
                && error is not ErrorAliasExists
                && error is not NerrGroupExists)
            {
                // Returning null makes callers fall back to administrators only, as the message
                // says.
                log($"Error: the local group '{name}' does not exist and could not be created (error {error}). Only administrators can use the service.");
                return null;
            }

            SecurityIdentifier interactive = new(WellKnownSidType.InteractiveSid, null);
            // INTERACTIVE is added as a member, which admits every user signed in at the console
            // rather than named accounts.
            int added = AddMember(name, interactive);
            log(added is 0
                ? $"Created the local group '{name}' with all interactively signed-in users as members. To restrict who can use CanKing, remove them with net localgroup \"{name}\" INTERACTIVE /delete and add users one by one."
                : $"Warning: created the local group '{name}' but could not add INTERACTIVE to it (error {added}). Add the users who should use CanKing with: net localgroup \"{name}\" <user> /add");

            // Looked up again because NetLocalGroupAdd does not return the new SID.
            group = LookUp(name);
            if (group is null)
            {
                log($"Error: the local group '{name}' was created but cannot be found. Only administrators can use the service.");
                return null;
            }
        }

        return new Membership(group, GetMembers(name, log));
    }

    /// <summary>
    /// Adds <paramref name="member"/> to the local group.
    /// </summary>
    /// <returns>0 on success, otherwise a Windows error code.</returns>
    private static int AddMember(string groupName, SecurityIdentifier member)
    {
        // The native call takes raw SID pointers, so the SID is copied into a buffer and pinned
        // until the call returns.
        byte[] sid = new byte[member.BinaryLength];
        member.GetBinaryForm(sid, 0);

        GCHandle sidHandle = GCHandle.Alloc(sid, GCHandleType.Pinned);
        try
        {
            IntPtr[] members = [sidHandle.AddrOfPinnedObject()];
            // Level 0 means each entry is a pointer to a SID; the count 1 must match the array
            // length.
            return NativeMethods.NetLocalGroupAddMembers(serverName: null, groupName, 0, members, 1);
        }
        finally
        {
            sidHandle.Free();
        }
    }

    /// <summary>
    /// Looks up the SID of the group, first as a group of this machine and then as a
    /// built-in group. Returns null if neither can be found.
    /// </summary>
    private static SecurityIdentifier? LookUp(string name)
    {
        // Tried in order with the machine name first, so a local group wins over a built-in group
        // of the same name.
        foreach (string prefix in new[] { Environment.MachineName, "BUILTIN" })
        {
            try
            {
                return (SecurityIdentifier?)new NTAccount(prefix, name).Translate(typeof(SecurityIdentifier));
            }
            catch (IdentityNotMappedException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Lists the direct members of the local group. Listing failures are reported as
    /// warnings and the members found so far are returned.
    /// </summary>
    private static List<SecurityIdentifier> GetMembers(string name, Action<string> log)
    {
        List<SecurityIdentifier> members = [];
        IntPtr resumeHandle = IntPtr.Zero;
        int error;
        do
        {
            // The maximum preferred length asks for all entries in one buffer; more data is still
            // handled by looping with the resume handle.
            int result = NativeMethods.NetLocalGroupGetMembers(
                serverName: null,
                groupName: name,
                level: 0,
                out IntPtr buffer,
                preferredMaxLength: MaxPreferredLength,
                out int entriesRead,
                out _,
                ref resumeHandle);
            try
            {
                error = result;
                if (error != NerrSuccess && error != ErrorMoreData)
                {
                    log($"Warning: could not list the members of '{name}' (error {error}). Members can only connect once they have logged on again.");
                    // Members read in earlier passes are returned even when a later pass fails.
                    return members;
                }

                for (int i = 0; i < entriesRead; ++i)
                {
                    // At level 0 the buffer is an array of pointers to SIDs, one per entry, read
                    // at pointer-sized offsets.
                    IntPtr sid = Marshal.ReadIntPtr(buffer, i * IntPtr.Size);
                    // The SID is copied into managed memory here, so freeing the native buffer
                    // afterwards does not invalidate it.
                    members.Add(new SecurityIdentifier(sid));
                }
            }
            finally
            {
                // The buffer is freed on every pass, including failures, whenever the call
                // allocated one.
                if (buffer != IntPtr.Zero)
                {
                    NativeMethods.NetApiBufferFree(buffer);
                }
            }
        }
        while (error is ErrorMoreData);

        return members;
    }

    /// <summary>
    /// Field order and Unicode strings must match the native LOCALGROUP_INFO_1 layout expected at
    /// level 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LocalGroupInfo1
    {
        public string Name;
        public string Comment;
    }

    private static class NativeMethods
    {
        [DllImport("netapi32.dll", EntryPoint = "NetLocalGroupAdd", CharSet = CharSet.Unicode)]
        public static extern int NetLocalGroupAdd(
            string? serverName,
            int level,
            in LocalGroupInfo1 buffer,
            out int parameterError);

        [DllImport("netapi32.dll", EntryPoint = "NetLocalGroupGetMembers", CharSet = CharSet.Unicode)]
        public static extern int NetLocalGroupGetMembers(
            string? serverName,
            string groupName,
            int level,
            out IntPtr buffer,
            int preferredMaxLength,
            out int entriesRead,
            out int totalEntries,
            ref IntPtr resumeHandle);

        [DllImport("netapi32.dll", EntryPoint = "NetLocalGroupAddMembers", CharSet = CharSet.Unicode)]
        public static extern int NetLocalGroupAddMembers(
            string? serverName,
            string groupName,
            int level,
            IntPtr[] buffer,
            int totalEntries);

        [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
        public static extern int NetApiBufferFree(IntPtr buffer);
    }
}
