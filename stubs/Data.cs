// Stand-in of the host platform (see README.md): ids, item databases kept in XML items files, and fields.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.StringExtensions;
using Sitecore.Xml.Patch;

namespace Sitecore.Data
{
  [Serializable]
  public class ID
  {
    /// <summary>Throws when the text is not a GUID.</summary>
    public ID(string value)
    {
      this.Guid = Guid.Parse(value);
    }

    internal Guid Guid { get; }

    public static bool operator ==(ID a, ID b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);

    public static bool operator !=(ID a, ID b) => !(a == b);

    public override bool Equals(object obj) => (obj as ID)?.Guid == this.Guid;

    public override int GetHashCode() => this.Guid.GetHashCode();

    public override string ToString() => this.Guid.ToString("B").ToUpperInvariant();
  }

  /// <summary>An item id and language, written "{id}|language"; the stand-in keeps one version a language.</summary>
  public class DataUri
  {
    internal DataUri(ID itemID, Language language)
    {
      this.ItemID = itemID;
      this.Language = language;
    }

    public DataUri(string value)
    {
      var parts = value.Split('|');
      this.ItemID = new ID(parts[0]);
      this.Language = parts.Length > 1 ? new Language(parts[1]) : null;
    }

    internal ID ItemID { get; }

    internal Language Language { get; }
  }

  public class ItemUri
  {
    private readonly DataUri uri;

    internal ItemUri(ID itemID, Language language)
    {
      this.uri = new DataUri(itemID, language);
    }

    public DataUri ToDataUri() => this.uri;
  }

  /// <summary>
  /// An item database read from its items file and saved back to it after each edit. The file is
  /// &lt;items languages="en,da"&gt; holding one root &lt;item id name template&gt;, whose &lt;field id language&gt;
  /// elements hold its values (shared where no language is given) and whose &lt;item&gt; elements its children.
  /// </summary>
  public class Database
  {
    private readonly string file;

    private readonly Dictionary<ID, ItemData> index = new Dictionary<ID, ItemData>();

    internal Database(string name, string file)
    {
      this.Name = name;
      this.file = file;
      var document = XElement.Load(file);
      this.Languages = ((string)document.Attribute("languages") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => new Language(n.Trim())).ToArray();
      this.Root = this.Read(document.Element("item"), null);
    }

    public string Name { get; }

    public DatabaseResources Resources => new DatabaseResources(this);

    internal Language[] Languages { get; }

    internal ItemData Root { get; }

    public Item GetItem(ID itemID) => this.GetItem(itemID, this.Languages.FirstOrDefault());

    /// <summary>An item asked in a language it has no version in still comes back, with that language's fields empty.</summary>
    public Item GetItem(ID itemID, Language language)
    {
      ItemData data;
      return itemID != null && this.index.TryGetValue(itemID, out data) ? new Item(data, this, language) : null;
    }

    public Item GetItem(DataUri uri) => this.GetItem(uri.ItemID, uri.Language ?? this.Languages.FirstOrDefault());

    internal void Save()
    {
      lock (this)
      {
        new XElement("items", new XAttribute("languages", string.Join(",", this.Languages.Select(l => l.Name))), Write(this.Root)).Save(this.file);
      }
    }

    private static XElement Write(ItemData data) => new XElement(
      "item",
      new XAttribute("id", data.ID),
      new XAttribute("name", data.Name),
      data.TemplateID == null ? null : new XAttribute("template", data.TemplateID),
      data.Fields.SelectMany(language => language.Value.Select(f => new XElement("field", new XAttribute("id", f.Key), language.Key == "" ? null : new XAttribute("language", language.Key), f.Value))),
      data.Children.Select(Write));

    private ItemData Read(XElement node, ItemData parent)
    {
      var template = (string)node.Attribute("template");
      var data = new ItemData(new ID((string)node.Attribute("id")), (string)node.Attribute("name"), template == null ? null : new ID(template), parent);
      foreach (var field in node.Elements("field"))
      {
        data.FieldsOf((string)field.Attribute("language") ?? "")[new ID((string)field.Attribute("id"))] = field.Value;
      }

      this.index[data.ID] = data;
      data.Children.AddRange(node.Elements("item").Select(child => this.Read(child, data)));
      return data;
    }
  }

  public class DatabaseResources
  {
    internal DatabaseResources(Database database)
    {
      this.Devices = new DeviceRecords(database);
    }

    public DeviceRecords Devices { get; }
  }

  public class DeviceRecords
  {
    private readonly Database database;

    internal DeviceRecords(Database database)
    {
      this.database = database;
    }

    /// <summary>The device item of that id, or null.</summary>
    public DeviceItem this[string id]
    {
      get
      {
        var item = this.database.GetItem(new ID(id));
        return item == null ? null : new DeviceItem(item);
      }
    }
  }

  /// <summary>What the stand-in holds of one item: its place, and its field values by language ("" for shared).</summary>
  internal class ItemData
  {
    public ItemData(ID id, string name, ID templateID, ItemData parent)
    {
      this.ID = id;
      this.Name = name;
      this.TemplateID = templateID;
      this.Parent = parent;
    }

    public ID ID { get; }

    public string Name { get; }

    public ID TemplateID { get; }

    public ItemData Parent { get; }

    public List<ItemData> Children { get; } = new List<ItemData>();

    public Dictionary<string, Dictionary<ID, string>> Fields { get; } = new Dictionary<string, Dictionary<ID, string>>();

    public int Editing { get; set; }

