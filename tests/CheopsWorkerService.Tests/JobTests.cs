/*
 * Runs each job of the service end to end. A request goes onto the bus through the shared fixture,
 * then the test checks the reply and the calls the platform API received. Pushes for one project
 * are picked out by project id in the path or body, because the received log holds every test's
 * traffic. One test starts its own service with default settings to check that it creates its
 * subscription. The update test also needs a marker file and a log written by the updater.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace CheopsWorkerService.Tests
{
    /// <summary>One test for each of the service's jobs, each through a request sent to the bus.</summary>
    [Collection(nameof(ServiceFixture))]
    public class JobTests(ServiceFixture service)
    {
        [Fact]
        public async Task ServiceStartedAsReadmeSaysCreatesItsSubscriptionAndAnswers()
        {
            // A separate service with no arguments runs alongside the fixture's own, under the
            // default client id "local-client".
            using var process = ServiceFixture.StartService();
            try
            {
                // Sending only after that client's subscription exists keeps the request from
                // going out before the new service can receive it.
                await service.SubscriptionCreatedAsync("local-client");
                var correlationId = await service.SendAsync(new { ClientId = "local-client", RequestType = "testConnection" });

                var reply = await service.ReplyAsync(correlationId);

                Assert.NotNull(reply);
                // The reply's sessionId equals the request's correlation id, which is how a reply
                // is matched to its request.
                Assert.Equal(correlationId, (string?)reply["sessionId"]);
                Assert.Equal("", (string?)reply["body"]);
                Assert.Contains("Queue listener started for client local-client", File.ReadAllText(ServiceFixture.ServiceLog));
            }
            finally
            {
                // The extra service is killed with its child processes even when an assertion
                // fails, so it never lingers into other tests.
                process.Kill(true);
            }
        }

        [Fact]
        public async Task GetAvailableProjectsRepliesWithEveryProject()
        {
            var correlationId = await service.SendAsync(new { ClientId = ServiceFixture.ClientId, RequestType = "getAvailableProjects" });

            // The reply body is itself a JSON string, so it is parsed again to get the project
            // array.
            var projects = JsonNode.Parse((string)(await service.ReplyAsync(correlationId))!["body"]!)!.AsArray();

            // Each name is the project code and title joined by " - ", in code order; Id holds the
            // code alone.
            Assert.Equal(new[] { "P100 - Harbour Wharf", "P200 - Hill Street Offices" }, projects.Select(p => (string?)p!["Name"]));
            Assert.Equal("P100", (string?)projects[0]!["Id"]);
        }

        [Fact]
        public async Task SyncProjectCostsPushesEveryPartOfTheProject()
        {
            // A null LastSyncDate requests the full history, so every period is pushed.
            var correlationId = await service.SendAsync(new { ClientId = ServiceFixture.ClientId, RequestType = "syncProjectCosts", CheopsProjectId = "P100", SyvetiaProjectId = 42, LastSyncDate = (DateTime?)null });

            Assert.Equal("", (string?)(await service.ReplyAsync(correlationId))!["body"]);
            // Project 42 is used by this test only, so filtering on it isolates this run's pushes
            // from the shared log.
            var received = (await service.ReceivedAsync()).Where(r => ((string)r["path"]!).Contains("/42/") || (int?)r["body"]?["ProjectId"] == 42).ToList();
            // Body takes the first push to a path and is used for paths expected once for this
            // project.
            JsonNode Body(string path) => received.First(r => (string?)r["path"] == path)["body"]!;

            Assert.Equal(new[] { "V001", "V002" }, Body("/cheops/pushVariationData")["Variations"]!.AsArray().Select(v => (string?)v!["VariationNo"]));

            var claims = received.Where(r => (string?)r["path"] == "/projects/42/progressclaims/sync").Select(r => r["body"]!).ToList();
            // Claims are pushed once per period, newest period first.
            Assert.Equal(new[] { "2024-02", "2024-01" }, claims.Select(c => ((string)c["AsAtDate"]!)[..7]));
            // Subcontractor SC01-2 in the latest period must show 120 due, with Date Paid sent as
            // a text custom field.
            var claim = claims[0]["Updates"]!.AsArray().First(u => (string?)u!["VendorCode"] == "SC01-2")!;
            Assert.Equal(120m, (decimal)claim["CurrentPaymentDue"]!);
            Assert.Equal("2024-02-26", (string?)claim["CustomFields"]!.AsArray().First(f => (string?)f!["FieldName"] == "Date Paid")!["TextValue"]);

            var costs = Body("/cheops/pushProjectCosts")["CheopsCosts"]!.AsArray();
            // Costs come in one push holding one entry per month-end, oldest first, and the last
            // entry carries the latest estimated final cost.
            Assert.Equal(new[] { "2024-01-31", "2024-02-29", "2024-03-31" }, costs.Select(c => ((string)c!["AsAtDate"]!)[..10]));
            Assert.Equal(2700.25m, (decimal)costs[2]!["Fields"]!["Estimated_Final_Cost"]!);

            Assert.Equal(new[] { "100-10", "200-20" }, Body("/cheops/pushCostCodes")["CostCodeItems"]!.AsArray().Select(c => (string?)c!["CostReference"]));

            // Cost details can arrive over several pushes, so SelectMany flattens them before
            // checking.
            var details = received.Where(r => (string?)r["path"] == "/cheops/pushCostDetails").SelectMany(r => r["body"]!["CheopsCosts"]!.AsArray()).ToList();
            var earthworks = details.Where(d => (string?)d!["CostReference"] == "100-10").ToList();
            // One earthworks detail per period is expected, in push order.
            Assert.Equal(new[] { 1000m, 500m, 800.75m }, earthworks.Select(d => (decimal)d!["CostFields"]!["Cost"]!));
            using var api = new HttpClient();
            api.DefaultRequestHeaders.Add("SyvetiaApiKey", StandIns.PlatformApi.ApiKey);
            // The WBS code ids are read straight from the API, using the API key header, so they
            // match whatever ids the API assigned.
            var wbsCodes = (await api.GetFromJsonAsync<JsonNode>("http://localhost:8080/cheops/getWbsCodesForProject/42"))!["Data"]!;
            Assert.Equal(6, details.Count);
            // Each of the six details must carry the WBS id the API holds for its cost reference.
            Assert.All(details, d => Assert.Equal((int)wbsCodes[(string)d!["CostReference"]!]!, (int)d["WbsCodeId"]!));
        }

        [Fact]
        public async Task SyncRiskOpportunitiesPushesOnePeriodAtATime()
        {
            var correlationId = await service.SendAsync(new { ClientId = ServiceFixture.ClientId, RequestType = "syncRiskOpportunities", CheopsProjectId = "P100", SyvetiaProjectId = 45, LastSyncDate = (DateTime?)null });

            Assert.Equal("", (string?)(await service.ReplyAsync(correlationId))!["body"]);
            var periods = (await service.ReceivedAsync()).Where(r => (string?)r["path"] == "/projects/45/risksopportunities/sync").Select(r => r["body"]!).ToList();

            // Risks and opportunities are pushed as one call per month-end period, oldest first.
            Assert.Equal(new[] { "2024-01-31", "2024-02-29" }, periods.Select(p => ((string)p["AsAtDate"]!)[..10]));
            // The first period holds exactly one opportunity, with its perceived value range and
            // category.
            var opportunity = periods[0]["Updates"]!.AsArray().Single(u => (string?)u!["Type"] == "Opportunity")!;
            Assert.Equal(200m, (decimal)opportunity["MinimumPerceivedValue"]!);
            Assert.Equal(800m, (decimal)opportunity["MaximumPerceivedValue"]!);
            Assert.Equal("General", (string?)opportunity["Category"]);
            // The second period holds only the item P100-RO-3.
            Assert.Equal(new[] { "P100-RO-3" }, periods[1]["Updates"]!.AsArray().Select(u => (string?)u!["VendorCode"]));
        }

        [Fact]
        public async Task TriggerUpdateInstallsAnOfferedUpdateWithoutReplying()
        {
            var updater = Path.Combine(ServiceFixture.RepositoryRoot, "stubs", "wyupdate");
            // This empty marker file offers an update, and the updater removes it when it installs
            // one.
            File.WriteAllText(Path.Combine(updater, "update-available"), "");

            var correlationId = await service.SendAsync(new { ClientId = ServiceFixture.ClientId, RequestType = "triggerUpdate" });

            // Polls every 100 ms for up to about 30 seconds until the marker is gone.
            for (var waited = 0; waited < 300 && File.Exists(Path.Combine(updater, "update-available")); waited++)
            {
                await Task.Delay(100);
            }
            Assert.False(File.Exists(Path.Combine(updater, "update-available")));
            // The last updater log line must include /fromservice.
            Assert.Contains("/fromservice", File.ReadAllLines(Path.Combine(updater, "update.log")).Last());
            // triggerUpdate sends no reply, so null is expected.
            Assert.Null(await service.ReplyAsync(correlationId, 2));
        }
    }
}
