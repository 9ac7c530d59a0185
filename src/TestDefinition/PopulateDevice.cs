/*
 * Writes the device of a test's content item into the test definition and into its page-level and
 * content test variables. It resolves the content item from the test, reads that item's final
 * layout, and lets TestChecker find the renderings that use this test. For each match, the
 * callback stores that rendering's device ID. False is returned only when the content item cannot
 * be parsed or found.
 */
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.StringExtensions;
using Sitecore.ContentTesting.Model.Data.Items;

namespace Sitecore.ContentTesting.Upgrade.TestDefinition
{
  internal class PopulateDevice : ITestDefinitionStep
  {
    public bool Process(IUpgradeHost host, TestDefinitionItem test)
    {
      if (test == null) return true;

      if (host != null)
      {
        host.LogMessage("Processing test definition '{0}' to add device".FormatWith(test.ID), true);
      }

      if (Context.Job != null)
        Context.Job.Status.Processed += 1;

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
      
      string layout = LayoutField.GetFieldValue(itemHost.Fields[FieldIDs.FinalLayoutField]);
      // The callback runs once per matching rendering, so when matches sit under several devices
      // the last device visited is kept. Finding no match leaves the fields unchanged and still
      // returns true.
      TestChecker.CheckLayoutForTests(
        layout,
        test,
        (d, r) =>
        {
          using (new EditContext(test.InnerItem))
          {
            test[TestDefinitionItem.FieldIDs.Device] = d.ID;
          }

          foreach (TestVariableItem variable in test.Variables)
          {
            ID fieldId = null;

            // Variables built from other templates get no fieldId and are left unchanged.
            if (variable.InnerItem.TemplateID == PageLevelTestVariableItem.TemplateID)
            {
              fieldId = PageLevelTestVariableItem.FieldIDs.Device;
            }

            if (variable.InnerItem.TemplateID == ContentTestVariableItem.TemplateID)
            {
              fieldId = ContentTestVariableItem.FieldIDs.Device;
            }

            if (fieldId != null)
            {
              // Each variable is edited in its own edit context, separate from the one used for
              // the test definition.
              using (new EditContext(variable))
              {
                variable[fieldId] = d.ID;
              }
            }
          }
        });
     
      return true;
    }
  }
}
