/*
 * Holds one row of cost figures for a cost reference within a report: budget, revisions,
 * committed, actual, forecast and variation totals, plus the report number, reference and
 * description.
 */
namespace CheopsWorkerService.Models.CheopsDb
{
    public class CheopsCostDetails
    {
        public string? Report_No { get; set; }
        public string? Cost_Reference { get; set; }
        /// <summary>
        /// The three strings are nullable, while every amount is a non-nullable decimal that
        /// defaults to 0, so an unset amount reads the same as a real zero.
        /// </summary>
        public decimal Total_Of_Budget_mvd_Per_Resource_categories { get; set; }
        public decimal Revisions__Approved_Variations { get; set; }
        public decimal Revisions__Budget_Transfers { get; set; }
        public decimal Revisions_variations_Plus_Budget_Transfers { get; set; }
        public decimal Estimated_Final_Cost { get; set; }
        public decimal Anticipated_To_Complete { get; set; }
        public decimal Total_Of_Committed_mvd_Per_Resource_categories { get; set; }
        public decimal Total_Of_Actual_mvd_Per_Resource_categories { get; set; }
        public decimal Excluded_From_Cost_Progress_Claims { get; set; }
        public decimal Forecast_Final_Budget_Allowance { get; set; }
        public string? Description { get; set; }
        public decimal Anticipated_Revenue__Submitted_Variations { get; set; }
        public decimal Anticipated_Revenue__Estimated_Variations { get; set; }
        public decimal Submitted_Variations { get; set; }
        public decimal Estimated_Variations { get; set; }
        public decimal Approved_Variations { get; set; }
    }
}
