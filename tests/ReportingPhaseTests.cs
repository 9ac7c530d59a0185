/*
 * Runs only the reporting phase against a Fact_Personalization table and checks the statement sent
 * for each row. Table and Row build that table, with TestValues written as hex, one byte per test
 * variable. Variable builds a variable whose first child is the original value. The tests expect
 * IsDefault only where every byte selects a first value, and expect rows that match no test data
 * to be skipped with errors.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Sitecore.Data;
using Xunit;
using static Sitecore.ContentTesting.Upgrade.Tests.Harness;

namespace Sitecore.ContentTesting.Upgrade.Tests
{
  public class ReportingPhaseTests
  {
    private const PostUpgradeRunner.StepOptions Phase = PostUpgradeRunner.StepOptions.RdbPersonalization;

    [Fact]
    public void IsDefaultIsTrueOnlyWhenTheCombinationPicksTheVariablesFirstValue()
    {
      ID test = NewID(), first = NewID(), second = NewID();
      Guid original = Guid.NewGuid(), variant = Guid.NewGuid(), missing = Guid.NewGuid();
      // "00" is one byte, 0, selecting the first variable's original, so the test expects True.
      // "01" selects its variant. The second variable sits at index 1, where "00" has no byte.
      var harness = new Harness(
        new XElement[0],
        new[] { Test(test, "", Variable(first), Variable(second)) },
        tables: Table(Row(first, original, test, "00"), Row(first, variant, test, "01"), Row(second, missing, test, "00")));

      var messages = harness.Run(Phase);

      Assert.Equal("RDB upgrade complete", messages.Last());
      Assert.EndsWith("@IsDefault=True", harness.Statements.Single(s => s.Contains("@RuleId=" + original)));
      Assert.EndsWith("@IsDefault=False", harness.Statements.Single(s => s.Contains("@RuleId=" + variant)));
      Assert.EndsWith("@IsDefault=False", harness.Statements.Single(s => s.Contains("@RuleId=" + missing)));
    }

    [Fact]
    public void RowsWhoseTestSetOrVariableIsMissingAreLeftWithErrorsAndTheRowsAfterThemUpdated()
    {
      ID test = NewID(), variable = NewID();
      Guid rule = Guid.NewGuid();
      var harness = new Harness(
        new XElement[0],
        new[] { Test(test, "", Variable(variable)) },
        tables: Table(Row(NewID(), Guid.NewGuid(), NewID(), "00"), Row(NewID(), Guid.NewGuid(), test, "00"), Row(variable, rule, test, "00")));

      var messages = harness.Run(Phase);

      Assert.Contains("@RuleId=" + rule, Assert.Single(harness.Statements));
      // Row errors end the phase with this error message rather than the completion message.
      Assert.Contains("#Error: RDB upgrade completed with errors. Check the status above and log file for details. You may need to run the reporting database steps again.", messages);
    }

    /// <summary>A test variable with two values, the first one the original.</summary>
    private static XElement Variable(ID id) => Item(id, "variable", null, Item(NewID(), "original", null), Item(NewID(), "variant", null));

    /// <summary>
    /// Columns use the provider's name:type form. TestValues is bytes parsed from hex pairs.
    /// </summary>
    private static string Table(params string[] rows) =>
      "<table name='Fact_Personalization' columns='Date:date RuleSetId:guid RuleId:guid TestSetId:guid TestValues:bytes'>" + string.Concat(rows) + "</table>";

    /// <summary>
    /// RuleSetId carries the variable ID and TestSetId the test ID.
    /// </summary>
    private static string Row(ID variable, Guid rule, ID test, string combination) =>
      "<row Date='2026-07-01' RuleSetId='" + variable + "' RuleId='" + rule + "' TestSetId='" + test + "' TestValues='" + combination + "'/>";
  }
}
