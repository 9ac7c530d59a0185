/*
 * Contract for a reporting database upgrade step; false from Process marks failure.
 */
namespace Sitecore.ContentTesting.Upgrade.Reporting
{
    internal interface IReportingDbStep
    {
        bool Process(IUpgradeHost host);
    }
}
