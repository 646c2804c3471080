/*
 * Holds a budget reference and its description, both nullable strings.
 */
namespace CheopsWorkerService.Models.CheopsDb
{
    public class ProjectBudget
    {
        public string? Budget_Reference { get; set; }
        public string? Description { get; set; }
    }
}
