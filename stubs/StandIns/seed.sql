-- Seed data for the SQL Server stand-in (TdsServer.cs): the cost database's eight views as
-- SQLite tables in "dbo", with a few rows for project P100 whose computed fields can be checked
-- by hand. Money columns are DECIMAL and default to 0; dates are 'yyyy-MM-dd HH:mm:ss' text.

CREATE TABLE dbo.vwPROJECTS (Project_Code TEXT COLLATE NOCASE, Project_Name TEXT COLLATE NOCASE);
INSERT INTO dbo.vwPROJECTS VALUES ('P100', 'Harbour Wharf'), ('P200', 'Hill Street Offices');

CREATE TABLE dbo.vwVARIATIONS (
    Project TEXT COLLATE NOCASE, Variation_Type TEXT COLLATE NOCASE, Variation_No__ TEXT COLLATE NOCASE,
    Description TEXT COLLATE NOCASE, Status TEXT COLLATE NOCASE, Posting_Date DATETIME, Date_Submitted DATETIME,
    Date_Initiated DATETIME, Date_Approved DATETIME, Date_rejected DATETIME, First_Estimate DECIMAL DEFAULT 0,
    Submitted_Value DECIMAL DEFAULT 0, Approved_Value DECIMAL DEFAULT 0, Rejected_value DECIMAL DEFAULT 0);
INSERT INTO dbo.vwVARIATIONS VALUES
    ('P100', 'Client', 'V001', 'Extra piles', 'Approved', '2024-01-10 00:00:00', '2024-01-12 00:00:00',
     '2024-01-08 00:00:00', '2024-01-20 00:00:00', NULL, 1000, 1200.50, 1150.25, 0),
    ('P100', 'Design', 'V002', 'Deck finish change', 'Submitted', '2024-02-05 00:00:00', '2024-02-07 00:00:00',
     NULL, NULL, NULL, 400, 450, 0, 0);

-- rowid N+1 holds the same contract's previous claim, which This_Claim is measured against.
CREATE TABLE dbo.vwCONTRACTS (
    Project TEXT COLLATE NOCASE, Sub_Contractor_Code__Contract_Identifier TEXT COLLATE NOCASE,
    Description_Of_Works TEXT COLLATE NOCASE, Revised_Contract_Sum DECIMAL DEFAULT 0);
INSERT INTO dbo.vwCONTRACTS VALUES ('P100', 'SC01', 'Piling works', 10000), ('P100', 'SC02', 'Concrete works', 8000);

CREATE TABLE "dbo"."vwCONTRACTS$Transaction_Number" (
    rowid INTEGER, Project TEXT COLLATE NOCASE, Sub_Contractor_Code__Contract_Identifier TEXT COLLATE NOCASE,
    Progress_Claim_No TEXT COLLATE NOCASE, Date_Of_Claim56 DATETIME, Invoice_Number TEXT COLLATE NOCASE,
    Transaction_Number TEXT COLLATE NOCASE, Claimed_Contract_Value_Completed DECIMAL DEFAULT 0,
    Claimed_Variations DECIMAL DEFAULT 0, Approved_Contract_Value_Completed DECIMAL DEFAULT 0,
    Approved_Variations DECIMAL DEFAULT 0, Approved_Retention DECIMAL DEFAULT 0,
    Withholding_Tax_Approved DECIMAL DEFAULT 0, Settlement_Discount DECIMAL DEFAULT 0,
    Consumption_Tax_Approved DECIMAL DEFAULT 0, Payment_Approved DECIMAL DEFAULT 0,
    Date_Paid TEXT COLLATE NOCASE, Cheque_No TEXT COLLATE NOCASE);
INSERT INTO "dbo"."vwCONTRACTS$Transaction_Number" VALUES
    (1, 'P100', 'SC01', '2', '2024-02-15 00:00:00', 'INV-102', 'T2', 500, 50, 450, 40, 25, 5, 0, 10, 110, '20548', 'CH2'),
    (2, 'P100', 'SC01', '1', '2024-01-15 00:00:00', 'INV-101', 'T1', 400, 30, 380, 20, 20, 0, 0, 8, 88, '20516', 'CH1'),
    (3, 'P100', 'SC02', '2', '2024-02-20 00:00:00', 'INV-202', 'T4', 900, 0, 850, 0, 40, 0, 0, 12, 130, '', NULL),
    (4, 'P100', 'SC02', '1', '2024-01-22 00:00:00', 'INV-201', 'T3', 600, 0, 600, 0, 30, 0, 0, 9, 99, '20516', 'CH3');

