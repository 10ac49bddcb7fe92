/*
 * Describes a local peer; Unresolved yields an unprivileged one whose description is the reason.
 */
namespace CanKingService.Misc;

internal readonly record struct LocalPeer(
    bool IsPrivileged, string Description, uint? UnixUid = null, string? WindowsSid = null,
    string? UserName = null)
{
    public static LocalPeer Unresolved(string reason) => new(false, reason);
}
