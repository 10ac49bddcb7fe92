using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace CanKingService.Misc;

/// <summary>
/// The account of the process at the other end of a named pipe.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsPipePeer
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;

    public sealed record Account(string Sid, string Name, int ProcessId, bool IsElevatedAdministrator);

    /// <summary>The account of the process that created the pipe.</summary>
    public static Account GetServer(SafePipeHandle pipe) =>
        GetAccount(GetNamedPipeServerProcessId(pipe, out uint pid) ? pid : throw new Win32Exception());

    /// <summary>The account of the process connected to the pipe.</summary>
    public static Account GetClient(SafePipeHandle pipe) =>
        GetAccount(GetNamedPipeClientProcessId(pipe, out uint pid) ? pid : throw new Win32Exception());

    private static Account GetAccount(uint processId)
    {
        using var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process.IsInvalid || !OpenProcessToken(process, TokenQuery, out var token))
        {
            throw new Win32Exception();
        }
        using (token)
        using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
        {
            // A filtered (not elevated) token holds Administrators only for deny, so the role
            // check is true only for an elevated administrator.
            bool elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            string sid = identity.User?.Value ?? throw new InvalidOperationException("The pipe peer's account has no SID.");
            return new Account(sid, identity.Name, (int)processId, elevated);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
}
