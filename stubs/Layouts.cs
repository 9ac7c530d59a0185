// Stand-in of the host platform (see README.md): layouts, written <r><d id="{device}"><r mvt="{variable}" pt="{test}"/></d></r>.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Layouts;

namespace Sitecore.Layouts
{
  public class LayoutDefinition
  {
    public List<DeviceDefinition> Devices { get; } = new List<DeviceDefinition>();

    /// <summary>Empty text gives no devices; XML whose root is not "r" (a delta, say) is no layout and throws.</summary>
    public static LayoutDefinition Parse(string xml)
    {
      var result = new LayoutDefinition();
      if (!string.IsNullOrEmpty(xml))
      {
        var root = XElement.Parse(xml);
        if (root.Name != "r")
        {
          throw new FormatException("Not a layout: " + root.Name);
        }

        result.Devices.AddRange(root.Elements("d").Select(d => new DeviceDefinition((string)d.Attribute("id"), d.Elements("r"))));
      }

      return result;
    }
  }

  public class DeviceDefinition
  {
    internal DeviceDefinition(string id, IEnumerable<XElement> renderings)
    {
      this.ID = id;
      this.Renderings = renderings.Select(r => new RenderingDefinition((string)r.Attribute("mvt"), (string)r.Attribute("pt"))).ToList();
    }

    public string ID { get; }

    public List<RenderingDefinition> Renderings { get; }
  }

  public class RenderingDefinition
  {
    internal RenderingDefinition(string multiVariateTest, string personalizationTest)
    {
      this.MultiVariateTest = multiVariateTest;
      this.PersonalizationTest = personalizationTest;
    }

    public string MultiVariateTest { get; }

    public string PersonalizationTest { get; }
  }
}

namespace Sitecore.Pipelines.HasPresentation
{
  public static class HasPresentationPipeline
  {
    /// <summary>True when the item's final layout names a device.</summary>
    public static bool Run(Item item) => LayoutDefinition.Parse(LayoutField.GetFieldValue(item.Fields[FieldIDs.FinalLayoutField])).Devices.Any();
  }
}
