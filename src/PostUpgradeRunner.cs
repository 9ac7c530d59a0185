/*
 * Runs a post-upgrade pass over the master database in three phases, chosen by StepOptions flags:
 * test definition items, content items with presentation, then the reporting database. Each phase
 * builds its step list, runs every step on every target and keeps going after a step returns
 * false, only noting the failure so it can report a completed-with-errors message. Output goes
 * through the class's own IUpgradeHost methods, to the log and, when asked, to the current
 * Sitecore job's status. A missing test lab root or master database ends Run early and skips later
 * phases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.ContentTesting.ContentSearch;
using Sitecore.ContentTesting.Diagnostics;
using Sitecore.ContentTesting.Model.Data.Items;
using Sitecore.ContentTesting.Upgrade.ContentItem;
using Sitecore.ContentTesting.Upgrade.Reporting;
using Sitecore.ContentTesting.Upgrade.TestDefinition;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Pipelines.HasPresentation;
using Sitecore.StringExtensions;

namespace Sitecore.ContentTesting.Upgrade
{
    /// <summary>
    /// Acts as its own IUpgradeHost and passes itself to every step it runs.
    /// </summary>
    public class PostUpgradeRunner : IUpgradeHost
    {
        /// <summary>
        /// All is its own bit, not the union of the others; a phase runs when its own bit or All is
        /// set. For example, TestDefinitionsData | RdbPersonalization (5) runs the test definition
        /// and reporting phases and skips content items, while Undefined runs nothing.
        /// </summary>
        [Flags]
        public enum StepOptions
        {
            Undefined = 0,
            TestDefinitionsData = 1,
            ContentItemsViewByLanguage = 2,
            RdbPersonalization = 4,
            All = 8
        }

        /// <summary>
        /// Prefix that LogSection adds to headings, giving for example "##section: Upgrading
        /// content items...".
        /// </summary>
        public const string SectionIndicator = "##section: ";

        /// <summary>
        /// Defaults to All, so a call with no argument runs all three phases.
        /// </summary>
        public void Run(StepOptions steps = StepOptions.All)
        {
            var testDefinitionSubSteps = GetTestDefinitionSubSteps(steps).ToArray();
            if (testDefinitionSubSteps.Any())
            {
                LogSection("Upgrading test definition items...");
                // Tests come from the content search index and are resolved to items in master;
                // see GetTests.
                var tests = GetTests().ToArray();
                LogMessage("Found {0} tests.".FormatWith(tests.Length));

                var database = GetDatabase();

                var testLab = database.GetItem(ItemIDs.Analytics.MarketingCenter.TestLaboratory);
                // Returning here ends Run entirely, so the content item and reporting phases are
                // skipped as well.
                if (testLab == null)
                {
                    LogError("Failed to find the test lab root item. Cannot process the test definition items.");
                    return;
                }

                // Tests under the test lab's Emails child are excluded from this phase; when that
                // child is absent every found test is kept.
                var emailTestRoot = testLab.Axes.GetChild("Emails");
                if (emailTestRoot != null)
                {
                    LogMessage("Filtering EXM tests...");
                    tests = tests.Where(test => !test.InnerItem.Axes.IsDescendantOf(emailTestRoot)).ToArray();
                    LogMessage("Found {0} tests to process".FormatWith(tests.Length), false);
                }

                var failures = false;

                // Every substep runs on every test in the order GetTestDefinitionSubSteps lists
                // them; a false result is recorded but stops neither the other substeps nor the
                // other tests.
                foreach (var test in tests)
                {
                    foreach (var substep in testDefinitionSubSteps)
                    {
                        var result = substep.Process(this, test);
                        if (!result)
                        {
                            failures = true;
                        }
                    }
                }

                var complete = "Tests upgrade complete";
                if (failures)
                {
                    // Appending to the base text gives "Tests upgrade completed with errors. ...";
                    // in this phase the text then goes to both LogError and LogMessage.
                    complete += "d with errors. Check the status above and log file for details. You may need to run the test steps again.";
                    LogError(complete);
                }

                LogMessage(complete, false);
            }

            var contentItemSubSteps = GetContentItemSubSteps(steps).ToArray();
            if (contentItemSubSteps.Any())
            {
                LogSection("Upgrading content items...");

                var database = GetDatabase();

                // A null database ends Run here, which also skips the reporting phase.
                if (database == null)
                {
                    LogError("Failed to locate master database");
                    return;
                }

                var root = database.GetItem(ItemIDs.ContentRoot);
                if (root != null)
                {
                    // The walk returns false if any step failed on any item under the content
                    // root.
                    var failures = !ProcessContentItemsRecursively(root, contentItemSubSteps);

                    var complete = "Content items upgrade complete";
                    if (failures)
                    {
                        complete += "d with errors. Check the status above and log file for details. You may need to run the content item steps again.";
                        LogError(complete);
                    }
                    else
                    {
                        LogMessage(complete, false);
                    }
                }
                else
                {
                    // A missing content root is logged, but unlike a missing database it still
                    // lets the reporting phase run.
                    LogError("Failed to locate content root '{0}' in database '{1}'".FormatWith(ItemIDs.ContentRoot, database.Name));
                }
            }

            var rdbSubSteps = GetRdbSubSteps(steps).ToArray();
            if (rdbSubSteps.Any())
            {
                LogSection("Upgrading reporting database...");
                var failures = false;
                foreach (var substep in rdbSubSteps)
                {
                    // Reporting steps take no target item, so each runs exactly once.
                    var result = substep.Process(this);
                    if (!result)
                    {
                        failures = true;
                    }
                }

                var complete = "RDB upgrade complete";
                if (failures)
                {
                    complete += "d with errors. Check the status above and log file for details. You may need to run the reporting database steps again.";
                    LogError(complete);
                }
                else
                {
                    LogMessage(complete, false);
                }
            }
        }

        /// <summary>
        /// Depth-first, pre-order walk: steps run on an item before its children. Items without
        /// presentation are skipped but their descendants are still visited, and a failure anywhere
        /// below makes the whole subtree report false. Recursion depth follows the depth of the
        /// item tree.
        /// </summary>
        private bool ProcessContentItemsRecursively(Item item, IContentItemStep[] substeps)
        {
            // A null item counts as success, so it never marks the walk as failed.
            if (item == null)
            {
                return true;
            }

            var hasPresentation = HasPresentationPipeline.Run(item);
            var failures = false;

            if (hasPresentation)
            {
                LogMessage("Processing content item '{0}' at '{1}'".FormatWith(item.ID, item.Paths.FullPath));
                foreach (var step in substeps)
                {
                    var result = step.Process(this, item);
                    if (!result)
                    {
                        failures = true;
                    }
                }
            }
            else
            {
                LogMessage("Skipping item '{0}'. No presentation set on item.".FormatWith(item.ID));
            }

            var children = item.GetChildren();
            foreach (Item child in children)
            {
                var childResult = ProcessContentItemsRecursively(child, substeps);
                if (!childResult)
                {
                    failures = true;
                }
            }

            return !failures;
        }

        private IEnumerable<ITestDefinitionStep> GetTestDefinitionSubSteps(StepOptions steps)
        {
            if (steps.HasFlag(StepOptions.TestDefinitionsData) || steps.HasFlag(StepOptions.All))
            {
                // The order here is the order in which the steps run on each test.
                return new ITestDefinitionStep[]
                           {
                               new PopulateDevice(),
                               new PopulateLanguage(),
                               new EnsureValidGuess(),
                               new PopulateHistoricalTestData()
                           };
            }

            // An empty array lets Run skip the whole phase through its Any check.
            return new ITestDefinitionStep[0];
        }

        private IEnumerable<IContentItemStep> GetContentItemSubSteps(StepOptions steps)
        {
            if (steps.HasFlag(StepOptions.ContentItemsViewByLanguage) || steps.HasFlag(StepOptions.All))
            {
                // Lazy iterator; Run materializes it with ToArray before checking whether any
                // steps exist.
                yield return new PopulateViewByLanguage();
            }
        }

        private IEnumerable<IReportingDbStep> GetRdbSubSteps(StepOptions steps)
        {
            if (steps.HasFlag(StepOptions.RdbPersonalization) || steps.HasFlag(StepOptions.All))
            {
                yield return new PopulatePersonalizationTestIsDefault();
            }
        }

        /// <summary>
        /// Maps each test from the search index to its item in master; tests whose item cannot be
        /// found are skipped without logging, so they count neither in the found total nor as
        /// failures.
        /// </summary>
        private IEnumerable<TestDefinitionItem> GetTests()
        {
            var items = new List<TestDefinitionItem>();

            var database = GetDatabase();
            var search = new TestingSearch();
            var tests = search.GetAllTests();

            foreach (var test in tests)
            {
                var item = database.GetItem(test.Uri.ToDataUri());
                if (item == null)
                {
                    continue;
                }

                items.Add(new TestDefinitionItem(item));
            }

            return items;
        }

        private Database GetDatabase()
        {
            // Every phase reads from master, looked up by name on each call.
            return Sitecore.Configuration.Factory.GetDatabase("master");
        }

        /// <summary>
        /// With logOnly true the message only goes to the log. With false it is also added to the
        /// current job's status messages under a lock on that collection; if there is no job, a
        /// warning is logged and the message itself is not written anywhere.
        /// </summary>
        public void LogMessage(string message, bool logOnly = true)
        {
            if (!logOnly)
            {
                var job = Sitecore.Context.Job;
                if (job == null)
                {
                    Logger.Warn("No job found during upgrade.");
                    return;
                }

                lock (job.Status.Messages)
                {
                    job.Status.Messages.Add(message);
                }
            }

            Logger.Info("Upgrade: " + message);
        }

        /// <summary>
        /// Errors need a job: without one only a warning is logged and the message is dropped.
        /// Otherwise it is recorded as a job status error and also logged at info level with an
        /// "Upgrade error: " prefix.
        /// </summary>
        public void LogError(string message)
        {
            var job = Sitecore.Context.Job;
            if (job == null)
            {
                Logger.Warn("No job found during upgrade.");
                return;
            }

            lock (job.Status.Messages)
            {
                job.Status.LogError(message);
            }

            Logger.Info("Upgrade error: " + message);
        }

        public void LogSection(string message)
        {
            // Headings are always sent to the job status, not only the log.
            LogMessage(SectionIndicator + message, false);
        }
    }
}
