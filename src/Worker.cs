/*
 * Hosted service that starts the message listener when the host starts and stops it on shutdown,
 * and otherwise only logs. After a 10-second delay it records the account it runs under and
 * whether that account is an administrator, then logs its version once a day until stopped. Any
 * error other than cancellation ends the whole process with exit code 1.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using CheopsWorkerService.Services;

namespace CheopsWorkerService
{
    public sealed class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly MessageListener _messageListener;
        private readonly UpdaterService _updaterService;

        public Worker(
            ILogger<Worker> logger,
            MessageListener messageListener,
            UpdaterService updaterService)
        {
            _logger = logger;
            _messageListener = messageListener;
            _updaterService = updaterService;
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Worker service starting");

            // Start listening for messages in a background task
            _ = Task.Run(() => _messageListener.StartListeningAsync(cancellationToken));

            return base.StartAsync(cancellationToken);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Worker service stopping");

            // Stop listening for messages
            await _messageListener.StopListeningAsync();

            await base.StopAsync(cancellationToken);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);

                // WindowsIdentity works only on Windows; elsewhere it throws, and the general
                // catch ends the process.
                var identity = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(identity);
                var user = identity.Name;
                var admin = principal.IsInRole(WindowsBuiltInRole.Administrator);

                _logger.LogInformation($"running as : {user}, has admin: {admin}");

                while (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogInformation("Worker version 1.6.3");

                    // Wait for 1 day before next execution
                    await Task.Delay(TimeSpan.FromDays(1), stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when service is stopping
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
                // Exiting here means any failure in this loop stops the whole process, not just
                // this background task.
                Environment.Exit(1);
            }
        }
    }
}
