/*
 * Drives the running service through the shared fixture to check the branches the jobs depend on.
 * Each test sends a request to the bus, then reads the reply and the calls the platform API
 * received. Every test in the collection shares one fixture, so received calls pile up across
 * tests. For that reason the checks either filter by project id or compare counts taken before and
 * after. The startup test instead launches its own processes and judges them by the service log
 * and their exit codes.
 */
namespace CheopsWorkerService.Tests
{
    /// <summary>The branches and error paths that the jobs rest on.</summary>
    [Collection(nameof(ServiceFixture))]
    public class BranchTests(ServiceFixture service)
    {
        [Fact]
        public async Task SyncRequestMissingAPropertyPushesNothingAndIsStillAnswered()
        {
            // The received log also holds every earlier test's pushes, so the count is taken first
            // and compared afterwards rather than checked against an absolute number.
            var before = (await service.ReceivedAsync()).Count;

            // SyvetiaProjectId is left out, so the request lacks one of the properties the sync
            // needs.
            var correlationId = await service.SendAsync(new { ClientId = ServiceFixture.ClientId, RequestType = "syncProjectCosts", CheopsProjectId = "P100", LastSyncDate = (DateTime?)null });

            // Even without every property the request still gets a reply, with an empty body.
            Assert.Equal("", (string?)(await service.ReplyAsync(correlationId))!["body"]);
            // An unchanged count means the incomplete request pushed nothing to the API.
            Assert.Equal(before, (await service.ReceivedAsync()).Count);
        }

        [Fact]
        public async Task LastSyncDateSendsClaimsInOneBatchDatedTodayAndNarrowsThePeriods()
        {
            // A LastSyncDate is given here, unlike the full sync in JobTests, and project 43 keeps
            // these pushes apart from other tests'.
            var correlationId = await service.SendAsync(new { ClientId = ServiceFixture.ClientId, RequestType = "syncProjectCosts", CheopsProjectId = "P100", SyvetiaProjectId = 43, LastSyncDate = new DateTime(2024, 3, 15, 0, 0, 0, DateTimeKind.Utc) });

            await service.ReplyAsync(correlationId);
            var received = await service.ReceivedAsync();

            var claims = received.Where(r => (string?)r["path"] == "/projects/43/progressclaims/sync").Select(r => r["body"]!).ToList();
            // Single requires exactly one claims batch, and its AsAtDate must fall on the day the
            // test runs, not on a period end.
            Assert.Equal(DateTime.Today, ((DateTime)claims.Single()["AsAtDate"]!).Date);
            Assert.Equal(4, claims[0]["Updates"]!.AsArray().Count);
            var costs = received.Single(r => (string?)r["path"] == "/cheops/pushProjectCosts" && (int?)r["body"]!["ProjectId"] == 43)["body"]!["CheopsCosts"]!.AsArray();
            // Only the month-end cost periods after the last sync date are pushed: two here,
            // against three in the full sync.
            Assert.Equal(new[] { "2024-02-29", "2024-03-31" }, costs.Select(c => ((string)c!["AsAtDate"]!)[..10]));
        }

        [Fact]
        public async Task StartupFailuresAreLoggedAndAListenerThatCannotStartEndsTheProcess()
        {
            // An empty client id must make the service stop by itself within 30 seconds.
            using (var noClientId = ServiceFixture.StartService(""))
            {
                Assert.True(noClientId.WaitForExit(30000));
                Assert.Contains("ClientId not set", File.ReadAllText(ServiceFixture.ServiceLog));
            }

            // Longer than a subscription name may be, so the listener's setup throws.
            using var listenerFails = ServiceFixture.StartService(new string('x', 51));
            try
            {
                // Polls every 100 ms, up to 300 times (about 30 seconds), until the log exists and
                // shows the listener error, and stops early once it does.
                for (var waited = 0; waited < 300 && !(File.Exists(ServiceFixture.ServiceLog) && File.ReadAllText(ServiceFixture.ServiceLog).Contains("Error when starting the listener")); waited++)
                {
                    await Task.Delay(100);
                }
                // Well before the Worker's account check, 10 s after the start.
                Assert.True(listenerFails.WaitForExit(5000));
                // Exit code 1 shows that the failed listener ended the process, rather than the
                // process being killed.
                Assert.Equal(1, listenerFails.ExitCode);
            }
            finally
            {
                // Kill(true) takes down the whole process tree, so a service that failed to exit
                // does not outlive the test.
                listenerFails.Kill(true);
            }
        }

        [Fact]
        public async Task OnlyThisClientsRequestsWithARequestTypeAreAnswered()
        {
            // Three requests go out: one for another client, one with no RequestType, and one
            // valid one.
            var otherClient = await service.SendAsync(new { ClientId = "other-client", RequestType = "testConnection" });
            var noType = await service.SendAsync(new { ClientId = ServiceFixture.ClientId });
            var answered = await service.SendAsync(new { ClientId = ServiceFixture.ClientId, RequestType = "testConnection" });

            // The valid request is awaited first; the other two are then checked with a second
            // argument of 1, and null means no reply came.
            Assert.NotNull(await service.ReplyAsync(answered));
            Assert.Null(await service.ReplyAsync(otherClient, 1));
            Assert.Null(await service.ReplyAsync(noType, 1));
        }
    }
}
