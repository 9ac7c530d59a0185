/*
 * Contract for a per-item upgrade step; the runner treats false as failure.
 */
using Sitecore.Data.Items;

namespace Sitecore.ContentTesting.Upgrade.ContentItem
{
    internal interface IContentItemStep
    {
        bool Process(IUpgradeHost host, Item item);
    }
}
