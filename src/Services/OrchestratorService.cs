/*
 * Turns Service Bus sync requests into pushes of Cheops project data to SyvetiaService, and also
 * serves the project list as UTF-8 JSON and runs update checks. Each sync reads CheopsProjectId,
 * SyvetiaProjectId and LastSyncDate from the message's application properties into a
 * SyncMessageParticulars. Each handler then reads rows for the Cheops project from
 * CheopsQueryService, maps them to sync models keyed by the Syvetia project id, and pushes them,
 * some in a single request and others in one request per month. Monthly periods arrive as "MMMyy"
 * strings and are turned into month-end cut-off dates. Between calls the class holds only its
 * injected services.
 */
using Azure.Messaging.ServiceBus;
using CheopsWorkerService.Models;
using CheopsWorkerService.Models.CheopsDb;
using Newtonsoft.Json;
using System.Globalization;
using System.Text;

namespace CheopsWorkerService.Services
{
    /// <summary>
    /// Reads a project's data through CheopsQueryService and pushes it to the platform through
    /// SyvetiaService. It also serves the project list and update checks.
    /// </summary>
    public class OrchestratorService
    {
        private readonly ILogger<OrchestratorService> _logger;
        /// <summary>
        /// Source of Cheops rows. Its calls here return results directly and are not awaited,
        /// unlike the Syvetia pushes.
        /// </summary>
        private readonly CheopsQueryService _cheopsQueryService;
        private readonly SyvetiaService _syvetiaService;
        /// <summary>
        /// Used only by TriggerUpdateCheck.
        /// </summary>
        private readonly UpdaterService _updaterService;

        public OrchestratorService(
            ILogger<OrchestratorService> logger,
            CheopsQueryService cheopsQueryService,
            SyvetiaService syvetiaService,
            UpdaterService updaterService)
        {
            _logger = logger;
            _cheopsQueryService = cheopsQueryService;
            _syvetiaService = syvetiaService;
            _updaterService = updaterService;
        }

