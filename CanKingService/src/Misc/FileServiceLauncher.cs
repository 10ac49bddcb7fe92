/*
 * Makes sure the current user's file service can be reached, launching it when a probe connection
 * fails. EnsureRunning opens and immediately closes a connection to the service. Any exception
 * sends it to Start, which looks for the executable in the app base directory and the assembly
 * directory and launches the first one found. A true result from Start means only that a process
 * was launched, not that it already accepts connections.
 */
using System.Diagnostics;

namespace CanKingService.Misc
{
    public static class FileServiceLauncher
    {
        public static bool EnsureRunning()
        {
            try
            {
                using (IpcConnection.ConnectToOwnFileService()) { }
                return true;
            }
            catch
            {
                return Start();
            }
        }

        private static IEnumerable<string> CandidatePaths()
        {
            string exeName = OperatingSystem.IsWindows() ? "CanKingFileService.exe" : "CanKingFileService";
            string? assemblyDirectory = Path.GetDirectoryName(typeof(FileServiceLauncher).Assembly.Location);
            // An empty assembly location leaves only the base directory to search.
            string[] directories = string.IsNullOrEmpty(assemblyDirectory)
                ? [AppContext.BaseDirectory]
                : [AppContext.BaseDirectory, assemblyDirectory];
            // Distinct keeps a directory that appears under both names from being probed twice.
            foreach (string directory in directories.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                yield return Path.Combine(directory, exeName);
            }
        }

        private static bool Start()
        {
            try
            {
                string? path = CandidatePaths().FirstOrDefault(File.Exists);
                if (path is null)
                {
                    return false;
                }
                ProcessStartInfo startInfo;
                if (OperatingSystem.IsWindows())
                {
                    // On Windows the service is shell-executed with a hidden window; on other
                    // platforms it is spawned directly with a background flag.
                    startInfo = new ProcessStartInfo
                    {
                        FileName = path,
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = Path.GetDirectoryName(path)
                    };
                }
                else
                {
                    startInfo = new ProcessStartInfo
                    {
                        FileName = path,
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(path)
                    };
                    startInfo.ArgumentList.Add("--background");
                }
                using Process? process = Process.Start(startInfo);
                // Process.Start can return null, for example when shell execution starts no new
                // process; that counts as failure.
                return process is not null;
            }
            catch
            {
                // Any launch error is reported as false rather than thrown.
                return false;
            }
        }
    }
}
