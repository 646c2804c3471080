namespace CheopsWorkerService.Models
{
    /// <summary>
    /// Pairs SyvetiaProjectId with ExternalProjectId; the external ID must be set at creation.
    /// </summary>
    public class MappedProjectModel
    {
        public int SyvetiaProjectId { get; set; }
        public required string ExternalProjectId { get; set; }
    }
}
