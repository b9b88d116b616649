/*
 * Checks the licence on the fixture's fresh database, which holds no licence. Verify reports
 * inactive, the machine's request is stored, licences for another machine or past their end date
 * are refused, and the daily check is scheduled at each configured time.
 */
using FluentScheduler;
using PGS325Agent;
using PGS325Agent.SVC_CODE;
using PGS325CL;
using PGS325CL.Provider;
using PGS325CL.Provider.Nodes;
using System;
using System.Linq;
using Xunit;

[Collection("agent")]
public class LicenseTests
{
  /// <summary>With no licence the agent stays inactive, keeps this machine's request and tells OnVerify.</summary>
  [Fact]
  public void VerifyWithoutLicenceIsInactive()
  {
    bool? told = null;
    Action<bool> listen = active => told = active;
    PGSLicense.OnVerify += listen;
    try
    {
      // Verify(true) returns false and passes false to every OnVerify listener.
      Assert.False(PGSLicense.Verify(true));
      Assert.False(told);
    }
    finally
    {
      PGSLicense.OnVerify -= listen;
    }
    var request = new ActivationNode(new SQLiteUserProvider().GetLicenseRequest("151446b0-fde8-4092-b15d-26c78abc097a"));
    // The stored request is still waiting. It carries this machine's non-empty processor ID and
    // matches the request held in memory.
    Assert.Equal("wait", request.auth);
    Assert.Equal(MachineInfo.GetProcessorID(), request.cpu);
    Assert.NotEqual("", request.cpu);
    Assert.Equal(request.LicenseRequest, PGSLicense.License.LicenseRequest);
    Assert.False(PGSLicense.IsOutDated);
  }

  /// <summary>A licence that names another machine, or whose time is over, approves nothing.</summary>
  [Fact]
  public void LicenceForAnotherMachineOrOutOfDateIsRefused()
  {
    var request = PGSLicense.License;
    // The copy differs from this machine's request only in its cpu and in its auth, which is no
    // longer "wait".
    var other = new ActivationNode(request.LicenseRequest.Replace(request.cpu, "0000000000000000").Replace("\"wait\"", "\"issuer\""));
    Assert.False(other.IsApprovedWith(request));
    // The same text with licenseEndDate 1 counts as outdated, and it is refused.
    var old = new ActivationNode(request.LicenseRequest.Replace("\"wait\"", "\"issuer\"")) { licenseEndDate = 1 };
    Assert.True(old.IsOutDated);
    Assert.False(old.IsApprovedWith(request));
    Assert.False(new ActivationNode("").IsApprovedWith(request));
  }

  /// <summary>A daily licence check at each time of DailyJob_AT.</summary>
  [Fact]
  public void DailyJobRunsAtEachConfiguredTime()
  {
    var at = Config.agentConfig.DailyJob_AT;
    // A single-digit hour and a space after the comma must still parse. The next runs must read
    // 06:00 and 18:30, in order, each within the coming day.
    Config.agentConfig.DailyJob_AT = "6:00, 18:30";
    try
    {
      var times = new Job_Schedule().Schedules.Select(s => s.NextRun).ToList();
      Assert.Equal(new[] { "06:00", "18:30" }, times.Select(t => t.ToString("HH:mm")));
      Assert.All(times, t => Assert.InRange(t - DateTime.Now, TimeSpan.Zero, TimeSpan.FromDays(1)));
    }
    finally
    {
      // The configured times are restored even if an assertion fails, since the config is shared.
      Config.agentConfig.DailyJob_AT = at;
    }
    // Running the daily check on demand leaves the agent inactive.
    Job_Schedule.DailyLicenseVerify();
    Assert.False(PGSLicense.IsActivated);
  }
}
