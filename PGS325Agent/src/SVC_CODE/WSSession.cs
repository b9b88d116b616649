/*
 * Runs the agent's WebSocket endpoint and pushes messages to every connected client. Start
 * rebuilds the server from the port and service path in the agent config and registers this class
 * as the per-connection handler, so each client gets its own instance. Incoming text frames go to
 * a command processor. The static Broadcast reaches clients through a session manager captured on
 * the first connection. Messages that cannot be delivered before then wait in a shared, locked
 * queue, and are flushed in order on the next open or broadcast.
 */
using PGS325CL;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using WebSocketSharp;
using WebSocketSharp.Server;


namespace PGS325Agent.SVC_CODE
{
    public class WSSession : WebSocketBehavior
    {
        public static int port = 8624;
        public static string svcPath = "/pgs";
        public static WebSocketSessionManager SessionsProxy = null;
        public static List<string> postponedMsg = new List<string>();

        public static WebSocketServer server = null;

        /// <summary>
        /// When false, log lines raised through SimpleLog are not relayed to the log socket.
        /// </summary>
        public static bool enableAgentBroadcastLog = true;


        private static void BroadcastLog(string msg)
        {
            if (enableAgentBroadcastLog)
                WSSessionLog.Broadcast("AGENT | " + msg);
        }

        public static void Start(bool withSSL = false)
        {
            try
            {
                // Stopping first lets Start be called again to restart on a newly configured port
                // or path.
                Stop();
                port = Config.agentConfig.PGS_Port;
                svcPath = Config.agentConfig.PGS_SVC_PATH;

                if (!withSSL)
                {
                    server = new WebSocketServer(port);
                    server.AddWebSocketService<WSSession>(svcPath);
                }
                else
                {
                    server = new WebSocketServer(port, true); //withSSL
                    server.SslConfiguration.ServerCertificate = new X509Certificate2("/path/to/cert.pfx", "password for cert.pfx");
                    server.AddWebSocketService<WSSession>(svcPath);
                }
                server.Start();
                // Removing before adding keeps exactly one subscription, however many times Start
                // runs.
                SimpleLog.BROADCAST_LOG -= BroadcastLog;
                SimpleLog.BROADCAST_LOG += BroadcastLog;
                SimpleLog.Log("PGS WS handler started on (" + port + ").", SimpleLog.Severity.INF);
            }
            catch (Exception ex)
            {
                SimpleLog.Log(ex);
                // The error is logged and also rethrown, so the caller learns that the server did
                // not start.
                throw;
            }
        }//end start()

        public static void Stop()
        {
            try
            {
                if (server != null)
                {
                    server.Stop();
                    server = null;
                    SimpleLog.Log("PGS Web-socket stopped at port(" + port + ").", SimpleLog.Severity.INF);
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log(ex);
            }
        }//end Stop()

        protected override void OnOpen()
        {
            SimpleLog.Log("PGS OnOpen.", SimpleLog.Severity.INF);
            // The static broadcast methods reach clients only through this copy of the session
            // manager.
            SessionsProxy = Sessions;
            BroadcastPostponed();
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                // Binary frames are ignored, and only text is passed to the command processor.
                if (e.IsBinary == false && e.IsText)
                {
                    WSSessionCmds.Process(this, e.Data);
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log(ex);
                // The client gets the exception message back instead of losing the connection.
                Send(String.Format("Exception: {0}", ex.Message));
            }
        }

        //timeout地雷: httpServer必需回應，不然會連線不上
        public void Confirm(string msg)
        {
            Send(msg);
        }

        protected override void OnError(ErrorEventArgs e)
        {
            SimpleLog.Log("PGS OnError: " + e.Message, SimpleLog.Severity.INF);
            base.OnError(e);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            SimpleLog.Log("PGS OnClose: " + e.Reason, SimpleLog.Severity.INF);
            base.OnClose(e);
        }

        public static void BroadcastPostponed()
        {
            try
            {
                lock (postponedMsg)
                {
                    // If the proxy is still null, the first item throws and the list is not
                    // cleared, so the messages wait for a later flush.
                    foreach (string smsg in postponedMsg)
                    {
                        SessionsProxy.Broadcast(smsg);
                    }
                    postponedMsg.Clear();
                }
            }
            catch(Exception ex)
            {
                SimpleLog.Log(ex);
            }
        }
        public static void Broadcast(string msg)
        {
            try
            {
                // Queued messages are flushed first, so clients receive them before the new one.
                BroadcastPostponed();
                SessionsProxy.Broadcast(msg);
            }
            catch(Exception ex)
            {
                // Before any client has connected, the proxy is null, so the message is queued and
                // sent when a client opens.
                SimpleLog.Log(ex);
                lock (postponedMsg)
                    postponedMsg.Add(msg);
            }
        }
    }
}
