/*
 * Logging contract that upgrade steps use to report progress, errors and section headings.
 */
namespace Sitecore.ContentTesting.Upgrade
{
    internal interface IUpgradeHost
    {
        void LogMessage(string message, bool logOnly = true);
        void LogError(string message);
        void LogSection(string message);
    }
}
