/*
 * Runs only the content-items phase over small item trees and checks the reporting statements it
 * sends, as logged. Each test builds its own Harness, runs the phase, and reads the statements
 * back. The first test expects exactly one statement, for a page with one language, one device and
 * a matching site. The second expects none for pages that break any of those conditions.
 */
using System.Linq;
using System.Xml.Linq;
using Sitecore.Data;
using Xunit;
using static Sitecore.ContentTesting.Upgrade.Tests.Harness;

namespace Sitecore.ContentTesting.Upgrade.Tests
{
  public class ContentItemsPhaseTests
  {
    private const PostUpgradeRunner.StepOptions Phase = PostUpgradeRunner.StepOptions.ContentItemsViewByLanguage;

    [Fact]
    public void SendsTheStatementForAnItemWithOneLanguageDeviceAndTheMostSpecificSite()
    {
      ID home = NewID(), page = NewID();
      // The 'inner' and 'shell' sites share a root. 'shell' uses the core database, and 'website'
      // has a shorter root, so the expected SiteName=inner is the master-database site with the
      // longest matching root.
      var sites = "<site name='inner' database='master' rootPath='/sitecore/content/home' startItem='/page'/>" + DefaultSites
        + "<site name='shell' database='core' rootPath='/sitecore/content/home' startItem='/page'/>";
      var harness = new Harness(new[] { Item(home, "home", null, Page(page, Layout(MobileDevice, NewID(), NewID()), "da")) }, new XElement[0], sites);

      harness.Run(Phase);

      // The home item has no final layout field, so the test expects it to be logged as skipped
      // rather than sent.
      Assert.Contains("Skipping item '" + home + "'. No presentation set on item.", harness.Log);
      Assert.EndsWith("; @ItemId=" + page + "; @LanguageName=da; @DeviceName=Mobile; @SiteName=inner", Assert.Single(harness.Statements));
    }

    [Fact]
    public void SkipsItemsWithSeveralLanguagesOrDevicesNoDeviceOrNoSiteAndCompletes()
    {
      var oneDevice = Layout(MobileDevice, NewID(), NewID());
      // The first child has a version only in da but its layout only in en. The second page has
      // two languages. The third has two devices. The top-level page lies outside the website
      // site's /home start item.
      var harness = new Harness(
        new[]
        {
          Item(NewID(), "home", null,
            Item(NewID(), "no device in its version", null, Field(FieldIDs.Created, "20260101T000000Z", "da"), Field(FieldIDs.FinalLayoutField, oneDevice, "en")),
            Page(NewID(), oneDevice, "en", "da"),
            Page(NewID(), oneDevice.Replace("<r>", "<r><d id='" + DefaultDevice + "'/>"), "en")),
          Page(NewID(), oneDevice, "en")
        },
        new XElement[0]);

      var messages = harness.Run(Phase);

      Assert.Empty(harness.Statements);
      // The phase still ends with its completion message when it skips every item.
      Assert.Equal("Content items upgrade complete", messages.Last());
    }

    /// <summary>An item with presentation: a version (its Created date) in each language and a shared final layout.</summary>
    private static XElement Page(ID id, string layout, params string[] languages) =>
      Item(id, "page", null, languages.Select(l => Field(FieldIDs.Created, "20260101T000000Z", l)), Field(FieldIDs.FinalLayoutField, layout));
  }
}
