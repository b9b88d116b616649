/*
 * Registers the daily license check with FluentScheduler. The configured DailyJob_AT value may
 * list several times, and each becomes its own every-day job that calls DailyLicenseVerify; the
 * resulting schedule is logged in one line.
 */
using FluentScheduler;
using PGS325CL;
using System;

namespace PGS325Agent.SVC_CODE
{
  internal class Job_Schedule : Registry
  {
    public Job_Schedule()
    {
      string Text = "SCHEDULE: ";
      // Builds one job per parsed time and appends an entry to Text for each, so "6:00" adds
      // "[DailyJob_AT>6:0]".
      Func<string, string, A_JOB_FUNC, int> AT = (jobName, jobData, jobFunc) =>
      {
        var atTimes = AtTime.Factory(jobData);
        foreach (var a in atTimes)
        {
          Schedule(() => {
            SimpleLog.Info($"Job_Schedule {jobName}_AT", true);
            jobFunc();
          }).ToRunEvery(1).Days().At(a.h, a.m);
          Text += $"[{jobName}_AT>{a.Text}]";
        }
        return 0;
      };
      AT("DailyJob", 
        Config.agentConfig.DailyJob_AT,
        DailyLicenseVerify);


      SimpleLog.Log(Text);
    }

    public static void DailyLicenseVerify()
    {
      SimpleLog.Log("Performing daily license verification.");
      // The request is regenerated and checked again only when verification fails and the stored
      // license is out of date.
      if (!PGSLicense.Verify() && PGSLicense.IsOutDated)
      {
        PGSLicense.RenewRequest();
        PGSLicense.Verify(true);
        return;
      }
      SimpleLog.Log("License is active.");
    }

  }
}
