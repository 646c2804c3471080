using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using CheopsWorkerService.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CheopsWorkerService.Tests
{
    /// <summary>
    /// Starts the stand-ins once for all tests, and the service's own MessageListener with the
    /// services registered as Program.cs registers them (without the Worker, whose Windows account
    /// check ends the process on Linux). It listens as client "test-client", so that the service
    /// process started by StartTests ("local-client" in appsettings.json) has its own subscription.
    /// </summary>
    public sealed class ServiceFixture : IAsyncLifetime
    {
        public const string ClientId = "test-client";
        public static readonly string RepositoryRoot = FindRoot(AppContext.BaseDirectory);
        public static readonly string ServiceLog = Path.Combine(RepositoryRoot, "src", "log.txt");
        readonly HttpClient http = new();
        readonly CancellationTokenSource stop = new();
        MessageListener listener = null!;

        public async Task InitializeAsync()
        {
            await StandIns.Program.StartAsync(Array.Empty<string>());
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
            builder.Configuration["AppSettings:ClientId"] = ClientId;
            builder.Services.AddSingleton<OrchestratorService>();
            builder.Services.AddSingleton<HttpClientContainer>();
            builder.Services.AddSingleton<CheopsQueryService>();
            builder.Services.AddSingleton<SyvetiaService>();
            builder.Services.AddSingleton<StorageQueueClientService>();
            builder.Services.AddSingleton<KeyVaultService>();
            builder.Services.AddSingleton<MessageListener>();
            builder.Services.AddSingleton<UpdaterService>();
            listener = builder.Build().Services.GetRequiredService<MessageListener>();
            _ = listener.StartListeningAsync(stop.Token);
            await SubscriptionCreatedAsync(ClientId);
        }

        /// <summary>Waits until a client's subscription exists: requests sent before then are lost.</summary>
        public async Task SubscriptionCreatedAsync(string clientId)
        {
            for (var waited = 0; waited < 300; waited++)
            {
                if ((await http.GetAsync($"http://localhost:5672/syvetia-cheops-requests/Subscriptions/{clientId}")).IsSuccessStatusCode)
                {
                    return;
                }
                await Task.Delay(100);
            }
        }

        public async Task DisposeAsync()
        {
            await listener.StopListeningAsync();
            stop.Cancel();
        }

        /// <summary>Starts the service as the README does, in src/ with log.txt removed, optionally as another client.</summary>
        public static Process StartService(string? clientId = null)
        {
            File.Delete(ServiceLog);
            var start = new ProcessStartInfo("dotnet", "run --no-build") { WorkingDirectory = Path.GetDirectoryName(ServiceLog), RedirectStandardOutput = true };
            if (clientId != null)
            {
                start.Environment["AppSettings__ClientId"] = clientId;
            }
            return Process.Start(start)!;
        }

        /// <summary>Sends a request to the request topic, as the platform does.</summary>
        public async Task<string> SendAsync(object properties)
        {
            var correlationId = Guid.NewGuid().ToString();
            var response = await http.PostAsJsonAsync("http://localhost:5672/send/syvetia-cheops-requests", new { correlationId, properties }, new JsonSerializerOptions());
            response.EnsureSuccessStatusCode();
            return correlationId;
        }

        /// <summary>The reply to a request, or null when none came within the wait.</summary>
        public async Task<JsonNode?> ReplyAsync(string correlationId, int seconds = 30)
        {
            for (var waited = 0; waited < seconds * 10; waited++)
            {
                var sent = await http.GetFromJsonAsync<JsonArray>("http://localhost:5672/sent/syvetia-cheops-responses");
                var reply = sent!.FirstOrDefault(m => (string?)m!["correlationId"] == correlationId);
                if (reply != null)
                {
                    return reply;
                }
                await Task.Delay(100);
            }
            return null;
        }

        /// <summary>Every request the API stand-in accepted, in arrival order.</summary>
        public async Task<List<JsonNode>> ReceivedAsync() =>
            (await http.GetFromJsonAsync<JsonArray>("http://localhost:8080/received"))!.Select(r => r!).ToList();

        static string FindRoot(string directory) =>
            File.Exists(Path.Combine(directory, "CheopsWorkerService.slnx")) ? directory : FindRoot(Path.GetDirectoryName(directory)!);
    }

    [CollectionDefinition(nameof(ServiceFixture))]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
