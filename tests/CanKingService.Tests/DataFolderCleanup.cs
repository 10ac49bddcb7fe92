using System.Runtime.CompilerServices;

namespace CanKingService.Tests;

/// <summary>
/// The service and the licence client keep their data in the machine-wide folder (CommonApplicationData,
/// <c>Kvaser</c>). When the test run created that folder, it is removed when the run ends.
/// </summary>
internal static class DataFolderCleanup
{
    /// <summary>The machine-wide data folder.</summary>
    internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Kvaser");

    [ModuleInitializer]
    internal static void Register()
    {
        if (!Directory.Exists(Root))
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                if (Directory.Exists(Root))
                {
                    Directory.Delete(Root, recursive: true);
                }
            };
        }
    }
}
