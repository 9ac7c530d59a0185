// Stand-in of the host platform (see README.md): the content-testing module's items, search, services and test sets.
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Configuration;
using Sitecore.ContentTesting.Inspectors;
using Sitecore.ContentTesting.Model.Data;
using Sitecore.ContentTesting.Model.Data.Items;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.StringExtensions;

namespace Sitecore.ContentTesting.Model.Data.Items
{
  /// <summary>A test definition; its children are its variables, and their children the variables' values in order.</summary>
  public class TestDefinitionItem : CustomItem
  {
    public static readonly ID TemplateID = new ID("{179DCC55-286F-4E99-953C-B2F66B569777}");

    public TestDefinitionItem(Item item) : base(item)
    {
    }

    public IEnumerable<TestVariableItem> Variables => this.InnerItem.GetChildren().Select(i => new TestVariableItem(i)).ToList();

    public string Guess
    {
      get { return this[FieldIDs.Guess]; }
      set { this[FieldIDs.Guess] = value; }
    }

    public string Language
    {
      get { return this[FieldIDs.Language]; }
      set { this[FieldIDs.Language] = value; }
    }

    public ReferenceField Device => new ReferenceField(this.InnerItem.Fields[FieldIDs.Device]);

    /// <summary>The tested item, as a DataUri string.</summary>
    public string ContentItem => this[FieldIDs.ContentItem];

    public bool IsFinished => this[FieldIDs.IsFinished] == "1";

    public bool IsCancelled => this[FieldIDs.IsCancelled] == "1";

    public bool IsSuspended => this[FieldIDs.IsSuspended] == "1";

    /// <summary>Null when the content item does not parse.</summary>
    public DataUri ParseContentItem()
    {
      try
      {
        return new DataUri(this.ContentItem);
      }
      catch (FormatException)
      {
        return null;
      }
    }

    public static class FieldIDs
    {
      public static readonly ID Device = new ID("{B2683792-8B72-4DB3-A487-4CF2D0DF94E5}");
      public static readonly ID Guess = new ID("{ABBB012D-9FD8-47F7-B212-54422F9E9D76}");
      public static readonly ID ContentItem = new ID("{1C02DFFA-9A94-4D2C-AE27-4DD8C62EBA57}");
      public static readonly ID Language = new ID("{093FE7A2-D1A4-46CD-A170-30DF5B74681C}");
      public static readonly ID IsFinished = new ID("{05E8F5AE-0BC6-480E-AB83-6D4D104E82A3}");
      public static readonly ID IsCancelled = new ID("{D4837187-6F45-4D40-ABBB-DB29E4515418}");
      public static readonly ID IsSuspended = new ID("{A2CC5381-ED30-4452-B22E-0D36AB94DC51}");
    }
  }

  public class TestVariableItem : CustomItem
  {
    public TestVariableItem(Item item) : base(item)
    {
    }
  }

  public static class PageLevelTestVariableItem
  {
    public static readonly ID TemplateID = new ID("{BEF0A19D-6DC0-4E10-BF0B-01850A958B22}");

    public static class FieldIDs
    {
      public static readonly ID Device = new ID("{AA0809EF-E33C-4D16-94EF-A72ED9222FD2}");
    }
  }

  public static class ContentTestVariableItem
  {
    public static readonly ID TemplateID = new ID("{4A086751-316D-46FD-96B8-A1CF7A669D45}");

    public static class FieldIDs
    {
      public static readonly ID Device = new ID("{AED3F0CF-3508-4654-91AF-5A1AE635E173}");
    }
  }
}

namespace Sitecore.ContentTesting.ContentSearch
{
  /// <summary>No search server here: walks the master database for test definition items.</summary>
  public class TestingSearch
  {
    public IEnumerable<TestingSearchResult> GetAllTests()
    {
      var database = Factory.GetDatabase("master");
      // Unlike the module, which reads test definitions from a content search index, this stub
      // walks every item under the master root on each call. Each result also gets the database's
      // first language, because GetItem is called without one.
      return Walk(database.GetItem(database.Root.ID)).Where(i => i.TemplateID == TestDefinitionItem.TemplateID).Select(i => new TestingSearchResult(new ItemUri(i.ID, i.Language))).ToList();
    }

    private static IEnumerable<Item> Walk(Item item) => new[] { item }.Concat(item.GetChildren().SelectMany(Walk));
  }

