/*
 * Copies page view totals for an item into a per-language fact table, but only when the item can
 * be tied to exactly one language, one device and one site. Process resolves these in order
 * through GetSingleItemLanguage, GetSingleItemDevice and GetSite, and stops with true as soon as
 * one of them is missing or ambiguous. ProcessItem then sends one SQL batch through the reporting
 * provider created in the constructor. That batch maps the names to codes and inserts daily sums
 * taken from Fact_PageViews.
 */
using System;
using System.Collections.Generic;
using Sitecore;
using Sitecore.Analytics.Reporting;
using Sitecore.Configuration;
using Sitecore.ContentTesting.Diagnostics;
using Sitecore.ContentTesting.Model.Data.Items;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Globalization;
using Sitecore.IO;
using Sitecore.Layouts;
using Sitecore.StringExtensions;
using Sitecore.Web;
using PageLevelTestVariableItem = Sitecore.ContentTesting.Model.Data.Items.PageLevelTestVariableItem;
using ReportDataQuery = Sitecore.Analytics.Reporting.ReportDataQuery;

namespace Sitecore.ContentTesting.Upgrade.ContentItem
{
  internal class PopulateViewByLanguage : IContentItemStep
  {
    /// <summary>
    /// Created once per instance from the "reporting/dataProvider" configuration entry. The
    /// constructor throws when that entry yields nothing or another type, so a built instance
    /// always has a provider.
    /// </summary>
    private readonly ReportDataProviderBase reportProvider;

    public PopulateViewByLanguage()
    {
      reportProvider = Factory.CreateObject("reporting/dataProvider", true) as ReportDataProviderBase;
      if (reportProvider == null)
      {
        throw new Exception("Cannot create reporting provider");
      }
    }

    /// <summary>
    /// Returns false only when the SQL batch throws. An item that cannot be mapped to a single
    /// language, device and site is logged and still reported as handled with true.
    /// </summary>
    public bool Process(IUpgradeHost host, Sitecore.Data.Items.Item item)
    {
      if (host != null)
      {
        host.LogMessage("Processing item '{0}' ({1}) to populate Fact_PageViewsByLanguage".FormatWith(item.Name, item.ID), true);
      }

      if (Context.Job != null)
        Context.Job.Status.Processed += 1;

      // The result is the item loaded in its only language, so the device and site lookups below
      // read that version's layout and path.
      var version = this.GetSingleItemLanguage(host, item);
      if (version == null)
      {
        return true;
      }

      var device = this.GetSingleItemDevice(host, version);
      if (device == null)
      {
        return true;
      }

      var siteInfo = this.GetSite(host, version);
      if (siteInfo == null)
      {
        return true;
      }

      return this.ProcessItem(host, item.ID, version.Language, device.Name, siteInfo.Name);
    }

    /// <summary>
    /// A language counts only if the item's version in it has a Created field value. Example: if
    /// only the "en" version has Created, the "en" item is returned. If "en" and "da" both have it,
    /// the second hit logs a message and returns null. If none has it, null is returned without a
    /// log message.
    /// </summary>
    private Sitecore.Data.Items.Item GetSingleItemLanguage(IUpgradeHost host, Sitecore.Data.Items.Item item)
    {
      Sitecore.Data.Items.Item itemVersion = null;
      foreach (Language language in item.Languages)
      {
        var languageVersion = item.Database.GetItem(item.ID, language);
        if (!string.IsNullOrEmpty(languageVersion[FieldIDs.Created]))
        {
          if (itemVersion != null)
          {
            if (host != null)
            {
              host.LogMessage("Item has more than 1 language. Cannot popluate table for this item.", true);
            }

            return null;
          }

          itemVersion = languageVersion;
        }
      }

      return itemVersion;
    }

    private Sitecore.Data.Items.DeviceItem GetSingleItemDevice(IUpgradeHost host, Sitecore.Data.Items.Item item)
    {
      // The final layout is parsed to get its device list; zero devices or more than one skip the
      // item.
      string xml = LayoutField.GetFieldValue(item.Fields[FieldIDs.FinalLayoutField]);
      LayoutDefinition def = LayoutDefinition.Parse(xml);
      if (def.Devices.Count != 1)
      {
        if (host != null)
        {
          host.LogMessage((def.Devices.Count == 0 ? "Item has no device." : "Item has more than 1 device.") + " Cannot populate table for this item.", true);
        }

        return null;
      }

      string deviceId = def.Devices[0].ID;
      // The ID is looked up among the database's device resources, which can give null; Process
      // then skips the item.
      return item.Database.Resources.Devices[deviceId];
    }

