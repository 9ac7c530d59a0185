/*
 * Normalizes a test definition's Guess field to "1", "0" or "-1", leaving those three values
 * untouched and saving only when a change is needed.
 */
using Sitecore.ContentTesting.Model.Data.Items;
using Sitecore.Data.Items;

namespace Sitecore.ContentTesting.Upgrade.TestDefinition
{
  internal class EnsureValidGuess : ITestDefinitionStep
  {
    public bool Process(IUpgradeHost host, TestDefinitionItem test)
    {
      if (test == null) return true;
      if (Context.Job != null)
        Context.Job.Status.Processed += 1;

      string guess = test.Guess;
      if (guess == "1" || guess == "0" || guess == "-1")
      {
        return true;
      }
      
      string newGuess = "0";
      int largestVariantValue;
      // Any other integer is reduced to its sign, so "5" becomes "1" and "-3" becomes "-1"; text
      // that is not an integer becomes "0".
      if (int.TryParse(test.Guess, out largestVariantValue))
      {
        if (largestVariantValue > 0)
        {
          newGuess = "1";
        }
        else if (largestVariantValue < 0)
        {
          newGuess = "-1";
        }
        else
        {
          newGuess = "0";
        }
      }

      using(new EditContext(test))
      {
        test.Guess = newGuess;
      }

      return true;
    }
  }
}
