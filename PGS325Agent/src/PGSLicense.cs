/*
 * Decides whether the agent is licensed by comparing a stored license with a license request built
 * for this machine. Factory loads the stored request. When none exists or a renewal is asked for,
 * it builds and saves a fresh one from the drive, processor and BIOS identifiers. LicenseText
 * supplies the license from the database, or from agent config when the database has none. Verify
 * combines the two, caches the result in isActivated, and reports it to OnVerify subscribers.
 */
using PGS325CL;
using PGS325CL.Provider.Nodes;
using PGS325CL.Provider;
using System;
using WebSocketSharp;

namespace PGS325Agent
{
  public class PGSLicense
  {
    static string guid = "151446b0-fde8-4092-b15d-26c78abc097a";
    static bool isActivated = false;
    public static bool IsActivated => isActivated; 
    public static bool IsOutDated { get { return Factory().IsOutDated; } }
    /// <summary>
    /// Invoked on every Verify call, whether or not the license is active; InitAgent attaches the
    /// websocket broadcaster here.
    /// </summary>
    public static Action<bool>? OnVerify;
    public static ActivationNode License { get => Factory(); }

    internal static ActivationNode Factory(bool renew = false)
    {
      var sqldata = new SQLiteUserProvider();
      var rtm = sqldata.GetLicenseRequest(guid);
      var @out = new ActivationNode();
      // The single bar evaluates both sides, and renew forces a new request even when one is
      // already stored.
      bool bad_rtm = rtm.IsNullOrEmpty() | renew;
      if (bad_rtm) // if not found require it.
      {
        @out.productOwner = "John Sample";
        @out.ownerCompany = "Example Soft";
        @out.productName = "PGS325Agent";
        @out.productIdentity = guid;
        @out.productVersion = "1.0.0";
        @out.customerName = "Sample&Co";
        @out.licenseNoOfYears = 100;
        // The validity window runs 100 years from now in Unix seconds, so a request created at
        // time T ends at T plus 100 years.
        @out.licenseStartDate = DateTimeOffset.Now.ToUnixTimeSeconds();
        @out.licenseEndDate = DateTimeOffset.Now.AddYears(100).ToUnixTimeSeconds();
        @out.c = MachineInfo.GetDriveCVolumeNumber();
        @out.cpu = MachineInfo.GetProcessorID();
        @out.bios = MachineInfo.GetBiosSerialNumber();
        @out.auth = "wait";
        sqldata.SetLicenseRequest(guid, @out.LicenseRequest, BizObject.CurrentUser);
      }
      else
      {
        @out.Serialize(rtm);
      }
      return @out;
    }
    public static string LicenseText
    {
      get
      {
        var sqldata = new SQLiteUserProvider();
        var licen = sqldata.GetRawLicense(guid);
        if (licen.IsNullOrEmpty()) // if not found require it once. 
        {
          Config.Load();
          licen = Config.agentConfig.License;
        }
        return licen;
      }
    }

    public static bool Verify(bool logKey = false)
    {
      var request_license = Factory();
      var licence = new ActivationNode(LicenseText);
      // Activation needs both approval against this machine's request and a product name equal to
      // the running service's name, so a request stored under another product name fails.
      isActivated = licence.IsApprovedWith(request_license) &&
          request_license.productName == Program.Agent!.ServiceName;
      if (logKey)
        if (!isActivated) SimpleLog.Log("License is not active. Request Statment: " + request_license.LicenseRequest);
        else SimpleLog.Log("License is active.");
      // Raised after isActivated is updated, so handlers that read IsActivated see the new value.
      OnVerify?.Invoke(isActivated);
      return isActivated;
    }

    /// <summary>
    /// Overwrites the stored request with fresh dates and hardware identifiers; the result only
    /// takes effect when Verify runs afterwards.
    /// </summary>
    public static void RenewRequest()
    {
      Factory(true);
    }
  }
}
