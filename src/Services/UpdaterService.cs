using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace CheopsWorkerService.Services
{
    /// <summary>
    /// Runs wyUpdate.exe to check for and install updates; both methods block until the process
    /// exits.
    /// </summary>
    public class UpdaterService
    {
        private readonly ILogger<UpdaterService> _logger;
        public UpdaterService(ILogger<UpdaterService> logger)
        {
            _logger = logger;
        }
        /// <summary>
        /// True only on exit code 2; code 1 is logged, and 0 or any other code returns false.
        /// </summary>
        public bool CheckForUpdates()
        {
            ProcessStartInfo p = new ProcessStartInfo();
            p.CreateNoWindow = false;
            p.UseShellExecute = false;
            p.FileName = "wyUpdate.exe";
            p.WindowStyle = ProcessWindowStyle.Hidden;
            p.Arguments = "/quickcheck /justcheck /noerr";
            // Process.Start throws if the executable is not found, so that case raises an
            // exception rather than returning false.
            using (Process x = Process.Start(p))
            {
                x.WaitForExit();

                switch (x.ExitCode)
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
            ProcessStartInfo p = new ProcessStartInfo();
            p.CreateNoWindow = false;
            p.UseShellExecute = false;
            p.FileName = "wyUpdate.exe";
            p.WindowStyle = ProcessWindowStyle.Hidden;
            p.Arguments = "/fromservice";
            using (Process x = Process.Start(p))
            {
                x.WaitForExit();
            }
        }
    }
}