        /// <summary>
        /// Maps each Cheops project to an external model whose Id and Code are both the project
        /// code and whose Name is "code - name". For example, code P100 and name Tower give "P100 -
        /// Tower". The list is serialized with Newtonsoft and returned as UTF-8 bytes. Errors are
        /// logged by message only and then rethrown to the caller.
        /// </summary>
        public async Task<byte[]> GetAvailableProjects()
        {
            try
            {
                List<CheopsProject> projects = _cheopsQueryService.GetAvailableProjects();

                List<SyvetiaExternalProjectModel> projectExternalModel = projects.Select(x => new SyvetiaExternalProjectModel()
                {
                    Id = x.Project_Code,
                    Name = x.Project_Code + " - " + x.Project_Name,
                    Code = x.Project_Code
                }).ToList();

                string jsonString = JsonConvert.SerializeObject(projectExternalModel);
                byte[] jsonByteArray = Encoding.UTF8.GetBytes(jsonString);
                return jsonByteArray;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Launches the updater only when CheckForUpdates reports an update. Any exception from
        /// either call is logged and swallowed, so callers never see an update failure.
        /// </summary>
        public async Task TriggerUpdateCheck()
        {
            try
            {
                var hasUpdate = _updaterService.CheckForUpdates();

                if (hasUpdate)
                {
                    _updaterService.LaunchUpdater();
                }
                else
                {
                    _logger.LogInformation("No updates found");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Updater error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs five cost-related syncs in a fixed order for one message. Variations and progress
        /// claims each have their own try, so their failures are logged and the sync moves on.
        /// Project costs, cost codes and cost details share the outer handler, so a failure in one
        /// skips the ones after it. No exception leaves this method, including one from a malformed
        /// message.
        /// </summary>
        public async Task SyncProjectCosts(ServiceBusReceivedMessage message)
        {
            // Declared outside the try so the outer catch can log the parsed ids. It stays null
            // when reading the message properties throws, which is why the final log uses
            // null-conditional access.
            SyncMessageParticulars messageParticulars = null;

            try
            {
                messageParticulars = SetSyncMessageParticulars(message);

                // Taken once, so an incremental progress-claim sync stamps all its claims with the
                // same local date and time.
                DateTime today = DateTime.Now;

                // Handle variations
                try
                {
                    await HandleVariationSync(messageParticulars);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "#cheops #worker Error syncing variations (Syvetia Project {SyvetiaProjectId}, Cheops Project {CheopsProjectId})", messageParticulars.SyvetiaProjectId, messageParticulars.CheopsProjectId);
                }

                // Handle progress claims
                try
                {
                    await HandleProgressClaimSync(messageParticulars, today);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "#cheops #worker Error syncing progress claims (Syvetia Project {SyvetiaProjectId}, Cheops Project {CheopsProjectId})", messageParticulars.SyvetiaProjectId, messageParticulars.CheopsProjectId);
                }



                // Handle project costs
                await HandleProjectCostSync(messageParticulars);

                // Handle WBS Codes 
                await HandleWbsCodesSync(messageParticulars);

                // Handle Cost Details 
                await HandleCostDetailSync(messageParticulars);

                _logger.LogInformation("#cheops #worker Cost sync complete (Syvetia Project {SyvetiaProjectId}, Cheops Project {CheopsProjectId})", messageParticulars.SyvetiaProjectId, messageParticulars.CheopsProjectId);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "#cheops #worker Error syncing costs (Syvetia Project {SyvetiaProjectId}, Cheops Project {CheopsProjectId})", messageParticulars?.SyvetiaProjectId, messageParticulars?.CheopsProjectId);
            }
        }

        /// <summary>
        /// Runs only the R&amp;O sync. Any failure, including a message missing a property, is
        /// logged without project ids, because the particulars are scoped inside the try.
        /// </summary>
        public async Task SyncRiskOpportunities(ServiceBusReceivedMessage message)
        {
            try
            {
                var messageParticulars = SetSyncMessageParticulars(message);

                // Handle R&Os 
                await HandleRiskOpportunitiesSync(messageParticulars);

                _logger.LogInformation("#cheops #worker R&O sync complete (Syvetia Project {SyvetiaProjectId}, Cheops Project {CheopsProjectId})", messageParticulars.SyvetiaProjectId, messageParticulars.CheopsProjectId);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "#cheops #worker Error during R&O sync");
            }
        }

        /// <summary>
        /// Pushes every variation of the Cheops project in one request, copying dates, values,
        /// number, type and status field by field. The query takes no LastSyncDate, so each run
        /// sends the full list.
        /// </summary>
        private async Task HandleVariationSync(SyncMessageParticulars messageParticulars)
        {
            _logger.LogInformation("#cheops #worker Starting variation data sync (Syvetia Project {SyvetiaProjectId}, Cheops Project {CheopsProjectId})", messageParticulars.SyvetiaProjectId, messageParticulars.CheopsProjectId);

            var cheopsVariations = _cheopsQueryService.GetVariations(messageParticulars.CheopsProjectId);

            var variationsData = new CheopsVariationSyncModel
            {
                ProjectId = messageParticulars.SyvetiaProjectId,
                Variations = cheopsVariations.Select(x => new CheopsVariationSyncItem
                {
                    PostingDate = x.Posting_Date,
                    DateSubmitted = x.Date_Submitted,
                    DateInitiated = x.Date_Initiated,
                    DateApproved = x.Date_Approved,
                    DateRejected = x.Date_Rejected,
                    VariationNo = x.Variation_No__,
                    VariationType = x.Variation_Type,
                    Description = x.Description,
                    Status = x.Status,
                    FirstEstimate = x.First_Estimate,
                    SubmittedValue = x.Submitted_Value,
                    ApprovedValue = x.Approved_Value,
                    RejectedValue = x.Rejected_Value,

                }).ToList()
            };

            await _syvetiaService.PushVariations(variationsData);
        }

        /// <summary>
        /// Sends progress claims in one request per AsAtDate. With a null LastSyncDate, claims are
        /// grouped by the first day of their claim month. Otherwise all claims go in a single
        /// request dated today. Claims whose Date_Of_Claim56 is DateTime.MinValue are dropped in
        /// both cases. The query is always called with null, so the incremental path still sends
        /// every claim.
        /// </summary>
        private async Task HandleProgressClaimSync(SyncMessageParticulars messageParticulars, DateTime today)
        {
            _logger.LogInformation("#cheops #worker Starting progress claim data sync (Syvetia Project {SyvetiaProjectId}, Cheops Project {CheopsProjectId})", messageParticulars.SyvetiaProjectId, messageParticulars.CheopsProjectId);

            var cheopsPcs = _cheopsQueryService.GetProgressClaims(messageParticulars.CheopsProjectId, null);

            // For example, claims on 3 May 2023 and 27 May 2023 both land under 1 May 2023 00:00
            // local, and a claim on 2 Jun 2023 lands under 1 Jun 2023.
            var cheopsPcsByMonth = messageParticulars.LastSyncDate == null
                ?
                //don't send dates with minvalue i.e Date_Of_Claim56 != DateTime.MinValue 
                cheopsPcs.Where(x => x.Date_Of_Claim56 != DateTime.MinValue).GroupBy(x => new DateTime(x.Date_Of_Claim56.Year, x.Date_Of_Claim56.Month, 1, 0, 0, 0, DateTimeKind.Local)).ToDictionary(g => g.Key, g => g.ToList())
                :
                //don't send dates with minvalue i.e Date_Of_Claim56 != DateTime.MinValue 
                new Dictionary<DateTime, List<CheopsProgressClaims>>() { { today, cheopsPcs.Where(x => x.Date_Of_Claim56 != DateTime.MinValue).ToList() } }; // If they want incremental sync, we use today's date

            foreach (var monthlyPcs in cheopsPcsByMonth)
            {
                var progressClaimsData = new ProgressClaimsSyncModel
                {
                    AsAtDate = monthlyPcs.Key,
                    Updates = monthlyPcs.Value.Select(x =>
                    {
                        // A claim number that isn't a decimal, such as "12A", is logged and sent
                        // as 0 rather than failing the batch. The raw string still forms the
                        // VendorCode.
                        if (!decimal.TryParse(x.Progress_Claim_No, out decimal claimNumber))
                        {
                            _logger.LogWarning("#cheops #worker Unable to parse Progress Claim Number {claimNumber} (Syvetia Project {SyvetiaProjectId}, Cheops Project {CheopsProjectId})", x.Progress_Claim_No, messageParticulars.SyvetiaProjectId, messageParticulars.CheopsProjectId);
                            claimNumber = 0;
                        }

                        // VendorCode joins contract identifier and claim number, so "SC01" and "7"
                        // give "SC01-7". TotalAmountPaid removes consumption tax from the approved
                        // payment: 1100 approved with 100 tax gives 1000. The "Total Approved"
                        // custom field adds approved variations to the approved total.
                        return new ProgressClaimSyncItem
                        {
                            VendorCode = x.Sub_Contractor_Code__Contract_Identifier + "-" + x.Progress_Claim_No,
                            Number = claimNumber,
                            InvoiceNumber = x.Invoice_Number,
                            VendorName = x.Description_Of_Works,
                            BillingDate = x.Date_Of_Claim56,
                            CurrentPaymentDue = x.This_Claim,
                            TotalCompletedAndStoredToDate = x.Total_Claimed,
                            LessPreviousCertificatesForPayment = x.Total_Approved_Previous,
                            RetentionHeld = x.Approved_Retention,
                            TaxApplicableToThisPayment = x.Consumption_Tax_Approved,
                            TotalAmountPaid = x.Payment_Approved - x.Consumption_Tax_Approved,
                            OriginalContractSum = x.Revised_Contract_Sum,
                            CustomFields = new List<ProgressClaimCustomField>
                            {
                                new() { FieldName = "Total Approved", NumericValue = x.Total_Approved + x.Approved_Variations },
                                new() { FieldName = "This Approved", NumericValue = x.This_Approved },
                                new() { FieldName = "Withholding Tax Approved and Settlement Discount Deducted", NumericValue = x.WHT_Sett_Disc_Deducted },
                                new() { FieldName = "Total Approved (inc WHT & Sett Disc & GST)", NumericValue = x.Payment_Approved },
                                new() { FieldName = "Date Paid", TextValue = CalculationHelper.DateFromDaysSince24Nov1967(x.Date_Paid) }
                            }
                        };
                    }).ToList()
                };

                // The project id is passed separately, since ProgressClaimsSyncModel carries none.
                await _syvetiaService.PushProgressClaims(progressClaimsData, messageParticulars.SyvetiaProjectId);
            }
        }

        /// <summary>
        /// Builds one record per cost row. Its Fields dictionary holds every public property of
        /// exact type decimal, keyed by property name, so nullable decimals are skipped and a new
        /// decimal property on CheopsProjectCost is sent with no change here.
        /// </summary>
        private List<CheopsProjectCostSyncItem> MapCostRecords(List<CheopsProjectCost> cheopsCosts)
        {
            //calculate the monthDayCount of the provided Report_No 
            // for example
            // Report_No = "Apr22" => monthDayCount = 30
            // will return "2022-04-30" as CheopsProjectCostSyncItem.AsAtDate  
            // AsAtDate type => DateTime
            // monthDayCount type => int

            var costRecords = cheopsCosts.Select(x =>
            {
                var fields = x.GetType()
                    .GetProperties()
                    .Where(p => p.PropertyType == typeof(decimal))
                    .ToDictionary(p => p.Name, p => (decimal)p.GetValue(x));

                // Same month-end calculation as GetCutoffDateFromPeriod, so "Feb24" gives 29 Feb
                // 2024. A Report_No that doesn't match "MMMyy" throws and aborts the whole
                // mapping.
                DateTime periodDate = DateTime.ParseExact(x.Report_No, "MMMyy", CultureInfo.InvariantCulture);
                var monthDayCount = DateTime.DaysInMonth(periodDate.Year, periodDate.Month);
                var cutOffDate = new DateTime(periodDate.Year, periodDate.Month, monthDayCount);
                var mapped = new CheopsProjectCostSyncItem { AsAtDate = cutOffDate, Fields = fields };
                return mapped;
            }).ToList();

            return costRecords;
        }

        /// <summary>
        /// All three application properties must be present, or ArgumentException is thrown. The
        /// casts also throw InvalidCastException when a value has another type, e.g. a
        /// SyvetiaProjectId sent as long rather than int.
        /// </summary>
        private static SyncMessageParticulars SetSyncMessageParticulars(ServiceBusReceivedMessage message)
        {
            var messageParticulars = new SyncMessageParticulars();

            if (message.ApplicationProperties.TryGetValue("CheopsProjectId", out object cheopsProjectIdValue))
            {
                // This is a cast, not a conversion, so the property must already hold a string.
                messageParticulars.CheopsProjectId = (string)cheopsProjectIdValue;
            }
            else
            {
                throw new ArgumentException("invalid cheops project Id");
            }

            if (message.ApplicationProperties.TryGetValue("SyvetiaProjectId", out object syvetiaProjectId))
            {
                messageParticulars.SyvetiaProjectId = (int)syvetiaProjectId;
            }
            else
            {
                throw new ArgumentException("invalid cheops syvetia Id");
            }

            if (message.ApplicationProperties.TryGetValue("LastSyncDate", out object lastSyncDate))
            {
                // The property must exist, but a null value is allowed. Null selects the per-month
                // progress-claim grouping and is passed as is to the queries that take a
                // LastSyncDate.
                messageParticulars.LastSyncDate = (DateTime?)lastSyncDate;
            }
            else
            {
                throw new ArgumentException("invalid cheops syvetia Id");
            }

            return messageParticulars;
        }

        /// <summary>
        /// Reads cost rows for the project, with LastSyncDate passed to the query, and pushes them
        /// all in one request with their month-end dates.
        /// </summary>
        private async Task HandleProjectCostSync(SyncMessageParticulars messageParticulars)
        {
            var cheopsCosts = _cheopsQueryService.GetProjectCosts(messageParticulars.CheopsProjectId, messageParticulars.LastSyncDate);
            var costRecords = MapCostRecords(cheopsCosts);

            var projectCostsData = new CheopsProjectCostSyncModel
            {
                ProjectId = messageParticulars.SyvetiaProjectId,
                CheopsCosts = costRecords
            };

            await _syvetiaService.PushProjectCosts(projectCostsData);
        }

        /// <summary>
        /// Sends the project's budget references and descriptions as cost codes. It runs before
        /// HandleCostDetailSync, which fetches WBS code ids from Syvetia keyed by cost reference.
        /// </summary>
        private async Task HandleWbsCodesSync(SyncMessageParticulars messageParticulars)
        {
            var cheopsCostCodes = _cheopsQueryService.GetProjectBudget(messageParticulars.CheopsProjectId);

            var costCodes = cheopsCostCodes.Select(x => new CheopsCostCodesItem
            {
                CostReference = x.Budget_Reference,
                Description = x.Description
            }).ToList();

            var costCodesData = new CheopsCostCodesModel
            {
                ProjectId = messageParticulars.SyvetiaProjectId,
                CostCodeItems = costCodes
            };

            _logger.LogInformation("#cheops #worker Pushing cost codes (Syvetia Project {SyvetiaProjectId}, Cheops Project {CheopsProjectId})", messageParticulars.SyvetiaProjectId, messageParticulars.CheopsProjectId);

            await _syvetiaService.PushCostCodes(costCodesData);
        }

        /// <summary>
        /// Builds detail records per cost reference and period, then pushes them in one request per
        /// month-end date. Rows whose Cost_Reference has no WBS code id in Syvetia are skipped
        /// entirely.
        /// </summary>
        private async Task HandleCostDetailSync(SyncMessageParticulars messageParticulars)
        {
            var wbsCodeIds = await _syvetiaService.GetWbsCodesForProject(messageParticulars.SyvetiaProjectId);
            var costDetailList = _cheopsQueryService.GetCostDetails(messageParticulars.CheopsProjectId, messageParticulars.LastSyncDate);

            _logger.LogInformation("#cheops #worker Cost detail rows to sync: {RowCount} (Syvetia Project {SyvetiaProjectId}, Cheops Project {CheopsProjectId})", costDetailList.Count, messageParticulars.SyvetiaProjectId, messageParticulars.CheopsProjectId);

            var cheopsCostDetailsList = new List<CheopsCostSyncItem>();

            // Grouped by cost reference so each reference's periods can be ordered and compared
            // with the period before.
            var cheopsCostsByKey = costDetailList
                .GroupBy(x => x.Cost_Reference)
                .ToDictionary(group => group.Key, group => group.ToList());

            foreach (var item in cheopsCostsByKey)
            {
                // Ordering by the parsed period rather than the string matters: "Apr22" sorts
                // before "Jan22" alphabetically but comes after it in time.
                var cheopsCostsList = item.Value.OrderBy(x => DateTime.ParseExact(x.Report_No, "MMMyy", CultureInfo.InvariantCulture)).ToList();
                // Holds the previous mapped period of the same cost reference. It is reset for
                // each reference, so differences never cross references.
                CheopsCostDetails? previousCheopsCosts = null;
                foreach (var cheopsCosts in cheopsCostsList)
                {
                    if (wbsCodeIds.TryGetValue(cheopsCosts.Cost_Reference, out var wbsCodeId))
                    {
                        var cutOffDate = GetCutoffDateFromPeriod(cheopsCosts.Report_No);

                        // Revised Budget adds revisions to the original budget. Saving Overrun is
                        // original budget minus estimated final cost, so a budget of 500 and a
                        // final cost of 520 give -20. Cost to Date takes the
                        // Excluded_From_Cost_Progress_Claims value.
                        Dictionary<string, decimal> costFields = new Dictionary<string, decimal>
                    {
                        {"Original Budget", cheopsCosts.Total_Of_Budget_mvd_Per_Resource_categories },
                        {"Approved Variations", cheopsCosts.Approved_Variations },
                        {"Budget Transfers", cheopsCosts.Revisions__Budget_Transfers },
                        {"Revisions", cheopsCosts.Revisions_variations_Plus_Budget_Transfers },
                        {"Revised Budget", cheopsCosts.Total_Of_Budget_mvd_Per_Resource_categories + cheopsCosts.Revisions_variations_Plus_Budget_Transfers },
                        {"Committed Expenditure", cheopsCosts.Total_Of_Committed_mvd_Per_Resource_categories},
                        {"Anticipated to Complete", cheopsCosts.Anticipated_To_Complete },
                        {"Actual Expenditure", cheopsCosts.Total_Of_Actual_mvd_Per_Resource_categories },
                        {"Saving Overrun", cheopsCosts.Total_Of_Budget_mvd_Per_Resource_categories - cheopsCosts.Estimated_Final_Cost },
                        {"Estimated Final Cost", cheopsCosts.Estimated_Final_Cost },
                        {"Cost to Date", cheopsCosts.Excluded_From_Cost_Progress_Claims },
                        {"Forecast Final Budget Allowance", cheopsCosts.Forecast_Final_Budget_Allowance },
                        {"Anticipated Revenue Submitted Variations", cheopsCosts.Anticipated_Revenue__Submitted_Variations },
                        {"Anticipated Revenue Estimated Variations", cheopsCosts.Anticipated_Revenue__Estimated_Variations },
                        {"Submitted Variations", cheopsCosts.Submitted_Variations },
                        {"Estimated Variations", cheopsCosts.Estimated_Variations }
                    };

                        // Cost is the month's movement in the cumulative
                        // Excluded_From_Cost_Progress_Claims figure. For example, 1000 in Jan22
                        // and 1250 in Feb22 give a Cost of 1000 for Jan22 and 250 for Feb22. The
                        // first row in this reference's list has no predecessor, so its Cost is
                        // its full cumulative value, whatever period it is.
                        if (previousCheopsCosts != null)
                        {
                            //1. calculate current month cost = this period ExcludedFromCostProgressClaims - past period ExcludedFromCostProgressClaims
                            costFields.Add("Cost", cheopsCosts.Excluded_From_Cost_Progress_Claims - previousCheopsCosts.Excluded_From_Cost_Progress_Claims);
                        }
                        else
                        {
                            //2. calculate current month cost = first period ExcludedFromCostProgressClaims 
                            costFields.Add("Cost", cheopsCosts.Excluded_From_Cost_Progress_Claims);
                        }

                        var mapped = new CheopsCostSyncItem { WbsCodeId = wbsCodeId, AsAtDate = cutOffDate, CostReference = cheopsCosts.Cost_Reference, Description = cheopsCosts.Description, CostFields = costFields };

                        cheopsCostDetailsList.Add(mapped);
                        // Updated only for mapped rows. All rows of one reference share the same
                        // lookup result, so either all of them are mapped or none are.
                        previousCheopsCosts = cheopsCosts;
                    }
                }
            }

            //Group by date to send to SyvetiaAPI
            //This is so only 1 request is made per month
            var cheopsCostsByDate = cheopsCostDetailsList
                .GroupBy(item => item.AsAtDate)
                .ToDictionary(group => group.Key, group => group.ToList());

            // Each request holds the rows of every cost reference for one month-end date.
            foreach (var item in cheopsCostsByDate)
            {
                var projectData = new CheopsCostSyncModel
                {
                    ProjectId = messageParticulars.SyvetiaProjectId,
                    CheopsCosts = item.Value
                };

                await _syvetiaService.PushCostDetails(projectData);
            }
        }

        /// <summary>
        /// Groups R&amp;O rows by their Period string and pushes one request per period with its
        /// month-end AsAtDate. A period is still pushed when none of its rows is a risk or
        /// opportunity, with Updates left empty.
        /// </summary>
        private async Task HandleRiskOpportunitiesSync(SyncMessageParticulars messageParticulars)
        {
            var riskOpportunities = _cheopsQueryService.GetRiskOpportunities(messageParticulars.CheopsProjectId, messageParticulars.LastSyncDate);

            _logger.LogInformation("#cheops #worker R&O rows to sync: {RowCount} (Syvetia Project {SyvetiaProjectId}, Cheops Project {CheopsProjectId})", riskOpportunities.Count, messageParticulars.SyvetiaProjectId, messageParticulars.CheopsProjectId);

            var riskOpportunitiesByPeriod = riskOpportunities
                .GroupBy(item => item.Period)
                .ToDictionary(group => group.Key, group => group.ToList());

            foreach (var item in riskOpportunitiesByPeriod)
            {
                var cutOffDate = GetCutoffDateFromPeriod(item.Key);

                RiskOppSyncModel msg = new()
                {
                    AsAtDate = cutOffDate,
                    ProjectId = messageParticulars.SyvetiaProjectId,
                    Updates = new List<RiskOppItemModel>()
                };

                foreach (var cheopsRiskOpp in item.Value)
                {
                    // Only the exact values "R" and "O" are mapped. Any other value, including
                    // lowercase or null, is dropped without a log.
                    if (cheopsRiskOpp.Type_Risk_Or_Opportunity == "R" || cheopsRiskOpp.Type_Risk_Or_Opportunity == "O")
                    {
                        bool isRisk = cheopsRiskOpp.Type_Risk_Or_Opportunity == "R";
                        // Minimum and maximum perceived values swap by type: a risk uses Best as
                        // minimum and Worst as maximum, and an opportunity the reverse. Impact,
                        // likelihood and status are fixed values, and an empty category becomes
                        // "General". VendorCode is project, "-RO-" and sequence number, for
                        // example "P100-RO-12".
                        RiskOppItemModel mapped = new()
                        {
                            Type = isRisk ? "Risk" : "Opportunity",
                            Description = cheopsRiskOpp.Description,
                            Cause = cheopsRiskOpp.Cause,
                            CommentsOrMitigation = cheopsRiskOpp.Comment,
                            VendorCode = $"{cheopsRiskOpp.Project}-RO-{cheopsRiskOpp.Sequence_Number}",
                            Impact = "Unknown",
                            Likelihood = "Unknown",
                            Status = "Accepted",
                            Category = string.IsNullOrEmpty(cheopsRiskOpp.Category) ? "General" : cheopsRiskOpp.Category,
                            ExpectedValue = cheopsRiskOpp.Most_Likely_Value,
                            MinimumPerceivedValue = isRisk ? cheopsRiskOpp.Best_Value : cheopsRiskOpp.Worst_Value,
                            MaximumPerceivedValue = isRisk ? cheopsRiskOpp.Worst_Value : cheopsRiskOpp.Best_Value,
                        };

                        msg.Updates.Add(mapped);
                    }
                }

                await _syvetiaService.PushRiskOpportunities(msg);
            }
        }

        /// <summary>
        /// Turns a "MMMyy" period into the last day of that month at midnight. For example, "Feb24"
        /// gives 29 Feb 2024 and "Apr22" gives 30 Apr 2022. Parsing uses the invariant culture, so
        /// month names must be English three-letter abbreviations.
        /// </summary>
        private static DateTime GetCutoffDateFromPeriod(string period)
        {
            DateTime periodDate = DateTime.ParseExact(period, "MMMyy", CultureInfo.InvariantCulture);
            var monthDayCount = DateTime.DaysInMonth(periodDate.Year, periodDate.Month);
            var cutOffDate = new DateTime(periodDate.Year, periodDate.Month, monthDayCount);
            return cutOffDate;
        }
    }
}
