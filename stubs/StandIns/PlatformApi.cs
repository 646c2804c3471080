// Stand-in for the platform's HTTP API: it checks the SyvetiaApiKey header, keeps every request
// it accepts, gives each pushed cost reference an id per project and answers the WBS code lookup.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns
{
    public static class PlatformApi
    {
        public const int Port = 8080;
        public const string ApiKey = "local-api-key";

        static readonly List<object> Received = new();
        static readonly Dictionary<int, Dictionary<string, int>> CostCodes = new();
        static int lastCostCodeId;

        public static void Map(WebApplication app)
        {
            var host = $"*:{Port}";
            app.MapGet("/received", () => { lock (Received) return Results.Json(Received.ToList()); }).RequireHost(host);

            app.Map("/{**path}", async (string path, HttpContext context) =>
            {
                var method = context.Request.Method;
                if (context.Request.Headers["SyvetiaApiKey"] != ApiKey)
                {
                    Program.Log("api", $"{method} /{path}: 401");
                    return Results.Unauthorized();
                }
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                Program.Log("api", $"{method} /{path}: {body.Length} bytes");
                var model = body.Length == 0 ? null : JsonNode.Parse(body);
                lock (Received)
                {
                    Received.Add(new { method, path = "/" + path, body = model });
                    if (path == "cheops/pushCostCodes")
                    {
                        var codes = GetCodes(model!["ProjectId"]!.GetValue<int>());
                        foreach (var item in model["CostCodeItems"]!.AsArray())
                        {
                            codes.TryAdd(item!["CostReference"]!.GetValue<string>(), ++lastCostCodeId);
                        }
                    }
                    if (path.StartsWith("cheops/getWbsCodesForProject/"))
                    {
                        return Results.Json(new { Data = GetCodes(int.Parse(path.Split('/')[^1])) }, new JsonSerializerOptions());
                    }
                }
                return Results.Ok();
            }).RequireHost(host);
        }

        static Dictionary<string, int> GetCodes(int projectId)
        {
            if (!CostCodes.TryGetValue(projectId, out var codes))
            {
                CostCodes[projectId] = codes = new Dictionary<string, int>();
            }
            return codes;
        }
    }
}