    public Dictionary<ID, string> FieldsOf(string language)
    {
      Dictionary<ID, string> fields;
      if (!this.Fields.TryGetValue(language, out fields))
      {
        this.Fields[language] = fields = new Dictionary<ID, string>();
      }

      return fields;
    }
  }
}

namespace Sitecore.Data.Items
{
  public class Item
  {
    internal Item(ItemData data, Database database, Language language)
    {
      this.Data = data;
      this.Database = database;
      this.Language = language;
    }

    public ID ID => this.Data.ID;

    public string Name => this.Data.Name;

    public ID TemplateID => this.Data.TemplateID;

    public Database Database { get; }

    public Language Language { get; }

    /// <summary>The database's languages.</summary>
    public Language[] Languages => this.Database.Languages;

    public FieldCollection Fields => new FieldCollection(this);

    public ItemPath Paths => new ItemPath(this.Data);

    public ItemAxes Axes => new ItemAxes(this);

    internal ItemData Data { get; }

    /// <summary>
    /// A read takes the item's language first, then the shared value, else empty. A write goes where
    /// the value stands (a new one is shared), and only inside an EditContext.
    /// </summary>
    public string this[ID fieldID]
    {
      get
      {
        string value;
        return this.Data.FieldsOf(this.Language.Name).TryGetValue(fieldID, out value) || this.Data.FieldsOf("").TryGetValue(fieldID, out value) ? value : "";
      }

      set
      {
        if (this.Data.Editing == 0)
        {
          throw new InvalidOperationException("Item '{0}' is not in editing mode.".FormatWith(this.ID));
        }

        var fields = this.Data.FieldsOf(this.Language.Name);
        (fields.ContainsKey(fieldID) ? fields : this.Data.FieldsOf(""))[fieldID] = value;
      }
    }

    public List<Item> GetChildren() => this.Data.Children.Select(c => new Item(c, this.Database, this.Language)).ToList();
  }

  public class FieldCollection
  {
    private readonly Item item;

    internal FieldCollection(Item item)
    {
      this.item = item;
    }

    public Fields.Field this[ID fieldID] => new Fields.Field(this.item, fieldID);
  }

  public class ItemPath
  {
    private readonly ItemData data;

    internal ItemPath(ItemData data)
    {
      this.data = data;
    }

    public string FullPath => (this.data.Parent == null ? "" : new ItemPath(this.data.Parent).FullPath) + "/" + this.data.Name;
  }

  public class ItemAxes
  {
    private readonly Item item;

    internal ItemAxes(Item item)
    {
      this.item = item;
    }

    public Item GetChild(string name) => this.item.GetChildren().FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool IsDescendantOf(Item ancestor)
    {
      for (var parent = this.item.Data.Parent; parent != null; parent = parent.Parent)
      {
        if (parent.ID == ancestor.ID)
        {
          return true;
        }
      }

      return false;
    }
  }

  /// <summary>Base of the module's item wrappers.</summary>
  public class CustomItem
  {
    public CustomItem(Item innerItem)
    {
      this.InnerItem = innerItem;
    }

    public Item InnerItem { get; }

    public ID ID => this.InnerItem.ID;

    public Database Database => this.InnerItem.Database;

    public string this[ID fieldID]
    {
      get { return this.InnerItem[fieldID]; }
      set { this.InnerItem[fieldID] = value; }
    }

    public static implicit operator Item(CustomItem item) => item?.InnerItem;
  }

  public class DeviceItem : CustomItem
  {
    internal DeviceItem(Item item) : base(item)
    {
    }

    public string Name => this.InnerItem.Name;
  }

  /// <summary>Field writes happen inside it; its end saves the database to its file.</summary>
  public class EditContext : IDisposable
  {
    private readonly Item item;

    public EditContext(Item item)
    {
      this.item = item;
      item.Data.Editing++;
    }

    public void Dispose()
    {
      this.item.Data.Editing--;
      this.item.Database.Save();
    }
  }
}

namespace Sitecore.Data.Fields
{
  public class Field
  {
    private readonly Item item;

    private readonly ID id;

    internal Field(Item item, ID id)
    {
      this.item = item;
      this.id = id;
    }

    /// <summary>Empty when unset.</summary>
    public string Value => this.item[this.id];
  }

  public class ReferenceField
  {
    private readonly Field field;

    internal ReferenceField(Field field)
    {
      this.field = field;
    }

    /// <summary>The id that the field holds, or null when it is empty.</summary>
    public ID TargetID => this.field.Value == "" ? null : new ID(this.field.Value);
  }

  public static class LayoutField
  {
    /// <summary>The layout XML of the field; a delta is applied over an empty layout.</summary>
    public static string GetFieldValue(Field field) => XmlPatchUtils.IsXmlPatch(field.Value) ? XmlDeltas.ApplyDelta("<r/>", field.Value) : field.Value;
  }

  /// <summary>
  /// A layout delta is a "delta" element holding devices ("d"): each replaces the base layout's device
  /// of the same id, or is added.
  /// </summary>
  public static class XmlDeltas
  {
    public static string ApplyDelta(string baseValue, string delta)
    {
      var result = XElement.Parse(baseValue);
      foreach (var device in XElement.Parse(delta).Elements("d"))
      {
        result.Elements("d").Where(d => (string)d.Attribute("id") == (string)device.Attribute("id")).Remove();
        result.Add(device);
      }

      return result.ToString(SaveOptions.DisableFormatting);
    }
  }
}

namespace Sitecore.Xml.Patch
{
  public static class XmlPatchUtils
  {
    /// <summary>True for a layout delta: XML whose root is a "delta" element.</summary>
    public static bool IsXmlPatch(string value) => value != null && value.TrimStart().StartsWith("<delta");
  }
}
