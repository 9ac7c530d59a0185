/*
 * Admin page that lets a user pick upgrade steps, runs them as a background job and polls that job
 * to show its progress. OnInit fills the check box list from GetSteps with every step ticked.
 * Start combines the ticked steps into one flags value, starts a job that calls StartUpgrade, and
 * stores the job handle in view state. Each ProgressTimer tick finds the job by that handle and
 * appends only the messages not yet shown. When the job is done the timer stops and the start
 * button is enabled again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sitecore;
using Sitecore.ContentTesting.Upgrade.ContentItem;
using Sitecore.ContentTesting.Upgrade.Reporting;
using Sitecore.ContentTesting.Upgrade.TestDefinition;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Jobs;
using Sitecore.Sites;
using Sitecore.Xdb.Configuration;
using Sitecore.sitecore.admin;
using Control = System.Web.UI.Control;
using ListItem = System.Web.UI.WebControls.ListItem;

namespace Sitecore.ContentTesting.Upgrade
{
  public class ContentTestingUpgrade : AdminPage
  {
    /// <summary>
    /// Both keys name view-state entries that survive postbacks, so later timer ticks find the job
    /// and the count of messages already shown.
    /// </summary>
    private const string HandleKey = "UpgradeJobHandle";

    private const string StatusPointerKey = "StatusPointer";

    protected System.Web.UI.HtmlControls.HtmlForm form1;

    protected System.Web.UI.Timer ProgressTimer;

    protected System.Web.UI.WebControls.CheckBoxList StepList;

    protected System.Web.UI.WebControls.Button StartButton;

    protected System.Web.UI.WebControls.Literal Output;

    /// <summary>
    /// Kept in view state rather than a field because every postback is served by a new page
    /// instance.
    /// </summary>
    public Handle JobHandle
    {
      get { return ViewState[HandleKey] as Handle; }
      set { ViewState[HandleKey] = value; }
    }

    protected override void OnInit(EventArgs e)
    {
      // The security check runs before base initialization and before the step list is bound.
      base.CheckSecurity();
      base.OnInit(e);
      this.StepList.DataSource = GetSteps();
      this.StepList.DataBind();
      // All steps start out ticked, so pressing Start without changes runs every step.
      this.SelectAll(StepList);
    }

    protected void ProgressTimer_Tick(object sender, EventArgs e)
    {
      var jobHandle = this.JobHandle;
      if (jobHandle == null)
      {
        this.Output.Text += "<p>Failed to find job handle</p>";
        return;
      }

      var currentJob = JobManager.GetJob(jobHandle);
      if (currentJob == null)
      {
        this.Output.Text += "<p>Failed to find job</p>";
        return;
      }

      var message = new StringBuilder();
      var errorPrefix = Translate.Text("#Error: ");
      // Output keeps the messages of earlier ticks; the pointer counts how many of them it holds.
      var statusPointer = (int?)ViewState[StatusPointerKey] ?? 0;
      string[] messageCopy;
      // The copy is taken under a lock on the job's message list, which the job thread can add to
      // while the page reads it.
      lock (currentJob.Status.Messages)
      {
        messageCopy = new string[currentJob.Status.Messages.Count];
        currentJob.Status.Messages.CopyTo(messageCopy, 0);
      }

      if (messageCopy != null)
      {
        // Example: with a pointer of 3 and 5 messages, only messages 4 and 5 are rendered, and the
        // pointer then becomes 5.
        foreach (string messageItem in messageCopy.Skip(statusPointer))
        {
          // A message with the translated error prefix is shown as an error paragraph without that
          // prefix. A message with the section indicator becomes a heading, and any other message
          // becomes a plain paragraph.
          if (messageItem.StartsWith(errorPrefix))
          {
            message.Append("<p class=\"error\">");
            message.Append(messageItem.Substring(errorPrefix.Length));
            message.Append("</p>");
          }
          else if (messageItem.StartsWith(PostUpgradeRunner.SectionIndicator))
          {
            message.Append("<h2><span>");
            message.Append(messageItem.Substring(PostUpgradeRunner.SectionIndicator.Length));
            message.Append("</span></h2>");
          }
          else
          {
            message.Append("<p>");
            message.Append(messageItem);
            message.Append("</p>");
          }
        }
      }
      // Only the messages added since the last tick are appended, so each one is shown once.
      ViewState[StatusPointerKey] = messageCopy.Length;
      this.Output.Text += message.ToString();
      
      if (currentJob.IsDone)
      {
        this.Output.Text += "<h2><span>Update complete</span></h2>";
        // Stopping the timer ends the polling, and enabling the button allows another run.
        this.ProgressTimer.Enabled = false;
        this.StartButton.Enabled = true;
      }
    }

    protected void Start(object sender, EventArgs e)
    {
      // Nothing starts unless both xDB and its tracking are enabled.
      if (!XdbSettings.Enabled || !XdbSettings.Tracking.Enabled)
      {
        this.Output.Text = "<p>Analytics is disabled. Please, turn on Analytics and try once again.</p>";
        return;
      }

      this.ProgressTimer.Enabled = true;
      this.StartButton.Enabled = false;
      this.Output.Text = "<p>Starting upgrade...</p>";
      // Resetting the pointer makes a new run show its messages from the first one.
      ViewState[StatusPointerKey] = 0;
      
      var step = this.ParseStepOptions();
      // The job calls StartUpgrade on this page object by name, passing the parsed options as its
      // only argument, under the current site's name.
      var options = new JobOptions("ContentTesting Upgrade", "upgrade", Sitecore.Context.Site.Name, this, "StartUpgrade", new object[] {step});
      var job = JobManager.Start(options);
      JobHandle = job.Handle;
    }

    /// <summary>
    /// Runs on the job's thread, reached only through the job options built in Start.
    /// </summary>
    protected void StartUpgrade(PostUpgradeRunner.StepOptions options)
    {
      var upgradeRunner = new PostUpgradeRunner();
      upgradeRunner.Run(options);
    }

    /// <summary>
    /// Keys are enum member names so ParseStepOptions can parse the ticked values back; the values
    /// are display labels.
    /// </summary>
    protected Dictionary<string, string> GetSteps()
    {
      var values = new Dictionary<string, string>();
      values.Add(PostUpgradeRunner.StepOptions.TestDefinitionsData.ToString(), "Test Definition Items");
      values.Add(PostUpgradeRunner.StepOptions.ContentItemsViewByLanguage.ToString(), "Content Items - Populate views by language");
      values.Add(PostUpgradeRunner.StepOptions.RdbPersonalization.ToString(), "Reporting Database - Populate IsDefault of Fact_Personalization");
      return values;
    }

    protected void SelectAll(System.Web.UI.WebControls.CheckBoxList control)
    {
      foreach (ListItem li in control.Items)
      {
        li.Selected = true;
      }
    }

    /// <summary>
    /// ORs every ticked step into one flags value, starting from Undefined. Example: ticking
    /// TestDefinitionsData and RdbPersonalization yields both flags combined. Values that fail to
    /// parse are ignored, and with nothing ticked Undefined is passed on.
    /// </summary>
    protected PostUpgradeRunner.StepOptions ParseStepOptions()
    {
      PostUpgradeRunner.StepOptions option = PostUpgradeRunner.StepOptions.Undefined;
      foreach (ListItem li in this.StepList.Items)
      {
        if (li.Selected)
        {
          PostUpgradeRunner.StepOptions lineItemOption = PostUpgradeRunner.StepOptions.Undefined;
          if (Enum.TryParse(li.Value, out lineItemOption))
          {
            option |= lineItemOption;
          }
        }
      }

      return option;
    }
  }
}
