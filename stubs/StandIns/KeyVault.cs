// Stand-in for Entra ID's token endpoint (a plain sign-in stand-in: any client gets a token) and
// for Azure Key Vault, which serves the secrets in secrets.json to a caller holding that token.
using System.Text.Json;

namespace StandIns
{
    public static class KeyVault
    {
        public const int Port = 8443;
        const string Token = "stand-in-token";

        public static void Map(WebApplication app)
        {
            var secrets = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "secrets.json")))!;
            var host = $"*:{Port}";

            app.MapPost("/{**path}", (string path) =>
            {
                if (!path.EndsWith("oauth2/v2.0/token"))
                {
                    return Results.NotFound();
                }
                Program.Log("token", $"POST /{path}: token issued");
                return Results.Json(new { token_type = "Bearer", access_token = Token, expires_in = 3600 });
            }).RequireHost(host);

            app.MapGet("/secrets/{name}/{version?}", (string name, HttpContext context) =>
            {
                if (context.Request.Headers.Authorization != $"Bearer {Token}")
                {
                    // The challenge names the tenant the client was given and a scope whose host
                    // ("1") the vault address 127.0.0.1 ends with.
                    var tenant = Environment.GetEnvironmentVariable("KeyVaultTenantId");
                    Program.Log("keyvault", $"GET secret {name}: 401 challenge");
                    context.Response.Headers.WWWAuthenticate = $"Bearer authorization=\"https://localhost/{tenant}\", scope=\"api://1/.default\"";
                    return Results.Unauthorized();
                }
                if (!secrets.TryGetValue(name, out var value))
                {
                    Program.Log("keyvault", $"GET secret {name}: 404");
                    return Results.NotFound();
                }
                Program.Log("keyvault", $"GET secret {name}: 200");
                return Results.Json(new { value, id = $"https://127.0.0.1:{Port}/secrets/{name}/1" });
            }).RequireHost(host);
        }
    }
}