CREATE TABLE dbo.vwOA_COSTS_PROJECTS (
    Project TEXT COLLATE NOCASE, Report_No TEXT COLLATE NOCASE, Project_Code TEXT COLLATE NOCASE,
    Cut_Off_Date DATETIME, Date_Generated DATETIME,
    Variations_Budget_To_Date DECIMAL DEFAULT 0, Committed_Budget DECIMAL DEFAULT 0,
    Revisions_variations_Plus_Budget_Transfers DECIMAL DEFAULT 0,
    Anticipated_Revenue_From_Variations DECIMAL DEFAULT 0, Revenue_Accruals DECIMAL DEFAULT 0,
    Committed_Journals DECIMAL DEFAULT 0, Accruals DECIMAL DEFAULT 0,
    Actual_Journals DECIMAL DEFAULT 0, Forecast_Amountant__To_Complete DECIMAL DEFAULT 0,
    Revisions__Estimated_Variations DECIMAL DEFAULT 0,
    Revisions__Submitted_Variations DECIMAL DEFAULT 0,
    Revisions__Approved_Variations DECIMAL DEFAULT 0, Revenue DECIMAL DEFAULT 0,
    Estimated_Final_Cost DECIMAL DEFAULT 0, Revisions__Budget_Transfers DECIMAL DEFAULT 0,
    Unallocated_Budget DECIMAL DEFAULT 0, Estimated_Variations DECIMAL DEFAULT 0,
    Submitted_Variations DECIMAL DEFAULT 0, Approved_Variations DECIMAL DEFAULT 0,
    Orig__Contract_Sum DECIMAL DEFAULT 0, Total_Received DECIMAL DEFAULT 0,
    Total_Paid DECIMAL DEFAULT 0, Revenue__Total_Certified_or_Claimed DECIMAL DEFAULT 0,
    Expenditure_Accrued DECIMAL DEFAULT 0, Period_Budget DECIMAL DEFAULT 0,
    App__Contract_Variation_Value DECIMAL DEFAULT 0,
    Sub__Contract_Variation_Value DECIMAL DEFAULT 0,
    Est__Contract_Variation_Value DECIMAL DEFAULT 0,
    Sub_Vars_Sc_Commitment_Incl_In_Prog_Claims DECIMAL DEFAULT 0,
    Est_Vars_Sc_Commitment_Incl_In_Prog_Claims DECIMAL DEFAULT 0,
    Sub_Vars_Sc_Commitment_Not_Incl_In_Prog_Claim DECIMAL DEFAULT 0,
    Est_Vars_Sc_Commitment_Not_Incl_In_Prog_Claim DECIMAL DEFAULT 0,
    Contingency_Amount DECIMAL DEFAULT 0,
    Anticipated_Revenue__Submitted_Variations DECIMAL DEFAULT 0,
    Anticipated_Revenue__Estimated_Variations DECIMAL DEFAULT 0,
    Progress_Claims_Claim_Amount DECIMAL DEFAULT 0, Original_contract_margin DECIMAL DEFAULT 0,
    Total_Of_Budget_mvd_Per_Resource_categories DECIMAL DEFAULT 0,
    Total_Of_Committed_mvd_Per_Resource_categories DECIMAL DEFAULT 0,
    Total_Of_Actual_mvd_Per_Resource_categories DECIMAL DEFAULT 0,
    Total_Of_Incurred_Costs_mvd_Per_Resource_categories DECIMAL DEFAULT 0,
    Total_Of_Revisions_mvd_Per_Resource_categories DECIMAL DEFAULT 0,
    Total_Of_Accrauls_mvd_Per_Resource_categories DECIMAL DEFAULT 0,
    Total_Of_App_Variations_Included_In_Progress_Claims DECIMAL DEFAULT 0,
    Total_Of_Sub_Variations_Included_In_Progress_Claims DECIMAL DEFAULT 0,
    Total_Of_Est_Variations_Included_In_Progress_Claims DECIMAL DEFAULT 0,
    Total_Of_Actual_Project_Cost_Journals DECIMAL DEFAULT 0,
    Total_Of_Period_Budget_mvd_Per_Resource_categories DECIMAL DEFAULT 0,
    Total_Of_Accruals_By_Resource_Category DECIMAL DEFAULT 0,
    Total_Of_Revenue_By_Resource_Category DECIMAL DEFAULT 0,
    Total_Of_Estimated_Variation_Value_By_Type DECIMAL DEFAULT 0,
    Total_Of_Submitted_Variation_Value_By_Type DECIMAL DEFAULT 0,
    Total_Of_Approved_Variation_Value_By_Type DECIMAL DEFAULT 0,
    Total_Of_Progress_Claims_Total_Claimed_Amount DECIMAL DEFAULT 0, Sc_Retention DECIMAL DEFAULT 0,
    Total_Retention_Held DECIMAL DEFAULT 0, Total_risk DECIMAL DEFAULT 0,
    Total_opportunity DECIMAL DEFAULT 0, Sundry_invoice_revenue DECIMAL DEFAULT 0,
    Forecast_Final_Budget_Allowance DECIMAL DEFAULT 0);
