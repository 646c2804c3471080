/*
 * Sends Cheops data to the Syvetia HTTP API and reads WBS codes back from it. Each method builds a
 * request from the base URL plus a fixed route, adds the API key header, serializes the model with
 * Newtonsoft.Json as UTF-8 JSON and sends it through the HttpClient held by HttpClientContainer.
 * Any non-success response throws InvalidOperationException carrying the status code. The push
 * methods send nothing when their collection is empty, so callers may pass empty models.
 */
namespace CheopsWorkerService.Services
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.Json;
    using System.Threading.Tasks;
    using CheopsWorkerService.Models;
    using Microsoft.Extensions.Configuration;
    using Newtonsoft.Json;

    /// <summary>
    /// Every call reads AppSettings:SyvetiaApiKey on each request rather than caching it, and
    /// sends it in a SyvetiaApiKey header.
    /// </summary>
    public class SyvetiaService
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Supplies the HttpClient instance that sends every request from this class.
        /// </summary>
        private readonly HttpClientContainer _httpClientContainer;
        private readonly ILogger<SyvetiaService> _logger;

        /// <summary>
        /// This value is used when AppSettings:SyvetiaApiUrl is missing or empty. Routes are
        /// appended after a "/", so the base has no trailing slash.
        /// </summary>
        private readonly string _apiBaseUrl = "https://api.example";

        public SyvetiaService(
            HttpClientContainer httpClientContainer,
            ILogger<SyvetiaService> logger,
            IConfiguration configuration)
        {
            _httpClientContainer = httpClientContainer;
            _logger = logger;
            _configuration = configuration;

            // Read only here, so a changed SyvetiaApiUrl takes effect only when the service is
            // constructed again; since the class is registered as a singleton, that is once per
            // process. A base value B makes PushCostCodes post to B + "/cheops/pushCostCodes".
            var baseUrl = _configuration["AppSettings:SyvetiaApiUrl"];

            if (!String.IsNullOrEmpty(baseUrl))
            {
                _apiBaseUrl = baseUrl;
            }
        }

        /// <summary>
        /// The Count check runs first, so a model whose CheopsCosts is null throws
        /// NullReferenceException rather than sending, and an empty list returns with no request
        /// and no log entry.
        /// </summary>
        public async Task PushProjectCosts(CheopsProjectCostSyncModel model)
        {
            if (model.CheopsCosts.Count > 0)
            {
                // This is the only push that logs before sending; the template records
                // model.ProjectId under the SyvetiaProjectId name.
                _logger.LogInformation("#cheops #worker Pushing project costs (Syvetia Project {SyvetiaProjectId})", model.ProjectId);

                var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/cheops/pushProjectCosts");

                var apiKey = _configuration["AppSettings:SyvetiaApiKey"];
                request.Headers.Add("SyvetiaApiKey", apiKey);

                // Newtonsoft.Json uses its default settings here, so property names go out as
                // declared on the model unless its attributes rename them.
                var payload = JsonConvert.SerializeObject(model);

                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                // A network failure or timeout throws from SendAsync itself and never reaches the
                // status check below.
                var response = await _httpClientContainer.httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Received unexpected API response when pushing project costs ({response.StatusCode}");
                }
            }
        }

        /// <summary>
        /// Same flow as PushProjectCosts, but gated on CostCodeItems, posted to pushCostCodes and
        /// not logged.
        /// </summary>
        public async Task PushCostCodes(CheopsCostCodesModel model)
        {
            if (model.CostCodeItems.Count > 0)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/cheops/pushCostCodes");
                var apiKey = _configuration["AppSettings:SyvetiaApiKey"];
                request.Headers.Add("SyvetiaApiKey", apiKey);
                var payload = JsonConvert.SerializeObject(model);
                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _httpClientContainer.httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Received unexpected API response when pushing WBS data ({response.StatusCode}");
                }
            }
        }

        /// <summary>
        /// Unlike the push methods, this call always sends a request and reads the body with
        /// System.Text.Json rather than Newtonsoft; projectId 42 gives the route
        /// /cheops/getWbsCodesForProject/42, and the result is whatever Data holds.
        /// </summary>
        public async Task<Dictionary<string, int>> GetWbsCodesForProject(int projectId)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/cheops/getWbsCodesForProject/{projectId}");
            var apiKey = _configuration["AppSettings:SyvetiaApiKey"];
            request.Headers.Add("SyvetiaApiKey", apiKey);
            var response = await _httpClientContainer.httpClient.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                // System.Text.Json matches property names case-sensitively by default. If the JSON
                // names differ from SyvetiaApiResponse, Data stays null. A body of "null" gives a
                // null model and makes the next line throw.
                var responseModel = System.Text.Json.JsonSerializer.Deserialize<SyvetiaApiResponse<Dictionary<string, int>>>(responseContent);
                return responseModel.Data;
            }
            else
            {
                throw new InvalidOperationException($"Received unexpected API response when fetching WBS data ({response.StatusCode}");
            }
        }

        /// <summary>
        /// Posts a CheopsCostSyncModel to pushCostDetails; its error text matches PushProjectCosts,
        /// so the exception message alone does not tell the two apart.
        /// </summary>
        public async Task PushCostDetails(CheopsCostSyncModel model)
        {
            if (model.CheopsCosts.Count > 0)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/cheops/pushCostDetails");

                var apiKey = _configuration["AppSettings:SyvetiaApiKey"];
                request.Headers.Add("SyvetiaApiKey", apiKey);

                var payload = JsonConvert.SerializeObject(model);

                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _httpClientContainer.httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Received unexpected API response when pushing project costs ({response.StatusCode}");
                }
            }
        }

        /// <summary>
        /// Uses PATCH on a project-scoped route built from model.ProjectId, so ProjectId 7 gives
        /// /projects/7/risksopportunities/sync.
        /// </summary>
        public async Task PushRiskOpportunities(RiskOppSyncModel model)
        {
            if (model.Updates.Count > 0)
            {
                var request = new HttpRequestMessage(HttpMethod.Patch, $"{_apiBaseUrl}/projects/{model.ProjectId}/risksopportunities/sync");
                var apiKey = _configuration["AppSettings:SyvetiaApiKey"];
                request.Headers.Add("SyvetiaApiKey", apiKey);
                var payload = JsonConvert.SerializeObject(model);
                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _httpClientContainer.httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Received unexpected API response when pushing R&O details ({response.StatusCode}");
                }
            }
        }

        /// <summary>
        /// Posts to pushVariationData only when Variations has at least one entry.
        /// </summary>
        public async Task PushVariations(CheopsVariationSyncModel model)
        {
            if (model.Variations.Count > 0)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/cheops/pushVariationData");

                var apiKey = _configuration["AppSettings:SyvetiaApiKey"];
                request.Headers.Add("SyvetiaApiKey", apiKey);

                var payload = JsonConvert.SerializeObject(model);

                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _httpClientContainer.httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Received unexpected API response when pushing variations ({response.StatusCode}");
                }
            }
        }

        /// <summary>
        /// The project id comes from the separate projectId argument rather than the model and only
        /// shapes the PATCH route; the body holds just the serialized model.
        /// </summary>
        public async Task PushProgressClaims(ProgressClaimsSyncModel model, int projectId)
        {
            if (model.Updates.Count > 0)
            {
                var request = new HttpRequestMessage(HttpMethod.Patch, $"{_apiBaseUrl}/projects/{projectId}/progressclaims/sync");
                var apiKey = _configuration["AppSettings:SyvetiaApiKey"];
                request.Headers.Add("SyvetiaApiKey", apiKey);
                var payload = JsonConvert.SerializeObject(model);
                request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _httpClientContainer.httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Received unexpected API response when pushing progress claims ({response.StatusCode}");
                }
            }
        }
    }
}
