/*
 * Holds one variation with its type, number, status, lifecycle dates and its estimated, submitted,
 * approved and rejected values.
 */
namespace CheopsWorkerService.Models.CheopsDb
{
    public class CheopsVariation
    {
        public string Variation_Type { get; set; }
        public string Variation_No__ { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Non-nullable, so it reads as DateTime.MinValue if unset, while the four later dates are
        /// nullable and stay null for a stage not yet reached.
        /// </summary>
        public DateTime Posting_Date { get; set; }
        public DateTime? Date_Submitted { get; set; }
        public DateTime? Date_Initiated { get; set; }
        public DateTime? Date_Approved { get; set; }
        public DateTime? Date_Rejected { get; set; }
        public decimal First_Estimate { get; set; }
        public decimal Submitted_Value { get; set; }
        public decimal Approved_Value { get; set; }
        public decimal Rejected_Value { get; set; }
    }
}
