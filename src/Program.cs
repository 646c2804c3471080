/*
 * Builds and runs the service host. It authenticates to Key Vault with the Secrets values, reads
 * the Stackify API key and configures Serilog to write to Stackify and to log.txt under the
 * content root, all before any service is registered. The services are registered as singletons
 * with Worker as the hosted service, and host.Run blocks until shutdown. An exception during setup
 * or while the host runs is logged, and the finally block flushes the log before the process ends.
 */
namespace CheopsWorkerService
{
    using System;
    using System.Threading.Tasks;
    using Azure.Identity;
    using Azure.Security.KeyVault.Secrets;
    using CheopsWorkerService.Services;
    using Microsoft.Extensions.Hosting;
    using Serilog;
    using Serilog.Events;
    using StackifyLib;

    internal class Program
    {
        static async Task Main(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(args);

            try
            {
                var credential = new ClientSecretCredential(Secrets.KeyVaultTenantId, Secrets.KeyVaultClientId, Secrets.KeyVaultClientSecret);
                var keyVaultClient = new SecretClient(new Uri(Secrets.KeyVaultUrl), credential);

                var settingsSection = builder.Configuration.GetSection(nameof(AppSettings));

                // Get app setting from config
                var appEnvironment = settingsSection.GetValue<string>(nameof(AppSettings.ClientId));

                if (string.IsNullOrEmpty(appEnvironment))
                {
                    throw new Exception("ClientId not set");
                }

                // GetSecret is synchronous and throws if the secret cannot be read; that happens
                // before the Serilog logger exists, so the catch block falls back to a file-only
                // logger.
                var stackifyApiKey = keyVaultClient.GetSecret("StackifyApiKey").Value.Value;

                Config.ApiKey = stackifyApiKey;
                Config.AppName = "Syvetia Cheops Worker";
                Config.Environment = appEnvironment;

                // Assigning to Log.Logger as well lets the catch and finally blocks use this same
                // logger; the file size limit is 1 * 1024 * 1024 * 1024 = 1,073,741,824 bytes,
                // with up to 31 files retained.
                var logger = Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                    .Enrich.FromLogContext()
                    .WriteTo.Stackify()
                    .WriteTo.File(Path.Join(builder.Environment.ContentRootPath, "log.txt"),
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1 * 1024 * 1024 * 1024,
                        rollOnFileSizeLimit: false,
                        retainedFileCountLimit: 31)
                    .CreateLogger();

                // Clear Logging and use Serilog
                builder.Logging.ClearProviders();
                // Passing false means the logging provider does not dispose the logger;
                // CloseAndFlushAsync in the finally block releases it instead.
                builder.Logging.AddSerilog(logger, false);

                builder.Services.AddWindowsService(options =>
                {
                    options.ServiceName = "Cheops Syvetia Service";
                });

                // Register Services
                builder.Services.AddSingleton<OrchestratorService>();
                builder.Services.AddSingleton<HttpClientContainer>();
                builder.Services.AddSingleton<CheopsQueryService>();
                builder.Services.AddSingleton<SyvetiaService>();
                builder.Services.AddSingleton<StorageQueueClientService>();
                builder.Services.AddSingleton<KeyVaultService>();
                builder.Services.AddSingleton<MessageListener>();
                builder.Services.AddSingleton<UpdaterService>();

                builder.Services.AddHostedService<Worker>();

                // Build the Host
                var host = builder.Build();

                // Run the Host
                host.Run();
            }
            catch (Exception ex)
            {
                // A failure before the logger above is built still goes to log.txt.
                if (Log.Logger == Serilog.Core.Logger.None)
                {
                    Log.Logger = new LoggerConfiguration().WriteTo.File(Path.Join(builder.Environment.ContentRootPath, "log.txt")).CreateLogger();
                }
                Log.Error(ex, "service startup error");
            }
            finally
            {
                // Runs whether startup succeeded or failed, so buffered events are written out
                // before the process ends.
                await Log.CloseAndFlushAsync();
            }
        }
    }
}
