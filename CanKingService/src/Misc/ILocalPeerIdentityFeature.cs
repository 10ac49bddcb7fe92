namespace CanKingService.Misc;

/// <summary>
/// Provides locally obtained peer identity information for the current pipe connection.
/// </summary>
internal interface ILocalPeerIdentityFeature
{
    /// <summary>
    /// Gets a value indicating whether the local peer appears to be privileged.
    /// </summary>
    bool IsPrivileged { get; }

    /// <summary>
    /// Gets a human readable description of the local peer identity.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Gets the uid value obtained from the local peer identity.
    /// </summary>
    uint? UnixUid { get; }

    /// <summary>
    /// Gets the SID value obtained from the local peer identity.
    /// </summary>
    string? WindowsSid { get; }

    /// <summary>
    /// Gets the user name obtained from the local peer identity.
    /// </summary>
    string? UserName { get; }
}