    private SiteInfo GetSite(IUpgradeHost host, Sitecore.Data.Items.Item item)
    {
      SiteInfo targetSite = null;
      string targetStartPath = string.Empty;
      // Paths are lower-cased on both sides so the match ignores case; the item must be the start
      // item or lie below it.
      string path = item.Paths.FullPath.ToLower();
      List<SiteInfo> siteInfoList = Factory.GetSiteInfoList();
      foreach (var site in siteInfoList)
      {
        // Sites bound to the core database are never candidates.
        if (site.Database == "core")
        {
          continue;
        }

        // The longest matching start path wins, so the most specific site is chosen. Example: for
        // "/sitecore/content/home/news", the start paths "/sitecore/content" and
        // "/sitecore/content/home" both match, and the longer second one is kept. Because the test
        // is >=, a later site with an equal-length start path replaces an earlier one.
        string startPath = FileUtil.MakePath(site.RootPath, site.ContentStartItem).ToLower();
        // Appending "/" on both sides matches the start item itself while keeping "/home" from
        // matching "/homepage".
        if ((path + "/").StartsWith(startPath.TrimEnd('/') + "/"))
        {
          if (startPath.Length >= targetStartPath.Length)
          {
            targetStartPath = startPath;
            targetSite = site;
          }
        }
      }

      return targetSite;
    }

    private bool ProcessItem(IUpgradeHost host, ID itemId, Language language, string deviceName, string siteName)
    {
      // The names are turned into ids inside SQL, and a name with no matching row leaves its
      // variable null. The IF NOT EXISTS guard means a rerun inserts nothing once a row exists for
      // this site, item, language and device. The inserted rows group page views by the calendar
      // day of Date.
      ReportDataQuery query = new ReportDataQuery(@"
DECLARE
  @LanguageCode int = null,
  @DeviceCode int = null,
  @SiteCode int = null
  
SELECT @LanguageCode = LanguageId
  FROM [Languages]
  WHERE Name = @LanguageName

SELECT @DeviceCode = DeviceNameId
  FROM [DeviceNames]
  WHERE DeviceName = @DeviceName
  
SELECT @SiteCode = SiteNameId
  FROM [SiteNames]
  WHERE SiteName = @SiteName

IF NOT EXISTS(
  SELECT *
  FROM
    [Fact_PageViewsByLanguage]
  WHERE
    [SiteNameId] = @SiteCode AND
    [ItemId] = @ItemId AND
    [LanguageId] = @LanguageCode AND
    [DeviceNameId] = @DeviceCode
)
BEGIN

INSERT INTO Fact_PageViewsByLanguage (
  [Date],
  [SiteNameId],
  [ItemId],
  [LanguageId],
  [DeviceNameId],
  [Views],
  [Visits],
  [Duration],
  [Value]
  )
  SELECT
    CONVERT(date, [Date]) as DateByDay,
    @SiteCode,
    @ItemId,
    @LanguageCode,
    @DeviceCode,
    SUM([Views]) as Views,
    SUM([Visits]) as Visits,
    SUM([Duration]) as Duration,
    SUM([Value]) as Value
  FROM
    [Fact_PageViews]
  WHERE
    ItemId = @ItemId
  GROUP BY
    CONVERT(date, [Date])

END
", new Dictionary<string, object>
{
  {"@ItemId", itemId },
  {"@LanguageName", language.Name },
  {"@DeviceName", deviceName },
  {"@SiteName", siteName },
}
);

      try
      {
        // The returned data is not used; the call is made only to execute the batch, with caching
        // turned off.
        reportProvider.GetData("reporting", query, CachingPolicy.WithCacheDisabled);
      }
      catch (Exception ex)
      {
        if (host != null)
        {
          host.LogError("Error executing SQL during Fact_PageViewsByLanguage population. Check log for full details.");
        }
        
        // The host gets a short message while the full exception goes to the log, and returning
        // false marks this item as failed.
        Logger.Warn("Error executing SQL during upgrade and Fact_PageViewsByLanguage population", ex, this);

        return false;
      }

      return true;
    }
  }
}
