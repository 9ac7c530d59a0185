/*
 * Scans every rendering of every device in a layout for references to a given test, calls the
 * callback for each match, and returns whether anything matched.
 */
using System;
using System.Linq;
using Sitecore.ContentTesting.Model.Data.Items;
using Sitecore.Data;
using Sitecore.Layouts;

namespace Sitecore.ContentTesting.Upgrade
{
  internal static class TestChecker
  {
    public static bool CheckLayoutForTests(string layoutXml, TestDefinitionItem test, Action<DeviceDefinition, RenderingDefinition> callback)
    {
      ID[] testIds = test.Variables.Select(x => x.ID).ToArray();

      LayoutDefinition ld = LayoutDefinition.Parse(layoutXml);
      bool found = false;
      foreach (DeviceDefinition d in ld.Devices)
      {
        foreach (RenderingDefinition r in d.Renderings)
        {
          ID mvt = string.IsNullOrEmpty(r.MultiVariateTest) ? null : new ID(r.MultiVariateTest);
          ID pt = string.IsNullOrEmpty(r.PersonalizationTest) ? null : new ID(r.PersonalizationTest);

          if (mvt == null && pt == null)
          {
            continue;
          }

          // A rendering matches when its multivariate test, if set, is one of the test's variable
          // IDs and its personalization test, if set, is the test itself. Renderings with neither
          // set were skipped above. Example: a rendering whose multivariate test is a variable of
          // this test and whose personalization test is empty matches.
          if ((mvt == null || testIds.Contains(mvt)) && (pt == null || pt == test.ID))
          {
            callback(d, r);
            found = true;
          }
        }
      }

      return found;
    }
  }
}
