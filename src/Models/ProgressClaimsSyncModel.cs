/*
 * Describes a batch of progress-claim updates stamped with one as-at date. Each update carries a
 * vendor code, claim number, invoice and period dates, statuses, a long set of payment and
 * retention amounts, and an optional list of custom fields. Unlike the decimals in the CheopsDb
 * claim row, these amounts are nullable, so an absent figure stays null instead of becoming 0.
 */
namespace CheopsWorkerService.Models
{
    public class ProgressClaimsSyncModel
    {
        public DateTime AsAtDate { get; set; }
        public List<ProgressClaimSyncItem>? Updates { get; set; }
    }

    public class ProgressClaimSyncItem
    {
        public string? VendorCode { get; set; }
        /// <summary>
        /// A decimal, not an integer, so a claim number may carry a fractional part.
        /// </summary>
        public decimal Number { get; set; }
        public string? InvoiceNumber { get; set; }
        public DateTime? BillingDate { get; set; }
        public DateTime? PeriodStart { get; set; }
        public DateTime? PeriodEnd { get; set; }
        public string? Status { get; set; }
        public string? PaymentStatus { get; set; }
        public string? VendorName { get; set; }
        /// <summary>
        /// Every amount from here on is a nullable decimal; readers must handle null separately
        /// from 0.
        /// </summary>
        public decimal? TotalAmountPaid { get; set; }
        public decimal? BalanceToFinishIncludingRetention { get; set; }
        public decimal? CompletedWorkRetentionPercent { get; set; }
        public decimal? CompletedWorkRetentionAmount { get; set; }
        public decimal? ContractSumToDate { get; set; }
        public decimal? CurrentPaymentDue { get; set; }
        public decimal? LessPreviousCertificatesForPayment { get; set; }
        public decimal? NegativeChangeOrderItemTotal { get; set; }
        public decimal? NegativeNewChangeOrderItemTotal { get; set; }
        public decimal? NegativePreviousChangeOrderItemTotal { get; set; }
        public decimal? NetChangeByChangeOrders { get; set; }
        public decimal? OriginalContractSum { get; set; }
        public decimal? PositiveChangeOrderItemTotal { get; set; }
        public decimal? PositiveNewChangeOrderItemTotal { get; set; }
        public decimal? PositivePreviousChangeOrderItemTotal { get; set; }
        public decimal? StoredMaterialsRetentionAmount { get; set; }
        public decimal? StoredMaterialsRetentionPercent { get; set; }
        public decimal? TaxApplicableToThisPayment { get; set; }
        public decimal? TotalCompletedAndStoredToDate { get; set; }
        public decimal? TotalEarnedLessRetention { get; set; }
        public decimal? RetentionHeld { get; set; }
        public decimal? TotalRetention { get; set; }
        public decimal? RetentionReleased { get; set; }
        public List<ProgressClaimCustomField>? CustomFields { get; set; }
    }

    public class ProgressClaimCustomField
    {
        /// <summary>
        /// TextValue and NumericValue are both nullable, so a field may carry text, a number, both
        /// or neither; nothing here chooses between them.
        /// </summary>
        public string? FieldName { get; set; }
        public string? TextValue { get; set; }
        public decimal? NumericValue { get; set; }
    }
}
