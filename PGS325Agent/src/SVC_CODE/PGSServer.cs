/*
 * Wraps the TenetSDK controller server: it reads the IP and port from agent config, starts the SDK
 * with a PGSServerHandler, and records the start result in init, which gates device scanning.
 * State reports the handler's state text, or an error string before the server has started.
 * MigrateDB upgrades the controller database and logs a failure instead of throwing.
 */
using PGS325CL;
using PGS325CL.Provider;
using System;
using System.Runtime.Remoting.Messaging;
using TenetSDK;

namespace PGS325Agent.SVC_CODE
{
  public class PGSServer
  {
    /// <summary>
    /// 1 means the SDK started; stays 0 until StartTenetServer succeeds.
    /// </summary>
    public int init;
    public PGSServerHandler? handler = null;

    /// <summary>
    /// Replaced from config by the constructor.
    /// </summary>
    public string serverIP = "192.168.1.104";
    public int serverPort = 8623;

    public PGSServer()
    {
      WhatIsIpPort();
    }

    public void MigrateDB()
    {
      SimpleLog.Log($"PGS325Server.MigrateDB.");
      try
      {
        new SQLiteControllerProvider().MigrateDB();
      }
      catch (Exception ex)
      {
        SimpleLog.Log(ex);
      }
    }

    private void WhatIsIpPort()
    {
      serverIP = Config.agentConfig.TenetServerIP;
      serverPort = Config.agentConfig.TenetServerPort;
    }

    public void StartTenetServer()
    {
      // Read again so config changes made since construction take effect.
      WhatIsIpPort();
      
      TenetSDK.TenetSDK.setConfig(serverIP, serverPort);
      handler = new PGSServerHandler();
      init = TenetSDK.TenetSDK.Start(handler);
      if (init == 1)
        SimpleLog.Log($"Success: init server & server for PGS325 controller | Address ({serverIP}:{serverPort})");
      else
        SimpleLog.Log($"Fail: init server & server for PGS325 controller | Address ({serverIP}:{serverPort})");
    }

    public void Stop()
    {
    }

    public void Scan_PGS_Devices()
    {
      if (init == 1)
        TenetSDK.TenetSDK.ScanDevice();
      else
        SimpleLog.Log("Search devices error: PGS325 server uninitialized");
    }

    internal string State()
    {
      // The handler is null until StartTenetServer runs, so the error string is returned before
      // then.
      return handler?.USS_State ?? "error:Server is not connected";
    }
  }
}
