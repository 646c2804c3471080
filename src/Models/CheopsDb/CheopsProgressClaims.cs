/*
 * Holds one progress claim against a subcontract: identifiers, the claim date, the claimed,
 * approved, retention, tax and payment amounts, and payment details.
 */
namespace CheopsWorkerService.Models.CheopsDb
{
    public class CheopsProgressClaims
    {
        public string? Sub_Contractor_Code__Contract_Identifier { get; set; }
        public string? rowid { get; set; }
        public string? Progress_Claim_No { get; set; }
        /// <summary>
        /// A non-nullable DateTime, so a claim with no date set reads as DateTime.MinValue.
        /// </summary>
        public DateTime Date_Of_Claim56 { get; set; }
        public string? Description_Of_Works { get; set; }
        public string? Invoice_Number { get; set; }
        public string? Transaction_Number { get; set; }
        /// <summary>
        /// Every amount below is a non-nullable decimal that defaults to 0 when not set.
        /// </summary>
        public decimal Total_Claimed { get; set; }
        public decimal This_Claim { get; set; }
        public decimal Total_Approved { get; set; }
        public decimal Total_Approved_Previous { get; set; }
        public decimal This_Approved { get; set; }
        public decimal Approved_Retention { get; set; }
        public decimal Approved_Variations { get; set; }
        public decimal WHT_Sett_Disc_Deducted { get; set; }
        public decimal Consumption_Tax_Approved { get; set; }
        public decimal Payment_Approved { get; set; }
        /// <summary>
        /// Kept as a string, unlike the claim date, so it is not parsed or checked as a date here.
        /// </summary>
        public string? Date_Paid { get; set; }
        public string? Cheque_No { get; set; }
        public decimal Revised_Contract_Sum { get; set; }
    }
}
