using Sitecore.ContentTesting.Model.Data.Items;
using System.Xml.Linq;
using Sitecore.Data;
using Xunit;
using static Sitecore.ContentTesting.Upgrade.Tests.Harness;

namespace Sitecore.ContentTesting.Upgrade.Tests
{
  public class TestDefinitionPhaseTests
  {
    [Fact]
    public void EnsureValidGuessKeepsOnlyTheSign()
    {
      ID positive = NewID(), negative = NewID();
      var harness = new Harness(new XElement[0], new[] { Test(positive, "", Field(TestDefinitionItem.FieldIDs.Guess, "7")), Test(negative, "", Field(TestDefinitionItem.FieldIDs.Guess, "-2")) });

      harness.Run(PostUpgradeRunner.StepOptions.TestDefinitionsData);

      Assert.Equal("1", harness.Get(positive)[TestDefinitionItem.FieldIDs.Guess]);
      Assert.Equal("-1", harness.Get(negative)[TestDefinitionItem.FieldIDs.Guess]);
    }
  }
}
