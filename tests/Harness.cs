/*
 * Builds the items, tables and settings files that the host reads, in a fresh temporary folder,
 * and points Factory.SettingsPath at them. It then runs PostUpgradeRunner as a job and polls until
 * the job is done. Tests read the results back through Log, Statements and Get. These read the log
 * file and the master database that the settings name. Factory.SettingsPath is static, so every
 * later call reads the files of the newest Harness. The static Item, Field, Test and Layout
 * helpers build the XML that the constructor nests under fixed content, Test Lab and devices
 * items.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Sitecore.Configuration;
using Sitecore.ContentTesting.Model.Data.Items;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Jobs;
using Xunit;

namespace Sitecore.ContentTesting.Upgrade.Tests
{
  /// <summary>
  /// Writes a settings, items and tables file for the host stand-in into a new folder, points the
  /// stand-in at it and runs the upgrade as a stand-in job.
  /// </summary>
  internal class Harness
  {
    /// <summary>
    /// These IDs are created once per process. Every Harness writes devices named Default and
    /// Mobile with them, which is why statements show DeviceName=Mobile.
    /// </summary>
    public static readonly ID DefaultDevice = NewID();

    public static readonly ID MobileDevice = NewID();

    public const string DefaultSites = "<site name='website' database='master' rootPath='/sitecore/content' startItem='/home'/>";

    /// <summary>
    /// A new GUID per Harness keeps each test's files apart.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "upgrade-tests", Guid.NewGuid().ToString());

    public Harness(XElement[] content, XElement[] tests, string sites = DefaultSites, string tables = "", bool xdb = true)
    {
      Directory.CreateDirectory(this.folder);
      // The languages attribute lists en and da, the only languages the tests use.
      new XElement(
        "items",
        new XAttribute("languages", "en,da"),
        Item(NewID(), "sitecore", null,
          Item(ItemIDs.ContentRoot, "content", null, content),
          Item(ItemIDs.Analytics.MarketingCenter.TestLaboratory, "Test Lab", null, tests),
          Item(NewID(), "devices", null, Item(DefaultDevice, "Default", null), Item(MobileDevice, "Mobile", null)))).Save(Path.Combine(this.folder, "items.xml"));
      File.WriteAllText(Path.Combine(this.folder, "tables.xml"), "<tables>" + tables + "</tables>");
      // The xdb flag is lowercased to 'true' or 'false'. The reporting provider reads tables.xml
      // relative to this settings file, and the log goes to host.log in the same folder.
      File.WriteAllText(this.SettingsPath, "<settings><databases><database name='master' items='items.xml'/></databases><sites>" + sites + "</sites><xdb enabled='" + xdb.ToString().ToLowerInvariant() + "' tracking='true'/><log file='host.log'/>"
        + "<reporting><dataProvider type='Sitecore.Analytics.Reporting.TablesFileReportDataProvider, HostStandIn' tables='tables.xml'/></reporting></settings>");
      Factory.SettingsPath = this.SettingsPath;
    }

    public string SettingsPath => Path.Combine(this.folder, "settings.xml");

    /// <summary>
    /// Returns an empty string until something writes host.log, so tests can assert on it even when
    /// nothing was logged.
    /// </summary>
    public string Log => File.Exists(Path.Combine(this.folder, "host.log")) ? File.ReadAllText(Path.Combine(this.folder, "host.log")) : "";

    /// <summary>The statements that reached the stand-in reporting provider, as logged.</summary>
    public string[] Statements => this.Log.Split('\n').Where(l => l.Contains(" Reporting: ") && !l.Contains("Reporting: SELECT")).ToArray();

    public static ID NewID() => new ID(Guid.NewGuid().ToString());

    /// <summary>
    /// A null template leaves the attribute out, because XElement ignores null content.
    /// </summary>
    public static XElement Item(ID id, string name, ID template, params object[] content) =>
      new XElement("item", new XAttribute("id", id), new XAttribute("name", name), template == null ? null : new XAttribute("template", template), content);

    public static XElement Field(ID id, string value, string language = null) =>
      new XElement("field", new XAttribute("id", id), language == null ? null : new XAttribute("language", language), value);

    /// <summary>
    /// The content item value is stored as given, such as "id|en" or an unparsable string. Extra
    /// content becomes child fields or items.
    /// </summary>
    public static XElement Test(ID id, string contentItem, params object[] content) =>
      Item(id, "test " + id, TestDefinitionItem.TemplateID, Field(TestDefinitionItem.FieldIDs.ContentItem, contentItem), content);

    /// <summary>A final layout with one rendering on that device, whose test ids are these.</summary>
    public static string Layout(ID device, ID variable, ID test, string root = "r") =>
      "<" + root + "><d id='" + device + "'><r mvt='" + variable + "' pt='" + test + "'/></d></" + root + ">";

    public Item Get(ID id) => Factory.GetDatabase("master").GetItem(id);

    /// <summary>Runs PostUpgradeRunner.Run(steps) as a stand-in job and returns the job's messages.</summary>
    public string[] Run(PostUpgradeRunner.StepOptions steps)
    {
      // Run is invoked by name with the step flags as its only argument.
      var job = JobManager.Start(new JobOptions("test", "upgrade", "website", new PostUpgradeRunner(), "Run", new object[] { steps }));
      // Polls every 20 ms and fails after 1500 polls, about 30 seconds.
      for (var i = 0; !job.IsDone; i++)
      {
        Assert.True(i < 1500, "The job did not end in time.");
        Thread.Sleep(20);
      }

      // Copies the messages under the list's own lock, so a writer holding that lock cannot change
      // the list mid-copy.
      lock (job.Status.Messages)
      {
        return job.Status.Messages.ToArray();
      }
    }
  }
}