INSERT INTO dbo.vwOA_COSTS_PROJECTS (Project, Report_No, Project_Code, Cut_Off_Date, Revenue,
    Estimated_Final_Cost, Total_Risk, Total_Opportunity) VALUES
    ('P100', 'JAN24', 'P100', '2024-01-31 00:00:00', 1000, 900.50, 11, 12),
    ('P100', 'FEB24', 'P100', '2024-02-29 00:00:00', 2000, 1800, 21, 22),
    ('P100', 'MAR24', 'P100', '2024-03-31 00:00:00', 3000, 2700.25, 31, 32);

CREATE TABLE dbo.vwPROJECT_BUDGET (Project TEXT COLLATE NOCASE, Budget_Reference TEXT COLLATE NOCASE,
    Description TEXT COLLATE NOCASE);
INSERT INTO dbo.vwPROJECT_BUDGET VALUES ('P100', '100-10', 'Earthworks'), ('P100', '200-20', 'Concrete');

CREATE TABLE dbo.vwOA_COSTS (
    Project TEXT COLLATE NOCASE, Report_No TEXT COLLATE NOCASE, Cost_Reference TEXT COLLATE NOCASE,
    Total_Of_Budget_mvd_Per_Resource_categories DECIMAL DEFAULT 0, Revisions__Approved_Variations DECIMAL DEFAULT 0,
    Revisions__Budget_Transfers DECIMAL DEFAULT 0, Revisions_variations_Plus_Budget_Transfers DECIMAL DEFAULT 0,
    Estimated_Final_Cost DECIMAL DEFAULT 0, Anticipated_To_Complete DECIMAL DEFAULT 0,
    Total_Of_Committed_mvd_Per_Resource_categories DECIMAL DEFAULT 0,
    Total_Of_Actual_mvd_Per_Resource_categories DECIMAL DEFAULT 0, Excluded_From_Cost_Progress_Claims DECIMAL DEFAULT 0,
    Forecast_Final_Budget_Allowance DECIMAL DEFAULT 0, Anticipated_Revenue__Submitted_Variations DECIMAL DEFAULT 0,
    Anticipated_Revenue__Estimated_Variations DECIMAL DEFAULT 0, Submitted_Variations DECIMAL DEFAULT 0,
    Estimated_Variations DECIMAL DEFAULT 0, Approved_Variations DECIMAL DEFAULT 0);
INSERT INTO dbo.vwOA_COSTS (Project, Report_No, Cost_Reference, Total_Of_Budget_mvd_Per_Resource_categories,
    Revisions_variations_Plus_Budget_Transfers, Estimated_Final_Cost, Excluded_From_Cost_Progress_Claims) VALUES
    ('P100', 'JAN24', '100-10', 5000, 100, 5200, 1000),
    ('P100', 'FEB24', '100-10', 5000, 100, 5300, 1500),
    ('P100', 'MAR24', '100-10', 5000, 200, 5400, 2300.75),
    ('P100', 'JAN24', '200-20', 3000, 0, 2900, 400),
    ('P100', 'FEB24', '200-20', 3000, 0, 2950, 1000),
    ('P100', 'MAR24', '200-20', 3000, 0, 3100, 1600);

CREATE TABLE "dbo"."vwOA_RO$Type_Risk_Or_Opportunity" (
    Project TEXT COLLATE NOCASE, Period TEXT COLLATE NOCASE, Sequence_Number INTEGER,
    Type_Risk_Or_Opportunity TEXT COLLATE NOCASE, Description TEXT COLLATE NOCASE, Worst_Value DECIMAL DEFAULT 0,
    Most_Likely_Value DECIMAL DEFAULT 0, Best_Value DECIMAL DEFAULT 0, Category TEXT COLLATE NOCASE,
    Comment TEXT COLLATE NOCASE, Cause TEXT COLLATE NOCASE);
INSERT INTO "dbo"."vwOA_RO$Type_Risk_Or_Opportunity" VALUES
    ('P100', 'JAN24', 1, 'R', 'Rock in excavation', 5000, 3000, 1000, 'Ground', 'Extra survey', 'Geology'),
    ('P100', 'JAN24', 2, 'O', 'Early steel delivery', 200, 500, 800, '', 'Confirm with supplier', 'Market'),
    ('P100', 'FEB24', 3, 'R', 'Wet weather', 4000, 2500, 1500, 'Weather', NULL, 'Season'),
    ('P100', 'FEB24', 4, 'R', '', 900, 600, 300, 'Ground', NULL, NULL);
