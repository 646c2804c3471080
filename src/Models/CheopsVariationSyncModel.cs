/*
 * Carries a project's variations as a nullable list of items holding the same values as
 * CheopsVariation under camel-case names.
 */
namespace CheopsWorkerService.Models
{
    public class CheopsVariationSyncModel
    {
        public int ProjectId { get; set; }
        public List<CheopsVariationSyncItem>? Variations { get; set; }
    }

    public class CheopsVariationSyncItem
    {
        /// <summary>
        /// Only PostingDate is non-nullable; the other dates are nullable so missing stages stay
        /// null, and the four values default to 0 when unset.
        /// </summary>
        public DateTime PostingDate { get; set; }
        public DateTime? DateSubmitted { get; set; }
        public DateTime? DateInitiated { get; set; }
        public DateTime? DateApproved { get; set; }
        public DateTime? DateRejected { get; set; }
        public string? VariationType { get; set; }
        public string? VariationNo { get; set; }
        public string? Description { get; set; }
        public string? Status { get; set; }
        public decimal FirstEstimate { get; set; }
        public decimal SubmittedValue { get; set; }
        public decimal ApprovedValue { get; set; }
        public decimal RejectedValue { get; set; }
    }
}
