/*
 * Sets the Language field of a test definition. It takes the language from content test data
 * sources when any exist, and otherwise from the content item whose layout uses the test. In the
 * fallback path the final layout is read, expanded from a delta when needed, and checked with
 * TestChecker, and each matching rendering sets the language to the content item's. False is
 * returned only when the content item cannot be parsed or found.
 */
using System.Linq;
using Sitecore.ContentTesting.Inspectors;
using Sitecore.ContentTesting.Model.Data.Items;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.StringExtensions;
using Sitecore.Xml.Patch;
using PageLevelTestVariableItem = Sitecore.ContentTesting.Model.Data.Items.PageLevelTestVariableItem;

namespace Sitecore.ContentTesting.Upgrade.TestDefinition
{
  internal class PopulateLanguage : ITestDefinitionStep
  {
    public bool Process(IUpgradeHost host, TestDefinitionItem test)
    {
      if (test == null) return true;
      if (Context.Job != null)
        Context.Job.Status.Processed += 1;

      if (host != null)
      {
        host.LogMessage("Processing test definition '{0}' to add language".FormatWith(test.ID), true);
      }
      
      // Only page-level and content test variables are passed to the inspector when looking for
      // data sources.
      var variables = test.Variables.Where(x => x.InnerItem.TemplateID == PageLevelTestVariableItem.TemplateID || x.InnerItem.TemplateID == ContentTestVariableItem.TemplateID);

      var varInspector = new TestVariablesInspector();
      var dataSources = varInspector.GetContentTestDataSources(variables);
      // When content test data sources exist, the language of the first one that resolves wins. If
      // none can be found the language is left unchanged, but true is still returned.
      if (dataSources.Any())
      {
        using (new EditContext(test.InnerItem))
        {
          var item = dataSources.Select(x => test.InnerItem.Database.GetItem(x)).FirstOrDefault(x => x != null);
          if (item != null)
          {
            test.Language = item.Language.Name;
          }
        }

        return true;
      }

      DataUri targetItem = test.ParseContentItem();
      if (targetItem == null)
      {
        if (host != null)
        {
          host.LogError("Cannot process device field for test definition '{0}' as the content item could not be parsed".FormatWith(test.ID));
        }

        return false;
      }

      var itemHost = test.Database.GetItem(targetItem);
      if (itemHost == null)
      {
        if (host != null)
        {
          host.LogError("Cannot process device field for test definition '{0}' as the content item cannot be found".FormatWith(test.ID));
        }

        return false;
      }

      string layout = itemHost[FieldIDs.FinalLayoutField];
      // A layout stored as a delta is applied to an empty "<r/>" root, so LayoutDefinition.Parse
      // receives complete layout XML.
      if (XmlPatchUtils.IsXmlPatch(layout))
      {
        layout = XmlDeltas.ApplyDelta("<r/>", layout);
      }

      // If no rendering references the test, the language is left unchanged and true is still
      // returned.
      TestChecker.CheckLayoutForTests(
        layout,
        test,
        (d, r) =>
        {
          using (new EditContext(test.InnerItem))
          {
            test.Language = itemHost.Language.Name;
          }
        });

      return true;
    }
  }
}   
