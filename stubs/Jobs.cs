// Stand-in of the host platform (see README.md): background jobs, and the admin pages' sign-in check.
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading;
using Sitecore.Globalization;

namespace Sitecore.Jobs
{
  public class JobOptions
  {
    public JobOptions(string jobName, string category, string siteName, object obj, string methodName, object[] parameters)
    {
      this.JobName = jobName;
      this.Object = obj;
      this.MethodName = methodName;
      this.Parameters = parameters;
    }

    internal string JobName { get; }

    internal object Object { get; }

    internal string MethodName { get; }

    internal object[] Parameters { get; }
  }

  /// <summary>Serializable, so a page can keep it in ViewState and find the job again.</summary>
  [Serializable]
  public class Handle
  {
    private readonly Guid id = Guid.NewGuid();

    public override bool Equals(object obj) => (obj as Handle)?.id == this.id;

    public override int GetHashCode() => this.id.GetHashCode();
  }

  public class JobStatus
  {
    public int Processed { get; set; }

    /// <summary>Lock it while reading or adding.</summary>
    public List<string> Messages { get; } = new List<string>();

    public void LogError(string text)
    {
      this.Messages.Add(Translate.Text("#Error: ") + text);
    }
  }

  public class Job
  {
    private readonly JobOptions options;

    private volatile bool isDone;

    internal Job(JobOptions options)
    {
      this.options = options;
    }

    public Handle Handle { get; } = new Handle();

    public JobStatus Status { get; } = new JobStatus();

    public bool IsDone => this.isDone;

    /// <summary>Calls the method (public or not) with Context.Job set; a throw becomes an error line in the status and the log.</summary>
    internal void Run()
    {
      Context.Job = this;
      try
      {
        this.options.Object.GetType().GetMethod(this.options.MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this.options.Object, this.options.Parameters);
      }
      catch (Exception exception)
      {
        var error = (exception as TargetInvocationException)?.InnerException ?? exception;
        lock (this.Status.Messages)
        {
          this.Status.LogError(error.Message);
        }

        StandInLog.Write("ERROR", "Job '" + this.options.JobName + "' failed: " + error);
      }
      finally
      {
        Context.Job = null;
        this.isDone = true;
      }
    }
  }

  public static class JobManager
  {
    private static readonly Dictionary<Handle, Job> Jobs = new Dictionary<Handle, Job>();

    /// <summary>Runs the job on a background thread.</summary>
    public static Job Start(JobOptions options)
    {
      var job = new Job(options);
      lock (Jobs)
      {
        Jobs[job.Handle] = job;
      }

      new Thread(job.Run) { IsBackground = true }.Start();
      return job;
    }

    public static Job GetJob(Handle handle)
    {
      lock (Jobs)
      {
        Job job;
        return Jobs.TryGetValue(handle, out job) ? job : null;
      }
    }
  }
}

namespace Sitecore.sitecore.admin
{
  /// <summary>Stands in for the platform's sign-in: a request from this machine passes, any other gets 403.</summary>
  public class AdminPage : System.Web.UI.Page
  {
    protected void CheckSecurity()
    {
      IPAddress address;
      if (IPAddress.TryParse(this.Request.UserHostAddress, out address) && IPAddress.IsLoopback(address))
      {
        return;
      }

      this.Response.StatusCode = 403;
      this.Response.End();
    }
  }
}
