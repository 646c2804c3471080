/*
 * Carries dated cost figures per WBS code for one project, with each item's amounts held by name
 * in a string-keyed dictionary rather than as fixed properties.
 */
namespace CheopsWorkerService.Models
{
    public class CheopsCostSyncModel
    {
        public int ProjectId { get; set; }
        public List<CheopsCostSyncItem>? CheopsCosts { get; set; }
    }

    public class CheopsCostSyncItem
    {
        public int WbsCodeId { get; set; }
        public DateTime AsAtDate { get; set; }
        public string? CostReference { get; set; }//=Syvetia WBS Code Name
        public string? Description { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until a caller assigns it; keys are matched with the
        /// default case-sensitive string comparer.
        /// </summary>
        public Dictionary<string, decimal> CostFields { get; set; }
    }
}
