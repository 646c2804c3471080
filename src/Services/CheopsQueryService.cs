/*
 * Reads project, budget, cost, risk/opportunity, variation and progress-claim data from SQL Server
 * views through Dapper, and returns each result set as a list of model objects. Each method opens
 * its own connection from the "SqlConnection" connection string and disposes it before returning,
 * so the only shared state is the injected configuration. The incremental methods take an optional
 * last-sync date and first fetch the project's distinct report periods. They parse those periods
 * as "MMMyy" month codes and keep the ones inside a look-back window. They then query only those
 * periods through a Dapper-expanded IN list.
 */
using Azure.Identity;
using Azure;
using Azure.Security.KeyVault.Secrets;
using CheopsWorkerService.Models.CheopsDb;
using Dapper;
using StackifyLib;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.Json;
using Azure.Messaging.ServiceBus;
using System;
using Serilog;
using Microsoft.Extensions.Configuration;
using CheopsWorkerService.Models;
using System.Linq;
using Microsoft.Extensions.Logging.Abstractions;


namespace CheopsWorkerService.Services
{
    public class CheopsQueryService
    {
        /// <summary>
        /// Used only to look up the "SqlConnection" connection string; each query method reads it
        /// again when it opens a connection.
        /// </summary>
        private readonly IConfiguration _configuration;

