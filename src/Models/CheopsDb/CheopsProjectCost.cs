/*
 * Holds one project-level cost report snapshot: identifying strings, a generation date, a cut-off
 * date, and a long set of decimal totals for budget, commitments, actuals, accruals, variations,
 * revenue, retention, risk and opportunity. The class only stores values and computes nothing, so
 * none of its totals are checked against one another.
 */
namespace CheopsWorkerService.Models.CheopsDb
{
    /// <summary>
    /// Any name-based mapping or serialization sees these property names exactly as spelled, double
    /// underscores included, so renaming one changes the name it uses.
    /// </summary>
    public class CheopsProjectCost
    {
        /// <summary>
        /// Marked required, so every object initializer must set Project, Report_No and
        /// Project_Code or the code will not compile; nothing here stops them being empty.
        /// </summary>
        public required string Project { get; set; }
        public required string Report_No { get; set; }
        public required string Project_Code { get; set; }
        /// <summary>
        /// Nullable, so a report with no generation date stays null, whereas Cut_Off_Date is
        /// non-nullable and falls back to DateTime.MinValue when unset.
        /// </summary>
        public DateTime? Date_Generated { get; set; }
        public DateTime Cut_Off_Date { get; set; }
        /// <summary>
        /// From here on every amount is a non-nullable decimal defaulting to 0, so a figure that
        /// was never set cannot be told apart from a real zero.
        /// </summary>
        public decimal Variations_Budget_To_Date { get; set; }
        public decimal Committed_Budget { get; set; }
        public decimal Revisions_variations_Plus_Budget_Transfers { get; set; }
        public decimal Anticipated_Revenue_From_Variations { get; set; }
        public decimal Revenue_Accruals { get; set; }
        public decimal Committed_Journals { get; set; }
        public decimal Accruals { get; set; }
        public decimal Actual_Journals { get; set; }
        public decimal Forecast_Amountant__To_Complete { get; set; }
        public decimal Revisions__Estimated_Variations { get; set; }
        public decimal Revisions__Submitted_Variations { get; set; }
        public decimal Revisions__Approved_Variations { get; set; }
        public decimal Revenue { get; set; }
        public decimal Estimated_Final_Cost { get; set; }
        public decimal Revisions__Budget_Transfers { get; set; }
        public decimal Unallocated_Budget { get; set; }
        public decimal Estimated_Variations { get; set; }
        public decimal Submitted_Variations { get; set; }
        public decimal Approved_Variations { get; set; }
        public decimal Orig__Contract_Sum { get; set; }
        public decimal Total_Received { get; set; }
        public decimal Total_Paid { get; set; }
        public decimal Revenue__Total_Certified_or_Claimed { get; set; }
        public decimal Expenditure_Accrued { get; set; }
        public decimal Period_Budget { get; set; }
        public decimal App__Contract_Variation_Value { get; set; }
        public decimal Sub__Contract_Variation_Value { get; set; }
        public decimal Est__Contract_Variation_Value { get; set; }
        public decimal Sub_Vars_Sc_Commitment_Incl_In_Prog_Claims { get; set; }
        public decimal Est_Vars_Sc_Commitment_Incl_In_Prog_Claims { get; set; }
        public decimal Sub_Vars_Sc_Commitment_Not_Incl_In_Prog_Claim { get; set; }
        public decimal Est_Vars_Sc_Commitment_Not_Incl_In_Prog_Claim { get; set; }
        public decimal Contingency_Amount { get; set; }
        public decimal Anticipated_Revenue__Submitted_Variations { get; set; }
        public decimal Anticipated_Revenue__Estimated_Variations { get; set; }
        public decimal Progress_Claims_Claim_Amount { get; set; }
        public decimal Original_contract_margin { get; set; }
        public decimal Total_Of_Budget_mvd_Per_Resource_categories { get; set; }
        public decimal Total_Of_Committed_mvd_Per_Resource_categories { get; set; }
        public decimal Total_Of_Actual_mvd_Per_Resource_categories { get; set; }
        public decimal Total_Of_Incurred_Costs_mvd_Per_Resource_categories { get; set; }
        public decimal Total_Of_Revisions_mvd_Per_Resource_categories { get; set; }
        public decimal Total_Of_Accrauls_mvd_Per_Resource_categories { get; set; }
        public decimal Total_Of_App_Variations_Included_In_Progress_Claims { get; set; }
        public decimal Total_Of_Sub_Variations_Included_In_Progress_Claims { get; set; }
        public decimal Total_Of_Est_Variations_Included_In_Progress_Claims { get; set; }
        public decimal Total_Of_Actual_Project_Cost_Journals { get; set; }
        public decimal Total_Of_Period_Budget_mvd_Per_Resource_categories { get; set; }
        public decimal Total_Of_Accruals_By_Resource_Category { get; set; }
        public decimal Total_Of_Revenue_By_Resource_Category { get; set; }
        public decimal Total_Of_Estimated_Variation_Value_By_Type { get; set; }
        public decimal Total_Of_Submitted_Variation_Value_By_Type { get; set; }
        public decimal Total_Of_Approved_Variation_Value_By_Type { get; set; }
        public decimal Total_Of_Progress_Claims_Total_Claimed_Amount { get; set; }
        public decimal Sc_Retention { get; set; }
        public decimal Total_Retention_Held { get; set; }
        public decimal Total_Risk { get; set; }
        public decimal Total_Opportunity { get; set; }
        public decimal Sundry_invoice_revenue { get; set; }
        public decimal Forecast_Final_Budget_Allowance { get; set; }
        /// <summary>
        /// TotalRisk and TotalOpportunity are separate properties from Total_Risk and
        /// Total_Opportunity; setting one pair does not change the other.
        /// </summary>
        public decimal TotalRisk { get; set; }
        public decimal TotalOpportunity { get; set; }
    }
}
