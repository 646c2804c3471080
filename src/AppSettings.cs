namespace CheopsWorkerService
{
    /// <summary>
    /// The AppSettings section of appsettings.json; ClientId names this client on the request topic.
    /// </summary>
    public class AppSettings
    {
        public string? ClientId { get; set; }
    }
}
