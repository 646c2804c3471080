/*
 * Describes a batch of risk and opportunity updates for one project as at a date, each with its
 * type, vendor, category, text fields and three perceived values.
 */
namespace CheopsWorkerService.Models
{
    public class RiskOppSyncModel
    {
        public DateTime AsAtDate { get; set; }
        public int ProjectId { get; set; }
        public List<RiskOppItemModel>? Updates { get; set; }
    }

    public class RiskOppItemModel
    {
        public string? Type { get; set; }
        public string? VendorCode { get; set; }
        public string? Category { get; set; }
        public string? Description { get; set; }
        public string? Cause { get; set; }
        /// <summary>
        /// These three values are non-nullable and default to 0; the class does not check that the
        /// expected value lies between the minimum and the maximum.
        /// </summary>
        public decimal MinimumPerceivedValue { get; set; }
        public decimal MaximumPerceivedValue { get; set; }
        public decimal ExpectedValue { get; set; }
        public string? CommentsOrMitigation { get; set; }
        public string? Impact { get; set; }
        public string? Likelihood { get; set; }
        public string? Status { get; set; }
    }
}
