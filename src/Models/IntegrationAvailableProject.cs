/*
 * Pairs an external project name with its external ID, both nullable strings.
 */
namespace CheopsWorkerService.Models
{
    public class IntegrationAvailableProject
    {
        public string? ExternalProjectName { get; set; }
        public string? ExternalProjectId { get; set; }//Syvetia API Project ID

    }
}
