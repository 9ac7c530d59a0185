// Stand-in of the host platform (see README.md): context, settings, sites, log and small helpers.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Jobs;
using Sitecore.Sites;
using Sitecore.StringExtensions;
using Sitecore.Web;

namespace Sitecore
{
  public static class Context
  {
    [ThreadStatic]
    private static Job job;

    /// <summary>The job running on this thread, else null.</summary>
    public static Job Job
    {
      get { return job; }
      internal set { job = value; }
    }

    /// <summary>The site that serves requests: the first one in the settings.</summary>
    public static SiteContext Site => new SiteContext(Factory.GetSiteInfoList().First());
  }

  public static class FieldIDs
  {
    public static readonly ID Created = new ID("{A461C4A7-AFC5-4847-9D16-FCD726CCC716}");
    public static readonly ID FinalLayoutField = new ID("{5FC8FCA1-F936-4D55-A8ED-FDF742A3D5E8}");
  }

  public static class ItemIDs
  {
    public static readonly ID ContentRoot = new ID("{6FF70C3F-F0FA-4C8C-844E-D5DD88110C41}");

    public static class Analytics
    {
      public static class MarketingCenter
      {
        public static readonly ID TestLaboratory = new ID("{31F1CB9F-D24E-4EA5-A78E-73DDBF6441AF}");
      }
    }
  }

  /// <summary>The stand-in's own log: every line goes to the file that the settings name.</summary>
  internal static class StandInLog
  {
    public static void Write(string level, string text)
    {
      lock (typeof(StandInLog))
      {
        File.AppendAllText(Factory.MapPath((string)Factory.Settings.Element("log").Attribute("file")), "{0:HH:mm:ss} {1} {2}\n".FormatWith(DateTime.Now, level, text));
      }
    }
  }
}

namespace Sitecore.Configuration
{
  public static class Factory
  {
    private static readonly Dictionary<string, Database> Databases = new Dictionary<string, Database>();

    private static string settingsPath;

    private static XElement settings;

    /// <summary>
    /// The stand-in's settings file: by default the one that the app setting "HostStandIn.Settings"
    /// names, relative to the application folder.
    /// </summary>
    public static string SettingsPath
    {
      get { return settingsPath ?? (settingsPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["HostStandIn.Settings"]))); }
      set { settingsPath = value; settings = null; }
    }

    internal static XElement Settings => settings ?? (settings = XElement.Load(SettingsPath));

    /// <summary>A path of the settings, relative to the settings file's folder.</summary>
    internal static string MapPath(string path) => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SettingsPath), path));

    /// <summary>The database of that name, kept as one instance per items file; null when unknown.</summary>
    public static Database GetDatabase(string name)
    {
      var node = Settings.Element("databases").Elements("database").FirstOrDefault(d => (string)d.Attribute("name") == name);
      if (node == null)
      {
        return null;
      }

      var file = MapPath((string)node.Attribute("items"));
      lock (Databases)
      {
        Database database;
        if (!Databases.TryGetValue(file, out database))
        {
          Databases[file] = database = new Database(name, file);
        }

        return database;
      }
    }

    public static List<SiteInfo> GetSiteInfoList() => Settings.Element("sites").Elements("site").Select(s => new SiteInfo(s)).ToList();

    /// <summary>
    /// Creates the type that the settings node at this path names, and sets its properties from the
    /// node's other attributes.
    /// </summary>
    public static object CreateObject(string configPath, bool assert)
    {
      var node = configPath.Split('/').Aggregate(Settings, (parent, name) => parent?.Element(name));
      if (node == null)
      {
        if (assert)
        {
          throw new InvalidOperationException("Could not find configuration node: " + configPath);
        }

        return null;
      }

      var result = Activator.CreateInstance(Type.GetType((string)node.Attribute("type"), true));
      foreach (var attribute in node.Attributes().Where(a => a.Name != "type"))
      {
        result.GetType().GetProperty(attribute.Name.LocalName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase).SetValue(result, attribute.Value);
      }

      return result;
    }
  }
}

namespace Sitecore.Xdb.Configuration
{
  public static class XdbSettings
  {
    public static bool Enabled => (bool)Factory.Settings.Element("xdb").Attribute("enabled");

    public static class Tracking
    {
      public static bool Enabled => (bool)Factory.Settings.Element("xdb").Attribute("tracking");
    }
  }
}

namespace Sitecore.Web
{
  public class SiteInfo
  {
    internal SiteInfo(XElement node)
    {
      this.Name = (string)node.Attribute("name");
      this.Database = (string)node.Attribute("database");
      this.RootPath = (string)node.Attribute("rootPath");
      this.ContentStartItem = (string)node.Attribute("startItem");
    }

    public string Name { get; }

    public string Database { get; }

    public string RootPath { get; }

    public string ContentStartItem { get; }
  }
}

namespace Sitecore.Sites
{
  public class SiteContext
  {
    internal SiteContext(SiteInfo info)
    {
      this.Name = info.Name;
    }

    public string Name { get; }
  }
}

namespace Sitecore.Globalization
{
  public class Language
  {
    internal Language(string name)
    {
      this.Name = name;
    }

    public string Name { get; }
  }

  public static class Translate
  {
    /// <summary>No dictionary here: the text itself.</summary>
    public static string Text(string text) => text;
  }
}

namespace Sitecore.IO
{
  public static class FileUtil
  {
    public static string MakePath(string part1, string part2) => (part1 ?? "").TrimEnd('/') + "/" + (part2 ?? "").TrimStart('/');
  }
}

namespace Sitecore.StringExtensions
{
  public static class StringExtensions
  {
    public static string FormatWith(this string format, params object[] args) => string.Format(format, args);
  }
}

namespace Sitecore.Diagnostics
{
  public static class Assert
  {
    public static void ArgumentNotNull(object argument, string argumentName)
    {
      if (argument == null)
      {
        throw new ArgumentNullException(argumentName);
      }
    }
  }
}
