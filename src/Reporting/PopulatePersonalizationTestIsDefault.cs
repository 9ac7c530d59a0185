/*
 * Fills the IsDefault column of Fact_Personalization. It reads every row, uses the row's content
 * testing test set to decide whether the tested value is the original one for its rule set, and
 * writes that flag back. ProcessRows drives the loop, IsDefaultRule makes the decision and
 * UpgradeRow runs one UPDATE per row, all through the reporting provider created in the
 * constructor. Any exception thrown in the loop ends it, is logged, and makes the step report
 * failure.
 */
using System;
using System.Linq;
using Sitecore;
using Sitecore.Analytics.Reporting;
using Sitecore.Configuration;
using Sitecore.ContentTesting.Data;
using Sitecore.ContentTesting.Diagnostics;
using Sitecore.ContentTesting.Model.Data;
using Sitecore.ContentTesting.Models;
using Sitecore.Diagnostics;
using Sitecore.StringExtensions;

namespace Sitecore.ContentTesting.Upgrade.Reporting
{
  using System.Collections.Generic;
  using System.Data;
  using ReportDataQuery = Sitecore.Analytics.Reporting.ReportDataQuery;

  internal class PopulatePersonalizationTestIsDefault : IReportingDbStep
  {
    private readonly ReportDataProviderBase reportProvider;

    public PopulatePersonalizationTestIsDefault()
    {
      reportProvider = Factory.CreateObject("reporting/dataProvider", true) as ReportDataProviderBase;
      if (reportProvider == null)
      {
        throw new Exception("Cannot create reporting provider");
      }
    }

    public bool Process(IUpgradeHost host)
    {
      if (host != null)
      {
        host.LogMessage("Processing [Fact_Personalization] table in RDB", true);
      }

      return this.ProcessRows(host);
    }

    /// <summary>
    /// Reads every row with no filter, taking the five columns that UpdateIsDefault later uses to
    /// find the same row.
    /// </summary>
    private const string SelectPersonalizationRows = @"SELECT 
                 [Date] 
                ,[RuleSetId]
                ,[RuleId]
                ,[TestSetId]
                ,[TestValues]
              FROM 
                [dbo].[Fact_Personalization]";

    private bool ProcessRows(IUpgradeHost host)
    {
      bool hadErrors = false;

      var reportDataQuery = new ReportDataQuery(SelectPersonalizationRows, new Dictionary<string, object>());

      try
      {
        var dataResponse = reportProvider.GetData("reporting", reportDataQuery, CachingPolicy.WithCacheDisabled);
        var dataTable = dataResponse.GetDataTable();
        if (host != null)
        {
          host.LogMessage("Found {0} records to process".FormatWith(dataTable.Rows.Count), true);
        }

        foreach (DataRow row in dataTable.Rows)
        {
          // These casts expect non-null values; a DBNull value would throw and be caught below,
          // which ends the loop.
          var date = (DateTime) row["Date"];
          var testSetId = (Guid)row["TestSetId"];
          var testValue = (byte[])row["TestValues"];
          var ruleSetId = (Guid)row["RuleSetId"];
          var ruleId = (Guid)row["RuleId"];

          if (host != null)
          {
            host.LogMessage("Processing TestSet:{0} - RuleSet:{1} - RuleId{2} - TestValue:{3}".FormatWith(testSetId, ruleSetId, ruleId, testValue), true);
          }

          if (Context.Job != null)
            Context.Job.Status.Processed += 1;

          // A row whose test set is not found, or has no variable with this rule set id, is left
          // unchanged and counts as an error; the remaining rows are still processed.
          bool? isDefault = this.IsDefaultRule(testSetId, testValue, ruleSetId, ruleId);
          bool success = isDefault != null && this.UpgradeRow(date, ruleSetId, ruleId, testSetId, testValue, isDefault.Value);
          if (!success)
          {
            hadErrors = true;
          }
        }
      }
      catch (Exception ex)
      {
        if (host != null)
        {
          host.LogMessage("Error executing SQL during Fact_Personalization upgrade. Check log for full details.", true);
        }

        Logger.Warn("Error executing SQL during upgrade and Fact_Personalization upgrade", ex, this);

        // An exception stops the remaining rows from being processed and makes Process return
        // false.
        hadErrors = true;
      }

      return !hadErrors;
    }

    /// <summary>
    /// The WHERE clause matches on all five selected columns, including the binary TestValues, so
    /// only rows with the key just read are updated.
    /// </summary>
    private const string UpdateIsDefault = @"UPDATE 
          [dbo].[Fact_Personalization]
        SET 
          [IsDefault] = @IsDefault
        WHERE 
          [Date] = @Date AND
          [RuleSetId] = @RuleSetId AND
          [RuleId] = @RuleId AND
          [TestSetId] = @TestSetId AND
          [TestValues] = @TestValues ";

    /// <summary>
    /// Returns true once the statement has run. A database error throws instead and is handled by
    /// the catch in ProcessRows.
    /// </summary>
    private bool UpgradeRow(DateTime date, Guid ruleSetId, Guid ruleId, Guid testSetId, byte[] testValues, bool isDefault)
    {
      var reportDataQuery = new ReportDataQuery(UpdateIsDefault, 
        new Dictionary<string, object>
        {
          { "@Date", date },
          { "@RuleSetId", ruleSetId },
          { "@RuleId", ruleId },
          { "@TestSetId", testSetId },
          { "@TestValues", testValues },
          { "@IsDefault", isDefault },
        });

      this.reportProvider.GetData("reporting", reportDataQuery, CachingPolicy.WithCacheDisabled);

      return true;
    }

    /// <summary>
    /// Returns null when the test set or its variable for ruleSetId is missing, and false when the
    /// row's combination has no value for that variable. Otherwise it returns the inspector's
    /// answer to whether the value is the variable's original one.
    /// </summary>
    private bool? IsDefaultRule(Guid testSetId, byte[] testValue, Guid ruleSetId, Guid ruleId)
    {
      Assert.ArgumentNotNull(testSetId, "testSetId");
      Assert.ArgumentNotNull(testValue, "testValue");
      Assert.ArgumentNotNull(ruleSetId, "ruleSetId");
      Assert.ArgumentNotNull(ruleId, "ruleId");

      TestSet set = TestManager.GetTestSet(testSetId);
      TestVariable variable = set?.Variables.FirstOrDefault(x => x.Id.Equals(ruleSetId));
      if (variable == null)
      {
        Logger.Warn("Test set {0} or its variable {1} not found; its Fact_Personalization row is left unchanged".FormatWith(testSetId, ruleSetId));
        return null;
      }

      // The stored bytes are decoded against the test set into a combination, from which the
      // chosen value for this rule set is read.
      TestCombination com = new TestCombination(testValue, set);
      TestValue val = com.GetValue(ruleSetId);
      if (val == null)
      {
        return false;
      }

      return ContentTestingFactory.Instance.TestValueInspector.IsOriginalTestValue(variable, val);
    }
  }
}
