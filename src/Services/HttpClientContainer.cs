/*
 * Holds one HttpClient, created in the constructor and exposed as a read-only field.
 */
using System.Net.Http.Headers;

namespace CheopsWorkerService.Services
{
    public class HttpClientContainer
    {
        public readonly HttpClient httpClient;

        public HttpClientContainer()
        {
            httpClient = new HttpClient();
        }
    }
}
