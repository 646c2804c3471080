/*
 * Groups cost reference and description pairs under one integer project ID; the list is nullable,
 * so readers must allow for null as well as empty.
 */
namespace CheopsWorkerService.Models
{
    public class CheopsCostCodesModel
    { 
        public int ProjectId { get; set; }
        public List<CheopsCostCodesItem>? CostCodeItems { get; set; }
    }

    public class CheopsCostCodesItem
    {
        public string? CostReference { get; set; }//=Syvetia WBS Code Name
        public string? Description { get; set; }
    }
}
