/*
 * Carries one project's cost snapshots, each an as-at date plus a dictionary of named decimal
 * fields; the list and each dictionary are required at creation.
 */
namespace CheopsWorkerService.Models
{
    public class CheopsProjectCostSyncModel
    {
        public int ProjectId { get; set; }
        public required List<CheopsProjectCostSyncItem> CheopsCosts { get; set; }
    }

    public class CheopsProjectCostSyncItem
    {
        public DateTime AsAtDate { get; set; }
        public required Dictionary<string, decimal> Fields { get; set; }
    }
}
