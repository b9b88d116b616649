/*
 * Hosts the live-log websocket endpoint and broadcasts text to all of its clients. Start replaces
 * any running server with one on the configured port and path. SessionsProxy is captured from the
 * first connection that opens, so broadcasts made before any client connects reach nobody. A
 * message whose broadcast throws is kept in postponedMsg and resent before the next broadcast or
 * when a client connects.
 */
using PGS325CL;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System;
using WebSocketSharp.Server;
using System.Security.Cryptography.X509Certificates;

namespace PGS325Agent.SVC_CODE
{
  public class WSSessionLog : WebSocketSharp.Server.WebSocketBehavior
  {
    /// <summary>
    /// The default port and path are replaced from config in Start.
    /// </summary>
    public static int port = 8625;
    public static string svcPath = "/pgslog";
    public static WebSocketSessionManager? SessionsProxy = null;
    public static List<string> postponedMsg = new List<string>();
    public static WebSocketServer? server = null;

    internal static void Start(bool withSSL = false)
    {
      // Stopping first means a repeated Start never leaves an earlier server running beside the
      // new one.
      Stop();

      port = Config.agentConfig.PGS_LOG_Port;
      svcPath = Config.agentConfig.PGS_LOG_SVC_PATH;

      if (!withSSL)
      {
        server = new WebSocketServer(port, false);
        server.AddWebSocketService<WSSessionLog>(svcPath);
      }
      else
      {
        server = new WebSocketServer(port, true);
        server.SslConfiguration.ServerCertificate =
       new X509Certificate2("/path/to/cert.pfx", "password for cert.pfx");
        server.AddWebSocketService<WSSessionLog>(svcPath);
      }
      server.Start();
    }

    internal static void Stop()
    {
      if (server != null)
      {
        server.Stop();
        server = null;
      }
    }

    protected override void OnOpen()
    {
      // Sessions is shared by all connections of this service, so the copy from any opened
      // connection works.
      SessionsProxy = Sessions;
      BroadcastPostponed();
    }

    public static void BroadcastPostponed()
    {
      try
      {
        lock (postponedMsg)
        {
          foreach (string msg in postponedMsg)
            SessionsProxy?.Broadcast(msg);
          // The list is cleared only if every resend succeeds; an exception leaves it intact and is
          // swallowed.
          postponedMsg.Clear();
        }
      }
      catch { }
    }

    public static void Broadcast(string msg)
    {
      try
      {
        BroadcastPostponed();
        SessionsProxy?.Broadcast(msg);
      }
      catch(Exception ex)
      {
        SimpleLog.Log(ex);
        // The failed message is queued for a later resend; duplicates are not checked.
        lock (postponedMsg)
          postponedMsg.Add(msg);
      }
    }


    /// <summary>
    /// Incoming messages are ignored, so the endpoint only sends.
    /// </summary>
    protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
    {
    }

    protected override void OnError(WebSocketSharp.ErrorEventArgs e)
    {
      base.OnError(e);
    }

    protected override void OnClose(WebSocketSharp.CloseEventArgs e)
    {
      base.OnClose(e);
    }
  }
}
