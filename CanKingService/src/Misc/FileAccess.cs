namespace CanKingService.Misc;

/// <summary>
/// Who is asking for files.
/// </summary>
public sealed record FileAccessCaller(
    FileAccessCallerKind Kind,
    uint? UnixUid = null,
    string? WindowsSid = null,
    string? UserName = null)
{
    /// <summary>
    /// Caller with no identity: the peer reported neither a usable Linux uid nor a Windows SID, so
    /// Description falls back to "unknown caller".
    /// </summary>
    public static FileAccessCaller None { get; } = new(FileAccessCallerKind.None);

    /// <summary>
    /// A remote client: the access root is enforced.
    /// </summary>
    public static FileAccessCaller Remote { get; } = new(FileAccessCallerKind.Remote);

    /// <summary>
    /// The service process itself, treated as a privileged local caller.
    /// </summary>
    public static FileAccessCaller ServiceProcess { get; } = new(FileAccessCallerKind.LocalPrivileged);

    public FileAccessCallerKind Kind { get; init; } = Kind;

    public uint? UnixUid { get; init; } = UnixUid;

    public string? WindowsSid { get; init; } = WindowsSid;

    /// <summary>
    /// The account name, if known.
    /// </summary>
    public string? UserName { get; init; } = UserName;

    /// <summary>
    /// Human readable reference to the caller, e.g. "uid 1000", the account name
    /// or the SID. Used in error messages and log output.
    /// </summary>
    public string Description => Kind switch
    {
        FileAccessCallerKind.LocalUser or FileAccessCallerKind.LocalPrivileged =>
            UserName ??
            (UnixUid != null ? $"uid {UnixUid}" :
            (WindowsSid != null ? WindowsSid :
            "unknown caller")),

        FileAccessCallerKind.Remote => "remote client",

        _ => "unknown caller",
    };

    /// <summary>
    /// Peers reported as privileged, or running as the service account, count as
    /// privileged; every other identified peer is a plain local user.
    /// </summary>
    internal static FileAccessCaller FromLocalPeer(ILocalPeerIdentityFeature peer)
    {
        // Only the identity native to the running platform is kept, so a peer reporting both
        // values yields just one of them.
        uint? uid = OperatingSystem.IsLinux() ? peer.UnixUid : null;
        string? sid = OperatingSystem.IsWindows() ? peer.WindowsSid : null;

        // Without any identity the caller cannot be classified, so it becomes None instead of a
        // local user.
        if (uid == null && sid == null)
        {
            return None;
        }

        // A peer that runs as the same account as this service gets the same rights as the service
        // itself, even if it was not reported as privileged.
        var kind = peer.IsPrivileged || IsServiceAccount(uid, sid)
            ? FileAccessCallerKind.LocalPrivileged
            : FileAccessCallerKind.LocalUser;

        return new FileAccessCaller(kind, uid, sid, peer.UserName);
    }

    private static bool IsServiceAccount(uint? uid, string? sid)
    {
        if (uid != null && OperatingSystem.IsLinux())
        {
            // Compared with the effective uid, so a service running under a changed effective id
            // matches peers of that id, not of the real uid.
            return uid == UnixIpcSocketSecurity.EffectiveUserId;
        }

        if (sid != null && OperatingSystem.IsWindows())
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            // SIDs are compared ignoring case; a missing current user SID never matches.
            return string.Equals(identity.User?.Value, sid, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }
}

/// <summary>
/// Refused by the file access broker: the caller may not touch the file (see
/// <see cref="FileAccessRoot"/>), or no file service is running for the caller to
/// reach its files through (see <see cref="FileServiceUnavailable"/>).
/// </summary>
public sealed class FileAccessDeniedException : UnauthorizedAccessException
{
    public FileAccessDeniedException(string message) : base(message) { }

    public FileAccessDeniedException(string message, Exception innerException)
        : base(message, innerException) { }

    /// <summary>
    /// The cause is passed on as inner exception only when one is given, so the message stays the
    /// same either way.
    /// </summary>
    internal static FileAccessDeniedException FileServiceUnavailable(FileAccessCaller caller, Exception? cause = null)
    {
        var message = "Files of " + caller.Description + " can only be accessed through their CanKingFileService, which is not running. It is started by CanKing and by ck; when using the API directly, start CanKingFileService as that user first.";

        return cause == null ? new(message) : new(message, cause);
    }

    internal static FileAccessDeniedException OutsideFileAccessRoot(string path) =>
        new("Remote clients can only access files under the file access root (FileAccessRootPath). '" + path + "' is outside it.");

    internal static FileAccessDeniedException NoCaller() =>
        new("File access is only available within a request from a client.");
}