  public class TestingSearchResult
  {
    internal TestingSearchResult(ItemUri uri)
    {
      this.Uri = uri;
    }

    public ItemUri Uri { get; }
  }
}

namespace Sitecore.ContentTesting.Diagnostics
{
  public static class Logger
  {
    public static void Info(string message) => StandInLog.Write("INFO", message);

    public static void Warn(string message) => StandInLog.Write("WARN", message);

    public static void Warn(string message, Exception exception, object owner) => StandInLog.Write("WARN", message + " (" + owner.GetType().Name + "): " + exception);
  }
}

namespace Sitecore.ContentTesting.Services
{
  public class TestConfiguration
  {
    public TestConfiguration(Item item, ID deviceId, TestDefinitionItem test)
    {
      this.Item = item;
      this.DeviceId = deviceId;
      this.Test = test;
    }

    internal Item Item { get; }

    internal ID DeviceId { get; }

    internal TestDefinitionItem Test { get; }
  }

  public class ListsService
  {
    /// <summary>Writes the entry to the log and says it was added.</summary>
    public bool AddHistoricalTestDataItem(TestConfiguration configuration)
    {
      StandInLog.Write("INFO", "Historical test data added: test {0}, item {1}, device {2}".FormatWith(configuration.Test.ID, configuration.Item.ID, configuration.DeviceId));
      return true;
    }
  }
}

namespace Sitecore.ContentTesting.Inspectors
{
  public class TestVariablesInspector
  {
    /// <summary>The field of a value item that names its data source, as a DataUri string.</summary>
    public static readonly ID DatasourceField = new ID("{36DCAD6E-1B94-421A-B7ED-B02F02F4ED62}");

    public IEnumerable<DataUri> GetContentTestDataSources(IEnumerable<TestVariableItem> variables) =>
      variables.SelectMany(v => v.InnerItem.GetChildren()).Select(value => value[DatasourceField]).Where(s => s != "").Select(s => new DataUri(s)).ToList();
  }

  public class TestValueInspector
  {
    /// <summary>True for a variable's first value.</summary>
    public bool IsOriginalTestValue(TestVariable variable, TestValue value) => variable.Values.FirstOrDefault()?.Id == value.Id;
  }
}

namespace Sitecore.ContentTesting
{
  public class ContentTestingFactory
  {
    public static ContentTestingFactory Instance { get; } = new ContentTestingFactory();

    public TestValueInspector TestValueInspector { get; } = new TestValueInspector();
  }
}

namespace Sitecore.ContentTesting.Model.Data
{
  public class TestSet
  {
    internal TestSet(List<TestVariable> variables)
    {
      this.Variables = variables;
    }

    public List<TestVariable> Variables { get; }
  }

  public class TestVariable
  {
    internal TestVariable(Guid id, List<TestValue> values)
    {
      this.Id = id;
      this.Values = values;
    }

    public Guid Id { get; }

    internal List<TestValue> Values { get; }
  }

  public class TestValue
  {
    internal TestValue(Guid id)
    {
      this.Id = id;
    }

    internal Guid Id { get; }
  }
}

namespace Sitecore.ContentTesting.Data
{
  public static class TestManager
  {
    /// <summary>The test set built from that test definition item in master, or null when absent.</summary>
    public static TestSet GetTestSet(Guid testId)
    {
      var item = Factory.GetDatabase("master").GetItem(new ID(testId.ToString()));
      return item == null ? null : new TestSet(new TestDefinitionItem(item).Variables.Select(v => new TestVariable(v.ID.Guid, v.InnerItem.GetChildren().Select(x => new TestValue(x.ID.Guid)).ToList())).ToList());
    }
  }
}

namespace Sitecore.ContentTesting.Models
{
  public class TestCombination
  {
    private readonly byte[] combination;

    private readonly TestSet testSet;

    /// <summary>Byte i is the index of the value chosen for variable i.</summary>
    public TestCombination(byte[] combination, TestSet testSet)
    {
      this.combination = combination;
      this.testSet = testSet;
    }

    /// <summary>Null when the variable, its byte or its value is missing.</summary>
    public TestValue GetValue(Guid variableId)
    {
      var index = this.testSet.Variables.FindIndex(v => v.Id == variableId);
      if (index < 0 || index >= this.combination.Length)
      {
        return null;
      }

      var values = this.testSet.Variables[index].Values;
      return this.combination[index] < values.Count ? values[this.combination[index]] : null;
    }
  }
}
