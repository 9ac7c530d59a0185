// Stand-in of the host platform (see README.md): the analytics reporting database. There is no SQL
// Server here: the provider logs each statement and answers a SELECT from its tables file.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Sitecore.Configuration;

namespace Sitecore.Analytics.Reporting
{
  public class ReportDataQuery
  {
    public ReportDataQuery(string query, Dictionary<string, object> parameters)
    {
      this.Query = query;
      this.Parameters = parameters;
    }

    internal string Query { get; }

    internal Dictionary<string, object> Parameters { get; }
  }

  public class CachingPolicy
  {
    public static CachingPolicy WithCacheDisabled { get; } = new CachingPolicy();
  }

  public class ReportDataResponse
  {
    private readonly DataTable table;

    internal ReportDataResponse(DataTable table)
    {
      this.table = table;
    }

    public DataTable GetDataTable() => this.table;
  }

  public abstract class ReportDataProviderBase
  {
    public abstract ReportDataResponse GetData(string dataSource, ReportDataQuery query, CachingPolicy cachingPolicy);
  }

  /// <summary>
  /// Writes each statement's first words and its parameters to the log. A SELECT gets the rows of
  /// the table that its FROM names, from the tables file: a "table" element with "columns"
  /// ("Name:type", types date, guid, bytes as hex, int, else text) and "row" elements whose
  /// attributes are the values. Other statements get an empty table.
  /// </summary>
  public class TablesFileReportDataProvider : ReportDataProviderBase
  {
    /// <summary>The tables file, relative to the settings file.</summary>
    public string Tables { get; set; }

    public override ReportDataResponse GetData(string dataSource, ReportDataQuery query, CachingPolicy cachingPolicy)
    {
      var words = Regex.Split(query.Query.Trim(), @"\s+");
      StandInLog.Write("INFO", "Reporting: " + string.Join(" ", words.Take(6)) + string.Concat(query.Parameters.Select(p => "; " + p.Key + "=" + Format(p.Value))));
      var result = new DataTable();
      if (!words[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase))
      {
        return new ReportDataResponse(result);
      }

      var name = Regex.Match(query.Query, @"\bFROM\s+(\S+)", RegexOptions.IgnoreCase).Groups[1].Value.Split('.').Last().Trim('[', ']');
      var table = XElement.Load(Factory.MapPath(this.Tables)).Elements("table").FirstOrDefault(t => (string)t.Attribute("name") == name);
      if (table == null)
      {
        throw new InvalidOperationException("Invalid object name '" + name + "'.");
      }

      foreach (var column in ((string)table.Attribute("columns")).Split(' '))
      {
        var parts = column.Split(':');
        result.Columns.Add(parts[0], parts[1] == "date" ? typeof(DateTime) : parts[1] == "guid" ? typeof(Guid) : parts[1] == "bytes" ? typeof(byte[]) : parts[1] == "int" ? typeof(int) : typeof(string));
      }

      foreach (var row in table.Elements("row"))
      {
        result.Rows.Add(result.Columns.Cast<DataColumn>().Select(c => Parse(c.DataType, (string)row.Attribute(c.ColumnName))).ToArray());
      }

      return new ReportDataResponse(result);
    }

    private static object Parse(Type type, string value)
    {
      if (value == null)
      {
        return DBNull.Value;
      }

      if (type == typeof(byte[]))
      {
        return Enumerable.Range(0, value.Length / 2).Select(i => Convert.ToByte(value.Substring(i * 2, 2), 16)).ToArray();
      }

      return type == typeof(Guid) ? Guid.Parse(value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    private static string Format(object value)
    {
      var bytes = value as byte[];
      return bytes != null ? "0x" + BitConverter.ToString(bytes).Replace("-", "") : value is DateTime ? ((DateTime)value).ToString("s") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
  }
}