        public CheopsQueryService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Returns cost rows for the project's closed months. A month counts as closed when its
        /// period is after lastSyncDate minus two months and before the first day of the current
        /// month. A null lastSyncDate removes the lower bound, but the current month is still
        /// excluded.
        /// </summary>
        public List<CheopsProjectCost> GetProjectCosts(string projectId, DateTime? lastSyncDate)
        {
            using (var connection = new SqlConnection(_configuration.GetConnectionString("SqlConnection")))
            {
                DateTime? filterDate = null;
                if(lastSyncDate != null)
                {
                    // Example: if lastSyncDate is the 15th of March, filterDate is the 15th of
                    // January. Period JAN parses to the 1st of January and is dropped, while FEB
                    // is kept, so periods up to two months before the last sync are read again.
                    filterDate = lastSyncDate.Value.AddMonths(-2);
                }

                var filterUpdatedRecordsQuery = @"SELECT DISTINCT Report_No FROM [dbo].[vwOA_COSTS_PROJECTS]
				WHERE Project_Code = @projectId AND Report_No IS NOT NULL AND Report_No != ''";

                
                // Empty and null Report_No values are removed in SQL because every remaining value
                // goes to ParseExact below.
                var reportNos = connection.Query<string>(filterUpdatedRecordsQuery, new { projectId }).ToList();

                // Built from local time. Periods parse to the 1st of their month, so the current
                // month's period equals this value and fails the strict less-than test.
                var firstDayOfCurrentMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);

                // Every Report_No must match "MMMyy" exactly, or ParseExact throws FormatException
                // and the whole call fails. Parsing and reformatting turns each kept period back
                // into an upper-case code such as FEB24, which is the form passed to the IN list.
                var filteredReportNos = reportNos
                    .Select(dateString => DateTime.ParseExact(dateString, "MMMyy", CultureInfo.InvariantCulture))
                    .Where(date => (filterDate == null || date > filterDate) && date < firstDayOfCurrentMonth)
                    .Select(date => date.ToString("MMMyy", CultureInfo.InvariantCulture).ToUpper())
                    .ToList();

                // The CTE sums Most_Likely_Value per period and project, splitting rows typed 'R'
                // into TotalRisk and rows typed 'O' into TotalOpportunity. The LEFT JOIN keeps
                // cost rows that have no risk/opportunity rows; for those rows both totals come
                // back null. Dapper expands @filteredReportNos into one parameter per element.
                var query = @"
						WITH RiskOpportunity AS (
							 SELECT
								  RO.Period,
								  RO.Project,
								  SUM(CASE WHEN RO.Type_Risk_Or_Opportunity = 'R' THEN RO.Most_Likely_Value ELSE 0 END) AS TotalRisk,
								  SUM(CASE WHEN RO.Type_Risk_Or_Opportunity = 'O' THEN RO.Most_Likely_Value ELSE 0 END) AS TotalOpportunity
							 FROM [dbo].[vwOA_RO$Type_Risk_Or_Opportunity] AS RO
							 GROUP BY RO.Period, RO.Project
						)

						SELECT 
						OACP.[Project]
						,OACP.[Report_No]
						,OACP.[Cut_Off_Date]
						,OACP.[Project_Code]
						,OACP.[Variations_Budget_To_Date]
						,OACP.[Committed_Budget]
						,OACP.[Revisions_variations_Plus_Budget_Transfers]
						,OACP.[Anticipated_Revenue_From_Variations]
						,OACP.[Revenue_Accruals]
						,OACP.[Committed_Journals]
						,OACP.[Accruals]
						,OACP.[Actual_Journals]
						,OACP.[Forecast_Amountant__To_Complete]
						,OACP.[Date_Generated]
						,OACP.[Revisions__Estimated_Variations]
						,OACP.[Revisions__Submitted_Variations]
						,OACP.[Revisions__Approved_Variations]
						,OACP.[Revenue]
						,OACP.[Estimated_Final_Cost]
						,OACP.[Revisions__Budget_Transfers]
						,OACP.[Unallocated_Budget]
						,OACP.[Estimated_Variations]
						,OACP.[Submitted_Variations]
						,OACP.[Approved_Variations]
						,OACP.[Orig__Contract_Sum]
						,OACP.[Total_Received]
						,OACP.[Total_Paid]
						,OACP.[Revenue__Total_Certified_or_Claimed]
						,OACP.[Expenditure_Accrued]
						,OACP.[Period_Budget]
						,OACP.[App__Contract_Variation_Value]
						,OACP.[Sub__Contract_Variation_Value]
						,OACP.[Est__Contract_Variation_Value]
						,OACP.[Sub_Vars_Sc_Commitment_Incl_In_Prog_Claims]
						,OACP.[Est_Vars_Sc_Commitment_Incl_In_Prog_Claims]
						,OACP.[Sub_Vars_Sc_Commitment_Not_Incl_In_Prog_Claim]
						,OACP.[Est_Vars_Sc_Commitment_Not_Incl_In_Prog_Claim]
						,OACP.[Contingency_Amount]
						,OACP.[Anticipated_Revenue__Submitted_Variations]
						,OACP.[Anticipated_Revenue__Estimated_Variations]
						,OACP.[Progress_Claims_Claim_Amount]
						,OACP.[Original_contract_margin]
						,OACP.[Total_Of_Budget_mvd_Per_Resource_categories]
						,OACP.[Total_Of_Committed_mvd_Per_Resource_categories]
						,OACP.[Total_Of_Actual_mvd_Per_Resource_categories]
						,OACP.[Total_Of_Incurred_Costs_mvd_Per_Resource_categories]
						,OACP.[Total_Of_Revisions_mvd_Per_Resource_categories]
						,OACP.[Total_Of_Accrauls_mvd_Per_Resource_categories]
						,OACP.[Total_Of_App_Variations_Included_In_Progress_Claims]
						,OACP.[Total_Of_Sub_Variations_Included_In_Progress_Claims]
						,OACP.[Total_Of_Est_Variations_Included_In_Progress_Claims]
						,OACP.[Total_Of_Actual_Project_Cost_Journals]
						,OACP.[Total_Of_Period_Budget_mvd_Per_Resource_categories]
						,OACP.[Total_Of_Accruals_By_Resource_Category]
						,OACP.[Total_Of_Revenue_By_Resource_Category]
						,OACP.[Total_Of_Estimated_Variation_Value_By_Type]
						,OACP.[Total_Of_Submitted_Variation_Value_By_Type]
						,OACP.[Total_Of_Approved_Variation_Value_By_Type]
						,OACP.[Total_Of_Progress_Claims_Total_Claimed_Amount]
						,OACP.[Sc_Retention]
						,OACP.[Total_Retention_Held]
						,OACP.[Total_risk]
						,OACP.[Total_opportunity]
						,OACP.[Sundry_invoice_revenue]
						,OACP.[Forecast_Final_Budget_Allowance]
						,RO.TotalRisk
						,RO.TotalOpportunity
					FROM [dbo].[vwOA_COSTS_PROJECTS] AS OACP
					LEFT JOIN RiskOpportunity AS RO
						 ON OACP.Report_No = RO.Period AND OACP.Project_Code = RO.Project
					WHERE Project_Code = @projectId AND [OACP].[Report_No] IN @filteredReportNos
				";
                // Dapper maps each column to the CheopsProjectCost property with the same name. If
                // no period passed the filter, the IN list is empty and no rows come back.
                var projectCosts = connection.Query<CheopsProjectCost>(query, new { projectId, filteredReportNos }).ToList();

                return projectCosts;
            }
        }

