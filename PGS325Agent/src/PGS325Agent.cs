/*
 * Runs the agent as a Windows service whose real startup is deferred: OnStart only arms a
 * one-second timer, and the timer handler launches InitAgent on a background task and subscribes
 * to power-mode changes. InitAgent hands the shared queue to the reporters and migrates the
 * database. It then verifies the license, starts both websocket endpoints, and tries to start the
 * controller server. That attempt retries every minute until the license is active and the port is
 * free. OnStop tears these parts down. End, Begin and Restart drive the installed service through
 * a ServiceController instead of calling the handlers directly.
 */
using PGS325CL;
using PGS325CL.IpHlpApiDotnet;
using PGS325CL.Provider;
using PGS325CL.Screen;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace PGS325Agent
{
  public class PGS325Agent : ServiceBase
  {
    /// <summary>
    /// The one queue instance is given to Reporter, PostoMotor and DisplayingSessionManager in
    /// InitAgent, so they all feed the same queue that OnStop stops.
    /// </summary>
    ProcessQueu<QData> queue = new ProcessQueu<QData>();
    ScreenCommunicator communicator = new ScreenCommunicator();
    SVC_CODE.PGSServer server = new SVC_CODE.PGSServer();
    System.Timers.Timer bootingTimer;
    private System.ComponentModel.IContainer components;

    public SVC_CODE.PGSServer Server => server;

    public PGS325Agent()
    {
      Console.WriteLine("HI00.");
      InitializeComponent();
      SimpleLog.Log("PGS325Agent constructed.");
    }

    protected override void OnStart(string[] args)
    {
      SimpleLog.Log($"currentDirectory: {Config.exeDirectory}");
      SimpleLog.Log("PGS325Agent OnStart.");

      // Moving the work into a timer lets OnStart return quickly to the service control manager;
      // the handler stops and discards the timer before doing anything, so the initialization runs
      // once.
      bootingTimer = new System.Timers.Timer(1000);
      bootingTimer.Elapsed += (source, e) =>
      {
        bootingTimer.Stop();
        bootingTimer.Close();
        bootingTimer = null;
        InitAgent();
        // InitAgent returns as soon as its task is queued, so this subscription does not wait for
        // startup to finish.
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
      };
      bootingTimer.Start();      
    }

    private void InitAgent()
    {
      Task.Run(() =>
      {
        try
        {
          SimpleLog.Log("Start Process Queue.");
          // The queue is started before it is handed to its producers, so nothing they post waits
          // on an unstarted queue.
          queue.Start(true);
          Reporter.UseQueue(queue);
          PostoMotor.UseQueue(queue);
          DisplayingSessionManager.UseQueue(queue);
          Thread.Sleep(500);

          SimpleLog.Log("Migrate DB if required.");
          Server.MigrateDB();
          Thread.Sleep(500);

          // Verify(true) logs the license request text when the license is inactive; the websocket
          // broadcaster is attached to OnVerify only a few steps later, so this first check is not
          // sent to clients through it.
          PGSLicense.Verify(true);
          Thread.Sleep(500);

          // PGSLicense.Factory passes BizObject.CurrentUser when it stores a new license request,
          // so later renewals are written under this user.
          BizObject.CurrentUser = new UserNode("agent", "<agent-password>", long.MaxValue);
          SVC_CODE.WSSessionLog.Start();
          PGSLicense.OnVerify += SVC_CODE.WSSessionCmds.OnLicenseVerify;
          SVC_CODE.WSSession.Start();
          Thread.Sleep(500);

          // Both calls start their own tasks, so InitAgent goes on to the scheduler without
          // waiting for the server or the device scan.
          TryConnectServer();
          TryConnectScreens();

          SimpleLog.Log("Start jobs scheduler.");
          // Job_Schedule registers the daily license re-check.
          FluentScheduler.JobManager.Initialize(new SVC_CODE.Job_Schedule());
          Thread.Sleep(500);
        }
        catch (Exception ex)
        {
          SimpleLog.Log(ex);
          // Any exception during startup stops the whole service through the service control
          // manager instead of leaving it half started.
          PGS325Agent.End();
        }
      });
    }

    private void TryConnectScreens()
    {
      Task.Run(() =>
      {
        PGS325CL.Throttling.Fired += SVC_CODE.WSSessionCmds.OnScreensChanged;
        communicator.OnReported += SVC_CODE.WSSessionCmds.OnScreenReported;
        communicator.Start();
      });
    }

    /// <summary>
    /// Starts the controller server only when the license is active and the configured TCP port is
    /// free. Otherwise it schedules itself again after 60000 ms through PGS325CL.Timeout,
    /// re-verifying the license first when that was the cause, so it repeats every minute until
    /// both conditions hold.
    /// </summary>
    private void TryConnectServer()
    {
      Task.Run(() =>
      {
        try
        {
          bool verified = PGSLicense.IsActivated;
          if (verified && new IPHelper().IsTcpPortAvailable(Server.serverPort))
          {
            // Subscribing only while no handler is attached keeps each retry from adding a
            // duplicate that would send every state change to clients more than once.
            if (SVC_CODE.PGSServerHandler.OnStateChanged == null)
              SVC_CODE.PGSServerHandler.OnStateChanged += SVC_CODE.WSSessionCmds.OnStateChanged;
            SimpleLog.Log("StartTenetServer.");
            Server.StartTenetServer();
            Thread.Sleep(2000);
            SimpleLog.Log("Search_PGS325_Devices.");
            Server.Scan_PGS_Devices();
            Thread.Sleep(500);
          }
          else if (!verified)
          {
            SimpleLog.Log("License is not active, will verify again after a minute.");
            PGS325CL.Timeout.Set(60000, param =>
            {
              PGSLicense.Verify();
              TryConnectServer();
              return 0;
            });
          }
          else
          {
            SimpleLog.Log("Does not start tenet server. Will try after a minute.");
            PGS325CL.Timeout.Set(60000, param =>
            {
              TryConnectServer();
              return 0;
            });
          }
        }
        catch (Exception ex)
        {
          SimpleLog.Log(ex);
          PGS325Agent.End();
        }
      });
    }

    /// <summary>
    /// Stops the queue, the screen communicator, the controller server, and then the command and
    /// log websocket endpoints.
    /// </summary>
    protected override void OnStop()
    {
      SimpleLog.Log("PGS325Agent OnStop.");
      queue.Stop();
      communicator.Stop();
      Server.Stop();
      SVC_CODE.WSSession.Stop();
      SVC_CODE.WSSessionLog.Stop();
    }

    /// <summary>
    /// Begin, End and Restart act on the installed service named PGS325Agent through
    /// ServiceController; the "Done" they return is status text that websocket replies can carry.
    /// </summary>
    internal string? Begin()
    {
      var pgsService = new ServiceController("PGS325Agent");
      pgsService.Start();
      return "Done";
    }

    /// <summary>
    /// Static so the catch blocks inside background tasks can stop the service without an instance.
    /// </summary>
    public static string End()
    {
      SimpleLog.Log("Let's end the service.");
      var pgsService = new ServiceController("PGS325Agent");
      pgsService.Stop();
      return "Done";
    }

    internal string? Restart()
    {
      SimpleLog.Log("Let's restart the service.");
      var pgsService = new ServiceController("PGS325Agent");
      pgsService.Stop();
      pgsService.WaitForStatus(ServiceControllerStatus.Stopped);
      pgsService.Start();
      return "Done";
    }

    internal string? Refresh()
    {
      SimpleLog.Log("PGS325Agent Refresh.");
      return "Done";
    }

    /// <summary>
    /// Returns true for every power status; the two listed cases do nothing beyond the log line.
    /// </summary>
    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
      SimpleLog.Log($"Take care of this: a power event ({powerStatus}) has been catched.");
      switch (powerStatus)
      {
        case PowerBroadcastStatus.Suspend: break;
        case PowerBroadcastStatus.ResumeSuspend: break;
      }
      return true;
    }

    /// <summary>
    /// Reached through the SystemEvents subscription made in the boot timer; only a Resume leads to
    /// RestartServiceProcesses, which only writes a log line.
    /// </summary>
    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
      SimpleLog.Log($"Take care of this: the power mode has changed into ({e.Mode}).");
      if (e.Mode == Microsoft.Win32.PowerModes.Resume)
      {
        RestartServiceProcesses();
      }
    }

    private void RestartServiceProcesses()
    {
      SimpleLog.Log("I need your help: Create a logic to resume background tasks.");
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.ServiceName = "PGS325Agent";
    }
  }
}
