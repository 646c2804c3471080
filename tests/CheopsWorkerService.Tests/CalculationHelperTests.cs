/*
 * Checks the cost calculations against small hand-worked inputs, and checks the day-count date
 * conversion. Both valid and invalid day strings are covered.
 */
using CheopsWorkerService.Models.CheopsDb;

namespace CheopsWorkerService.Tests
{
    public class CalculationHelperTests
    {
        /// <summary>
        /// Each calculation gets its own fresh instance with the same identifying fields, so values
        /// set for one case cannot leak into another.
        /// </summary>
        static CheopsProjectCost Cost() => new() { Project = "P100", Report_No = "JAN24", Project_Code = "P100" };

        [Fact]
        public void CalculationsGiveTheWorkedExamplesOfTheirComments()
        {
            var forecast = Cost();
            forecast.Total_Of_Committed_mvd_Per_Resource_categories = 100;
            forecast.Committed_Journals = 10;
            forecast.Forecast_Amountant__To_Complete = 50;
            var margin = Cost();
            margin.Total_Of_Budget_mvd_Per_Resource_categories = 1000;
            margin.Approved_Variations = 100;
            margin.Anticipated_Revenue__Submitted_Variations = 50;
            margin.Total_Of_Committed_mvd_Per_Resource_categories = 900;
            var toDate = Cost();
            toDate.Revenue__Total_Certified_or_Claimed = 500;
            toDate.Total_Of_Actual_mvd_Per_Resource_categories = 300;
            toDate.Actual_Journals = 20;

            // The expected values follow from the fields set above: 100 + 10 + 50 = 160, then 1000
            // + 100 + 50 − 900 = 250, then 500 − (300 + 20) = 180.
            Assert.Equal(160m, forecast.TotalForecastFinalCost());
            Assert.Equal(50m, margin.ValuationUnapprovedVariations());
            Assert.Equal(250m, margin.ForecastMargin());
            Assert.Equal(180m, toDate.MarginToDate());
        }

        [Theory]
        [InlineData("10", "1967-12-04")]
        [InlineData("-1", "1967-11-23")]
        [InlineData("ten", "")]
        [InlineData("", "")]
        public void DateFromDaysSince24Nov1967CountsDaysFromItsEpoch(string days, string expected)
        {
            // Day 0 is the epoch named in the method; 10 lands ten days after it and −1 the day
            // before. Text that is not a number, or is empty, gives an empty string.
            Assert.Equal(expected, CalculationHelper.DateFromDaysSince24Nov1967(days));
        }
    }
}