        /// <summary>
        /// Returns every budget reference and description for the project, with no date filtering.
        /// </summary>
        public List<ProjectBudget> GetProjectBudget(string projectId)
        {
            using (var connection = new SqlConnection(_configuration.GetConnectionString("SqlConnection")))
            {
                var query = @"SELECT [Budget_Reference], 
											[Description]
											FROM [dbo].[vwPROJECT_BUDGET]
											WHERE [Project] = @projectId";
                var projectBudget = connection.Query<ProjectBudget>(query, new { projectId }).ToList();

                return projectBudget;
            }
        }

        /// <summary>
        /// Uses the same period window as GetProjectCosts, but reads from vwOA_COSTS, which is
        /// keyed by its Project column rather than Project_Code.
        /// </summary>
        public List<CheopsCostDetails> GetCostDetails(string projectId, DateTime? lastSyncDate)
        {
            using (var connection = new SqlConnection(_configuration.GetConnectionString("SqlConnection")))
            {
                DateTime? filterDate = null;
                if (lastSyncDate != null)
                {
                    filterDate = lastSyncDate.Value.AddMonths(-2);
                }

                var filterUpdatedRecordsQuery = @"SELECT DISTINCT Report_No FROM [dbo].[vwOA_COSTS]
				WHERE Project = @projectId AND Report_No IS NOT NULL AND Report_No != ''";

                var reportNos = connection.Query<string>(filterUpdatedRecordsQuery, new { projectId }).ToList();

                var firstDayOfCurrentMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);

                var filteredReportNos = reportNos
                    .Select(dateString => DateTime.ParseExact(dateString, "MMMyy", CultureInfo.InvariantCulture))
                    .Where(date => (filterDate == null || date > filterDate) && date < firstDayOfCurrentMonth)
                    .Select(date => date.ToString("MMMyy", CultureInfo.InvariantCulture).ToUpper())
                    .ToList();

                // The join matches budget rows on reference only. Because the WHERE clause then
                // tests [BUDGET].Project against the cost row's project, cost rows with no
                // matching budget row fail that test and are not returned.
                var query = @"
					SELECT 
					[COST].[Report_No]
					,[COST].[Cost_Reference]
					,[COST].[Total_Of_Budget_mvd_Per_Resource_categories]
					,[COST].[Revisions__Approved_Variations]
					,[COST].[Revisions__Budget_Transfers]
					,[COST].[Revisions_variations_Plus_Budget_Transfers]
					,[COST].[Estimated_Final_Cost]
					,[COST].[Anticipated_To_Complete]
					,[COST].[Total_Of_Committed_mvd_Per_Resource_categories]
					,[COST].[Total_Of_Actual_mvd_Per_Resource_categories]
					,[COST].[Excluded_From_Cost_Progress_Claims]
					,[COST].[Forecast_Final_Budget_Allowance]
					,[COST].[Anticipated_Revenue__Submitted_Variations]
					,[COST].[Anticipated_Revenue__Estimated_Variations]
					,[COST].[Submitted_Variations]
					,[COST].[Estimated_Variations]
					,[COST].[Approved_Variations]
					,[BUDGET].[Description]

				FROM [dbo].[vwOA_COSTS] AS COST
				LEFT JOIN [dbo].[vwPROJECT_BUDGET] AS BUDGET
				ON [BUDGET].[Budget_Reference] = [COST].[Cost_Reference]

				WHERE [BUDGET].Project = [COST].[Project] AND [COST].[Project] = @projectId AND [COST].[Report_No] IN @filteredReportNos
				";

                var costDetails = connection.Query<CheopsCostDetails>(query, new { projectId, filteredReportNos }).ToList();
               
                return costDetails;
            }
        }

        /// <summary>
        /// Unlike the other incremental methods, this one applies no current-month cut-off, so the
        /// current period is included. With a null lastSyncDate it returns every row for the
        /// project that has a non-empty description.
        /// </summary>
        public List<CheopsRiskOpp> GetRiskOpportunities(string projectId, DateTime? lastSyncDate)
        {
            using (var connection = new SqlConnection(_configuration.GetConnectionString("SqlConnection")))
            {
                // An empty list means no period clause is appended below.
                var reportNos = new List<string>();
                if (lastSyncDate != null)
                {
                    // This branch always has a value, so the null test inside Where never applies
                    // here.
                    DateTime? filterDate = lastSyncDate.Value.AddMonths(-2);
                    var filterUpdatedRecordsQuery = @"SELECT DISTINCT Period FROM [dbo].[vwOA_RO$Type_Risk_Or_Opportunity]
					WHERE Project = @projectId";

                    var periodStrings = connection.Query<string>(filterUpdatedRecordsQuery, new { projectId }).ToList();

                    // Periods must parse as "MMMyy", or ParseExact throws. Example: with a sync on
                    // the 10th of June, filterDate is the 10th of April, so APR is dropped and MAY
                    // is kept.
                    reportNos = periodStrings
                        .Select(dateString => DateTime.ParseExact(dateString, "MMMyy", CultureInfo.InvariantCulture))
                        .Where(date => filterDate == null || date > filterDate)
                        .Select(date => date.ToString("MMMyy", CultureInfo.InvariantCulture).ToUpper())
                        .ToList();
                }

                var query = @"
					SELECT 
					[RO].[Project],
					[RO].[Period],
					[RO].[Sequence_Number],
					[RO].[Type_Risk_Or_Opportunity],
					[RO].[Description],
					[RO].[Worst_Value],
					[RO].[Most_Likely_Value],
					[RO].[Best_Value],
					[RO].[Category],
					[RO].[Comment],
					[RO].[Cause]

					FROM [dbo].[vwOA_RO$Type_Risk_Or_Opportunity] AS RO

					WHERE [RO].Project = @projectId AND [RO].Description != ''
				";
                // If a sync date was given but no period passed the filter, the list is still
                // empty. The clause is then skipped and every period for the project is returned.
                if(reportNos.Count > 0)
                {
                    query += " AND [RO].[Period] IN @filteredReportNos";
                }
                var riskOpp= connection.Query<CheopsRiskOpp>(query, new { projectId, filteredReportNos = reportNos }).ToList();

                return riskOpp;
            }
        }
        /// <summary>
        /// Returns every project code and name in the view, with no filtering.
        /// </summary>
        public List<CheopsProject> GetAvailableProjects()
        {
            using (var connection = new SqlConnection(_configuration.GetConnectionString("SqlConnection")))
            {
                var query = @"SELECT Project_Code,Project_Name FROM vwPROJECTS";
                var availableProjects = connection.Query<CheopsProject>(query).ToList();

                return availableProjects;
            }
        }

        /// <summary>
        /// Returns every variation for the project, with no date filtering.
        /// </summary>
        public List<CheopsVariation> GetVariations(string projectId)
        {
            using (var connection = new SqlConnection(_configuration.GetConnectionString("SqlConnection")))
            {
                var query = @"SELECT 
						Variation_Type,
						Variation_No__,
						Description,
						Status,
						Posting_Date,
						Date_Submitted,
						Date_Initiated,
						Date_Approved,
						Date_rejected,
						First_Estimate,
						Submitted_Value,
						Approved_Value,
						Rejected_value
						FROM vwVARIATIONS
						WHERE Project = @projectId";

                var variations = connection.Query<CheopsVariation>(query, new { projectId }).ToList();

                return variations;
            }
        }

        /// <summary>
        /// Filters on claim date in SQL rather than on report periods. The look-back here is one
        /// month, against two months for the other incremental methods.
        /// </summary>
        public List<CheopsProgressClaims> GetProgressClaims(string projectId, DateTime? lastSyncDate)
        {
            using (var connection = new SqlConnection(_configuration.GetConnectionString("SqlConnection")))
            {
                DateTime? filterDate = null;
                if (lastSyncDate != null)
                {
                    filterDate = lastSyncDate.Value.AddMonths(-1);
                }
                // CON2 is the row with the next rowid for the same project and subcontract, and
                // the "This_" columns take their differences against it. Example: CON1 claims 500
                // plus 100 in variations and CON2 claims 400 plus 50, so Total_Claimed is 600 and
                // This_Claim is (500-400)+(100-50)=150. When no such row exists, the CON2 columns
                // are null, so This_Claim, Total_Approved_Previous and This_Approved are null.
                var query = @"
SELECT
	CON1.[Sub_Contractor_Code__Contract_Identifier]
	,CON1.[rowid]
	,CON1.[Progress_Claim_No]
	,CON1.[Date_Of_Claim56]
	,CON.[Description_Of_Works]
	,CON1.[Invoice_Number]
	,CON1.[Transaction_Number]
	,CON1.[Approved_Variations]
	,(CON1.[Claimed_Contract_Value_Completed] + CON1.[Claimed_Variations]) AS 'Total_Claimed'
	,(CON1.[Claimed_Contract_Value_Completed]-CON2.[Claimed_Contract_Value_Completed]) + (CON1.[Claimed_Variations]-CON2.[Claimed_Variations]) AS 'This_Claim'
	,(CON1.[Approved_Contract_Value_Completed] + CON1.[Approved_Variations]) AS 'Total_Approved'
	,(CON2.[Approved_Contract_Value_Completed] + CON2.[Approved_Variations]) AS 'Total_Approved_Previous'
	,(CON1.[Approved_Contract_Value_Completed]-CON2.[Approved_Contract_Value_Completed]) + (CON1.[Approved_Variations]-CON2.[Approved_Variations]) AS 'This_Approved'
	,CON1.[Approved_Retention]
	,(CON1.[Withholding_Tax_Approved] + CON1.[Settlement_Discount]) AS 'WHT_Sett_Disc_Deducted'
	,CON1.[Consumption_Tax_Approved]
	,CON1.[Payment_Approved]
	,CON1.[Date_Paid]
	,CON1.[Cheque_No]
	,CON.[Revised_Contract_Sum]
FROM [vwCONTRACTS$Transaction_Number] CON1
INNER JOIN [vwCONTRACTS] CON
	ON CON1.Project = CON.Project AND CON1.Sub_Contractor_Code__Contract_Identifier = CON.Sub_Contractor_Code__Contract_Identifier
LEFT OUTER JOIN vwCONTRACTS$Transaction_Number AS CON2
	ON CON1.Project=CON2.Project
		AND CON1.Sub_Contractor_Code__Contract_Identifier=CON2.Sub_Contractor_Code__Contract_Identifier
		AND CON2.rowid=(CON1.rowid+1)
WHERE CON1.[Project] = @projectId
	AND (CON1.[Progress_Claim_No] IS NOT NULL AND CON1.[Progress_Claim_No] <> '')";
                // Appended only when a sync date exists. The comparison is strict, so claims dated
                // exactly on filterDate are excluded.
                if (filterDate != null)
                {
                    query += " AND CON1.[Date_Of_Claim56] > @filterDate";
                }
                // filterDate is always passed as a parameter, but the SQL only references it when
                // the clause above was appended.
                var progressClaims = connection.Query<CheopsProgressClaims>(query, new { projectId, filterDate }).ToList();

                return progressClaims;
            }
        }
    }
}
