/*
 * Holds an external project's ID, name and code, all nullable strings.
 */
namespace CheopsWorkerService.Models
{
    public class SyvetiaExternalProjectModel
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
    }
}
