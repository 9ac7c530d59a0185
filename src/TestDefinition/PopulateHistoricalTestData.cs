/*
 * Adds historical test data for finished test definitions: it resolves the test's host content
 * item, builds a TestConfiguration for the test's device and hands it to ListsService.
 */
using Sitecore.ContentTesting.Model.Data.Items;
using Sitecore.ContentTesting.Services;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.StringExtensions;

namespace Sitecore.ContentTesting.Upgrade.TestDefinition
{
    internal class PopulateHistoricalTestData : ITestDefinitionStep
    {
        public bool Process(IUpgradeHost host, TestDefinitionItem test)
        {
            if (test == null)
            {
                return true;
            }

            // The job's processed count goes up for every non-null test, including the ones
            // skipped below.
            var job = Sitecore.Context.Job;
            if (job != null)
            {
                job.Status.Processed++;
            }

            // Only finished tests that are neither cancelled nor suspended get data; the others
            // return true so they are not counted as failures.
            if (!test.IsFinished || test.IsCancelled || test.IsSuspended)
            {
                return true;
            }

            host.LogMessage("Adding historical test data to test definition '{0}'".FormatWith(test.ID));

            var listsService = new ListsService();

            var item = test.Database.GetItem(new DataUri(test.ContentItem));
            if (item == null)
            {
                host.LogError("Failed to find host item '{0}' for test '{1}'".FormatWith(test.ContentItem, test.ID));
                return false;
            }

            var testConfiguration = new TestConfiguration(item, test.Device.TargetID, test);

            return listsService.AddHistoricalTestDataItem(testConfiguration);
        }
    }
}
