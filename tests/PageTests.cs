/*
 * Drives the upgrade page through an ASP.NET host for src/, sending a GET or a form POST and
 * reading back the HTML. CreateHost copies this assembly into src/bin and creates the host's
 * application domain. PageHost.Send runs inside that domain, sets the settings path of a Harness
 * and processes one request. Form rebuilds a postback from the previous response's hidden and
 * ticked inputs, and Poll repeats timer postbacks. Each test therefore chains responses as a
 * browser would.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;
using Sitecore.Configuration;
using Xunit;

namespace Sitecore.ContentTesting.Upgrade.Tests
{
  /// <summary>The page, hosted by ASP.NET itself from src/ and posted back as a browser would.</summary>
  public class PageTests
  {
    /// <summary>
    /// One host serves every test in the class. Send resets the settings path on each request, so
    /// each test still reads its own Harness files.
    /// </summary>
    private static readonly PageHost Host = CreateHost();

    [Fact]
    public void OpeningThePageListsTheThreeStepsTickedToThisMachineOnly()
    {
      var harness = new Harness(new XElement[0], new XElement[0]);

      var page = Host.Send(harness.SettingsPath, null);

      // The same page, requested from a non-local address, must contain no StepList at all.
      Assert.DoesNotContain("StepList", Host.Send(harness.SettingsPath, null, "203.0.113.7"));
      // Matches ticked checkboxes in page order. The pattern requires checked to come before value
      // within the tag.
      Assert.Equal(new[] { "TestDefinitionsData", "ContentItemsViewByLanguage", "RdbPersonalization" }, Regex.Matches(page, "type=\"checkbox\"[^>]*checked=\"checked\" value=\"(\\w+)\"").Cast<Match>().Select(m => m.Groups[1].Value));
    }

    [Fact]
    public void StartWithAnalyticsOffStartsNoJob()
    {
      var harness = new Harness(new XElement[0], new XElement[0], xdb: false);

      // The inner GET supplies the hidden fields and ticked boxes, and the POST adds the Start
      // button.
      var page = Host.Send(harness.SettingsPath, Form(Host.Send(harness.SettingsPath, null), "StartButton=Start"));

      Assert.Contains("Analytics is disabled", page);
      // With no "Upgrade" text in the log, no job ran.
      Assert.DoesNotContain("Upgrade", harness.Log);
    }

    [Fact]
    public void StartThenPollingShowsTheTickedPhasesOnceAndCompletes()
    {
      var harness = new Harness(new XElement[0], new XElement[0], tables: "<table name='Fact_Personalization' columns='Date:date'/>");
      // The reporting database answers only once a poll has shown its phase: its tables file is a
      // pipe, which another process fills: mono refuses this process a write while the job reads it.
      var tables = Path.Combine(Path.GetDirectoryName(harness.SettingsPath), "tables.xml");
      // The real file becomes tables.xml.ready and a named pipe takes its name. The provider's
      // read then blocks until cp writes the content into the pipe.
      File.Move(tables, tables + ".ready");
      Process.Start("mkfifo", tables).WaitForExit();
      // Removing the first step's field unticks TestDefinitionsData. Its name StepList$0 is
      // URL-encoded as StepList%240, so only the content-items and reporting phases start.
      var page = Host.Send(harness.SettingsPath, Form(Host.Send(harness.SettingsPath, null), "StartButton=Start").Replace("&StepList%240=TestDefinitionsData", ""));

      // The reporting heading must appear while the job is still blocked on the pipe, before any
      // data is returned.
      page = Poll(harness, page, "Upgrading reporting database...");
      Process.Start("cp", tables + ".ready " + tables).WaitForExit();
      page = Poll(harness, page, "Update complete");

      // Each heading is counted once across the final page, so a phase shown by an earlier tick
      // must not be repeated.
      Assert.Single(Regex.Matches(page, "Starting upgrade..."));
      Assert.DoesNotContain("Upgrading test definition items", page);
      Assert.Single(Regex.Matches(page, "<h2><span>Upgrading content items...</span></h2>"));
      Assert.Single(Regex.Matches(page, "<h2><span>Upgrading reporting database...</span></h2>"));
      // The Start button must be enabled again once the update completes.
      Assert.DoesNotMatch("id=\"StartButton\"[^>]*disabled", page);
    }

    /// <summary>Sends the page's timer ticks until the page shows this text.</summary>
    private static string Poll(Harness harness, string page, string text)
    {
      // Allows up to 100 polls 100 ms apart, about 10 seconds plus request time.
      for (var i = 0; !page.Contains(text); i++)
      {
        Assert.True(i < 100, "The job did not show '" + text + "' in time.");
        Thread.Sleep(100);
        // Posts __EVENTTARGET=ProgressTimer, as the page's timer would.
        page = Host.Send(harness.SettingsPath, Form(page, "__EVENTTARGET=ProgressTimer"));
      }

      return page;
    }

    /// <summary>The page's hidden fields and ticked boxes, as a browser posts them, with these fields added.</summary>
    private static string Form(string page, string fields)
    {
      var values = new List<string>();
      foreach (Match input in Regex.Matches(page, "<input ([^>]*)>"))
      {
        var name = Regex.Match(input.Value, "name=\"([^\"]*)\"").Groups[1].Value;
        var value = HttpUtility.HtmlDecode(Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value);
        // A hidden input is copied unless fields already sets that name, so __EVENTTARGET is not
        // sent twice. Every input marked checked is copied too. Because && binds tighter than ||,
        // the name check applies only to hidden inputs.
        if (input.Value.Contains("type=\"hidden\"") && !fields.StartsWith(name + "=") || input.Value.Contains("checked=\"checked\""))
        {
          values.Add(HttpUtility.UrlEncode(name) + "=" + HttpUtility.UrlEncode(value));
        }
      }

      // fields is appended unencoded, so callers pass it already URL-encoded.
      return string.Join("&", values) + "&" + fields;
    }

    private static PageHost CreateHost()
    {
      // src/ is found two folders above the test output directory.
      var site = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "src"));
      // The ASP.NET domain loads PageHost from src/bin, so the current assembly is copied there,
      // overwriting an older copy.
      File.Copy(typeof(PageHost).Assembly.Location, Path.Combine(site, "bin", Path.GetFileName(typeof(PageHost).Assembly.Location)), true);
      return (PageHost)ApplicationHost.CreateApplicationHost(typeof(PageHost), "/", site);
    }
  }

  /// <summary>Runs in ASP.NET's application domain for src/ and sends it one request at a time.</summary>
  public class PageHost : MarshalByRefObject
  {
    public string Send(string settingsPath, string form, string remoteAddress = "127.0.0.1")
    {
      // This runs in the ASP.NET domain, which has its own static Factory.SettingsPath, so it is
      // set before every request.
      Factory.SettingsPath = settingsPath;
      var output = new StringWriter();
      var request = new FormRequest(form, output, remoteAddress);
      HttpRuntime.ProcessRequest(request);
      // Waits up to 60 seconds for EndOfRequest to signal, then returns whatever output has been
      // written.
      request.Done.WaitOne(TimeSpan.FromSeconds(60));
      return output.ToString();
    }

    /// <summary>
    /// A null lease keeps the remote PageHost alive across all tests instead of letting it expire.
    /// </summary>
    public override object InitializeLifetimeService() => null;

    private class FormRequest : SimpleWorkerRequest
    {
      private readonly byte[] body;

      private readonly string remoteAddress;

      /// <summary>
      /// Every request targets ContentTestingUpgrade.aspx with an empty query string.
      /// </summary>
      public FormRequest(string form, TextWriter output, string remoteAddress) : base("ContentTestingUpgrade.aspx", "", output)
      {
        this.body = form == null ? null : Encoding.UTF8.GetBytes(form);
        this.remoteAddress = remoteAddress;
      }

      public ManualResetEvent Done { get; } = new ManualResetEvent(false);

      /// <summary>
      /// A null form means GET. Any form, even an empty one, means POST.
      /// </summary>
      public override string GetHttpVerbName() => this.body == null ? "GET" : "POST";

      /// <summary>
      /// For a POST only, the content type and length headers describe the form body. Other headers
      /// come from the base class.
      /// </summary>
      public override string GetKnownRequestHeader(int index) =>
        this.body != null && index == HeaderContentType ? "application/x-www-form-urlencoded"
        : this.body != null && index == HeaderContentLength ? this.body.Length.ToString() : base.GetKnownRequestHeader(index);

      public override string GetRemoteAddress() => this.remoteAddress;

      public override byte[] GetPreloadedEntityBody() => this.body;

      /// <summary>
      /// The whole body is preloaded, so ASP.NET never reads more from the connection.
      /// </summary>
      public override bool IsEntireEntityBodyIsPreloaded() => true;

      public override void EndOfRequest()
      {
        base.EndOfRequest();
        this.Done.Set();
      }
    }
  }
}
