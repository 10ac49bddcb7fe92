namespace CanKingService.Misc;

/// <summary>
/// Indicates the kind of caller that requested an operation.
/// </summary>
public enum FileAccessCallerKind
{
    /// <summary>
    /// Caller kind is currently unavailable.
    /// </summary>
    None,

    /// <summary>
    /// Caller appears to be local and executed by user privileges.
    /// </summary>
    LocalUser,

    /// <summary>
    /// Caller appears to be local and executed by operating system privileges.
    /// </summary>
    LocalPrivileged,

    /// <summary>
    /// Caller appears to be remote.
    /// </summary>
    Remote,
}
