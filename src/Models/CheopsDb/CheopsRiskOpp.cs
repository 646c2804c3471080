/*
 * Holds one risk or opportunity entry for a project and period, with worst, most likely and best
 * values and descriptive text.
 */
namespace CheopsWorkerService.Models.CheopsDb
{
    public class CheopsRiskOpp
    {
        /// <summary>
        /// These strings are non-nullable but have no initializer, so each is null until assigned;
        /// Period is text, not a date.
        /// </summary>
        public string Project { get; set; }
        public string Period { get; set; }
        public int Sequence_Number { get; set; }
        public string Type_Risk_Or_Opportunity { get; set; }
        public string Description { get; set; }
        public decimal Worst_Value { get; set; }
        public decimal Most_Likely_Value { get; set; }
        public decimal Best_Value { get; set; }
        public string Category { get; set; }
        public string Comment {get;set; }
        public string Cause { get; set; }
    }
}
