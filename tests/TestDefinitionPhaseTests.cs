/*
 * Runs only the test-definitions phase over Test Lab items and checks the fields it writes, read
 * back from the master database, the log and the job messages. The checked fields are Guess,
 * Device, Language and the historical test data entries. Each test builds pages under the content
 * root and test definitions whose content item is an "id|language" string or an unparsable value.
 * Errors are expected in the job messages, while other work continues.
 */
using System.Linq;
using System.Xml.Linq;
using Sitecore.ContentTesting.Inspectors;
using Sitecore.ContentTesting.Model.Data.Items;
using Sitecore.Data;
using Xunit;
using static Sitecore.ContentTesting.Upgrade.Tests.Harness;

namespace Sitecore.ContentTesting.Upgrade.Tests
{
  public class TestDefinitionPhaseTests
  {
    private const PostUpgradeRunner.StepOptions Phase = PostUpgradeRunner.StepOptions.TestDefinitionsData;

    [Fact]
    public void GuessesKeepOnlyTheirSignPastABadContentItemAndEmailTestsAreLeftOut()
    {
      // positive has guess 7 and an unparsable content item, negative has -2 and an empty one, and
      // email has 7 but sits under an Emails folder.
      ID positive = NewID(), negative = NewID(), email = NewID();
      var harness = new Harness(new XElement[0], new[]
      {
        Test(positive, "not a uri", Field(TestDefinitionItem.FieldIDs.Guess, "7")),
        Test(negative, "", Field(TestDefinitionItem.FieldIDs.Guess, "-2")),
        Item(NewID(), "Emails", null, Test(email, "", Field(TestDefinitionItem.FieldIDs.Guess, "7")))
      });

      var messages = harness.Run(Phase);

      // 7 becomes 1 and -2 becomes -1, keeping only the sign. positive is still updated although
      // its device step fails.
      Assert.Equal("1", harness.Get(positive)[TestDefinitionItem.FieldIDs.Guess]);
      Assert.Equal("-1", harness.Get(negative)[TestDefinitionItem.FieldIDs.Guess]);
      // The test under Emails keeps its raw value 7.
      Assert.Equal("7", harness.Get(email)[TestDefinitionItem.FieldIDs.Guess]);
      Assert.Contains("#Error: Cannot process device field for test definition '" + positive + "' as the content item could not be parsed", messages);
    }

    [Fact]
    public void PopulateDeviceWritesTheDeviceOfTheRenderingOnTheTestAndItsVariables()
    {
      ID test = NewID(), page = NewID(), pageLevel = NewID(), content = NewID(), other = NewID();
      // The replacement puts a Default device, whose rendering has no test IDs, before Mobile.
      // Only the Mobile rendering names the test in pt.
      var layout = Layout(MobileDevice, content, test).Replace("<r>", "<r><d id='" + DefaultDevice + "'><r/></d>");
      var harness = new Harness(
        new[] { Item(page, "page", null, Field(FieldIDs.FinalLayoutField, layout)) },
        new[] { Test(test, page + "|en", Item(pageLevel, "page level", PageLevelTestVariableItem.TemplateID), Item(content, "content", ContentTestVariableItem.TemplateID), Item(other, "other", NewID())) });

      harness.Run(Phase);

      Assert.Equal(MobileDevice.ToString(), harness.Get(test)[TestDefinitionItem.FieldIDs.Device]);
      Assert.Equal(MobileDevice.ToString(), harness.Get(pageLevel)[PageLevelTestVariableItem.FieldIDs.Device]);
      Assert.Equal(MobileDevice.ToString(), harness.Get(content)[ContentTestVariableItem.FieldIDs.Device]);
      // Concatenating both device fields checks that each is empty.
      Assert.Equal("", harness.Get(other)[PageLevelTestVariableItem.FieldIDs.Device] + harness.Get(other)[ContentTestVariableItem.FieldIDs.Device]);
    }

    [Fact]
    public void PopulateLanguageTakesTheFirstDataSourceElseTheTestedItemWhenItsLayoutOrDeltaRefersToTheTest()
    {
      // viaSource takes da from the first data source even though its content item says en. The
      // page's 'delta' layout names viaDelta and its variable, so viaDelta takes da from its
      // content item. No layout names unrelated, so it stays empty.
      ID viaSource = NewID(), viaDelta = NewID(), unrelated = NewID(), page = NewID(), source = NewID(), variable = NewID();
      var harness = new Harness(
        new[] { Item(page, "page", null, Field(FieldIDs.FinalLayoutField, Layout(DefaultDevice, variable, viaDelta, "delta"))), Item(source, "source", null) },
        new[]
        {
          Test(viaSource, page + "|en", Item(NewID(), "variable", ContentTestVariableItem.TemplateID,
            Item(NewID(), "first", null, Field(TestVariablesInspector.DatasourceField, source + "|da")),
            Item(NewID(), "second", null, Field(TestVariablesInspector.DatasourceField, source + "|en")))),
          Test(viaDelta, page + "|da", Item(variable, "variable", PageLevelTestVariableItem.TemplateID)),
          Test(unrelated, page + "|da")
        });

      harness.Run(Phase);

      Assert.Equal("da", harness.Get(viaSource)[TestDefinitionItem.FieldIDs.Language]);
      Assert.Equal("da", harness.Get(viaDelta)[TestDefinitionItem.FieldIDs.Language]);
      Assert.Equal("", harness.Get(unrelated)[TestDefinitionItem.FieldIDs.Language]);
    }

    [Fact]
    public void PopulateHistoricalTestDataAddsFinishedTestsAndReportsAMissingTestedItem()
    {
      ID finished = NewID(), cancelled = NewID(), orphan = NewID(), page = NewID(), gone = NewID();
      // page exists with no fields, and gone is never created.
      var harness = new Harness(new[] { Item(page, "page", null) }, new[]
      {
        Test(finished, page + "|en", Field(TestDefinitionItem.FieldIDs.IsFinished, "1")),
        Test(cancelled, page + "|en", Field(TestDefinitionItem.FieldIDs.IsFinished, "1"), Field(TestDefinitionItem.FieldIDs.IsCancelled, "1")),
        Test(orphan, gone + "|en", Field(TestDefinitionItem.FieldIDs.IsFinished, "1"))
      });

      var messages = harness.Run(Phase);

      // Finished tests are logged, but a test that is also cancelled is not.
      Assert.Contains("Historical test data added: test " + finished, harness.Log);
      Assert.DoesNotContain("Historical test data added: test " + cancelled, harness.Log);
      Assert.Contains("#Error: Failed to find host item '" + gone + "|en' for test '" + orphan + "'", messages);
      // The missing host item turns the final message into completed-with-errors.
      Assert.StartsWith("Tests upgrade completed with errors", messages.Last());
    }
  }
}
