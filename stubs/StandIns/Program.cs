// Stand-ins for every server the worker service talks to, in one program (see README.md):
// Entra ID token + Key Vault on https://127.0.0.1:8443, the platform's HTTP API on
// http://localhost:8080, the SQL Server cost database (TDS over SQLite) on localhost:1433 and
// Service Bus (AMQP and its admin HTTP on one port) on localhost:5672.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace StandIns
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var app = await StartAsync(args);
            await app.WaitForShutdownAsync();
        }

        /// <summary>Starts every stand-in and returns once they all listen.</summary>
        public static async Task<WebApplication> StartAsync(string[] args)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            builder.Logging.ClearProviders();
            var certFile = Environment.GetEnvironmentVariable("SSL_CERT_FILE")
                ?? throw new InvalidOperationException("SSL_CERT_FILE is not set: source stubs/env first");
            var cert = X509Certificate2.CreateFromPemFile(certFile, Path.Combine(Path.GetDirectoryName(certFile)!, "key.pem"));
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, KeyVault.Port, listen => listen.UseHttps(cert));
                kestrel.ListenLocalhost(PlatformApi.Port);
                kestrel.Listen(IPAddress.Loopback, ServiceBus.AdminPort);
            });
            var app = builder.Build();
            KeyVault.Map(app);
            PlatformApi.Map(app);
            ServiceBus.MapAdmin(app);
            await app.StartAsync();
            TdsServer.Start(Path.Combine(AppContext.BaseDirectory, "seed.sql"));
            ServiceBus.Start();
            return app;
        }

        public static void Log(string part, string line) => Console.WriteLine($"[{part}] {line}");

        /// <summary>Accepts connections on both loopback addresses, as "localhost" may be either.</summary>
        public static void Listen(int port, Func<TcpClient, Task> serve)
        {
            foreach (var address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
            {
                var listener = new TcpListener(address, port);
                listener.Start();
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        var client = await listener.AcceptTcpClientAsync();
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await serve(client);
                            }
                            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
                            {
                            }
                        });
                    }
                });
            }
        }
    }
}
