using System.Runtime.CompilerServices;

namespace CanKingService.Tests;

/// <summary>
/// The service and the licence client keep their data in the machine-wide folder (CommonApplicationData,
/// <c>Kvaser</c>). When the test run created that folder, it is removed when the run ends.
/// </summary>
internal static class DataFolderCleanup
{
    [ModuleInitializer]
    internal static void Register()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Kvaser");
        if (!Directory.Exists(root))
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                if (Directory.Exists(root))
                {
                    Directory.Delete(root, recursive: true);
                }
            };
        }
    }
}
