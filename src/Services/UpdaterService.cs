/*
 * Runs wyUpdate.exe as a child process, either to check whether an update exists or to start one,
 * and blocks the calling thread until that process exits. CheckForUpdates turns the exit code into
 * a yes or no answer and logs the error case; LaunchUpdater ignores the exit code.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace CheopsWorkerService.Services
{
    public class UpdaterService
    {
        private readonly ILogger<UpdaterService> _logger;
        public UpdaterService(ILogger<UpdaterService> logger)
        {
            _logger = logger;
        }
        public bool CheckForUpdates()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = false;
            startInfo.UseShellExecute = false;
            // The name has no directory, so which file runs depends on how Process.Start resolves
            // a relative name when UseShellExecute is false.
            startInfo.FileName = "wyUpdate.exe";
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.Arguments = "/quickcheck /justcheck /noerr";
            using (Process process = Process.Start(startInfo))
            {
                // Waits with no timeout, so a hung checker holds the caller here indefinitely.
                process.WaitForExit();

                // An error and no update both return false, so callers can tell them apart only
                // from the log; any other exit code, such as 3, falls through to the final return
                // false without logging.
                switch (process.ExitCode)
                {
                    case 0: //no update avaialble
                        return false;
                    case 1: //error
                        _logger.LogError("wyUpdate returned error code checking for updates. run updater exe directly for detailed error");
                        return false;
                    case 2: //update avaialble
                        return true;
                }
            }
            return false;
        }

        public void LaunchUpdater()
        {
            _logger.LogInformation("Starting update");
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = false;
            startInfo.UseShellExecute = false;
            startInfo.FileName = "wyUpdate.exe";
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.Arguments = "/fromservice";
            using (Process process = Process.Start(startInfo))
            {
                // Blocks until the updater exits, and its exit code is never read.
                process.WaitForExit();
            }
        }
    }
}
