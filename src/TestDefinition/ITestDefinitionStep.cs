/*
 * Contract for a per-test-definition upgrade step; false from Process marks failure.
 */
using Sitecore.ContentTesting.Model.Data.Items;

namespace Sitecore.ContentTesting.Upgrade.TestDefinition
{
    internal interface ITestDefinitionStep
    {
        bool Process(IUpgradeHost host, TestDefinitionItem test);
    }
}
