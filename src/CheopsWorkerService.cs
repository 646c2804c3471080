/*
 * Extension methods derive cost and margin figures from a CheopsProjectCost row, and a helper
 * turns a day-count string into a yyyy-MM-dd date. Secrets reads the Key Vault connection values
 * from environment variables once, when the class is first used, and falls back to fixed defaults
 * when a variable is unset.
 */
using System.Globalization;
using CheopsWorkerService.Models.CheopsDb;

namespace CheopsWorkerService
{
    public static class CalculationHelper
    {
        /// <summary>
        /// Sums all seven commitment, journal and forecast-to-complete fields; ForecastMargin
        /// subtracts this total, so a field added here changes both results.
        /// </summary>
        public static decimal TotalForecastFinalCost(this CheopsProjectCost cost)
        {
            var total =
                cost.Total_Of_Committed_mvd_Per_Resource_categories
                + cost.Committed_Journals
                + cost.Sub_Vars_Sc_Commitment_Incl_In_Prog_Claims
                + cost.Sub_Vars_Sc_Commitment_Not_Incl_In_Prog_Claim
                + cost.Est_Vars_Sc_Commitment_Incl_In_Prog_Claims
                + cost.Est_Vars_Sc_Commitment_Not_Incl_In_Prog_Claim
                + cost.Forecast_Amountant__To_Complete;

            return total;
        }

        public static decimal ValuationUnapprovedVariations(this CheopsProjectCost cost)
        {
            var total = cost.Anticipated_Revenue__Submitted_Variations + cost.Anticipated_Revenue__Estimated_Variations;
            return total;
        }

        /// <summary>
        /// Budget plus approved and unapproved variations plus budget transfers, minus forecast
        /// final cost: budget 100, approved 6, unapproved 4, transfers 0 and final cost 95 give 100
        /// + 6 + 4 + 0 - 95 = 15.
        /// </summary>
        public static decimal ForecastMargin(this CheopsProjectCost cost)
        {
            var margin =
                cost.Total_Of_Budget_mvd_Per_Resource_categories
                + cost.Approved_Variations
                + cost.ValuationUnapprovedVariations()
                + cost.Revisions__Budget_Transfers
                - cost.TotalForecastFinalCost();

            return margin;
        }

        /// <summary>
        /// Certified or claimed revenue minus actual cost and actual journals, so 50 claimed
        /// against 30 actual and 5 in journals gives 15.
        /// </summary>
        public static decimal MarginToDate(this CheopsProjectCost cost)
        {
            var total =
                cost.Revenue__Total_Certified_or_Claimed
                - (cost.Total_Of_Actual_mvd_Per_Resource_categories + cost.Actual_Journals);

            return total;
        }

        /// <summary>
        /// Parses a whole number of days and adds it to a fixed epoch, so "0" yields the epoch
        /// itself and "-1" the day before. Text that is not an Int32 returns an empty string
        /// instead of throwing, while a count large enough to pass year 9999 makes AddDays throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string DateFromDaysSince24Nov1967(string daysSinceEpochString)
        {
            if (Int32.TryParse(daysSinceEpochString, out int days))
            {
                var epoch = new DateTime(1967, 11, 24);
                var date = epoch.AddDays(days);

                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            return "";
        }
    }

    public static class Secrets
    {
        public static readonly string KeyVaultUrl = Environment.GetEnvironmentVariable("KeyVaultUrl") ?? "https://keyvault.example/";
        public static readonly string KeyVaultClientId = Environment.GetEnvironmentVariable("KeyVaultClientId") ?? "<key-vault-client-id>";
        public static readonly string KeyVaultClientSecret = Environment.GetEnvironmentVariable("KeyVaultClientSecret") ?? "<key-vault-client-secret>";
        public static readonly string KeyVaultTenantId = Environment.GetEnvironmentVariable("KeyVaultTenantId") ?? "<key-vault-tenant-id>";
    }
}
