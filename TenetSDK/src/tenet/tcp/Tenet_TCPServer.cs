/*
 * Runs a TCP listener on the configured server IP and the given port, and answers each incoming
 * connection through ComCallback. A watch thread creates the listener and an accept thread
 * whenever none exists, checking every 5 seconds. After an accept failure clears the listener, it
 * is rebuilt on a later check. Each accepted client is handed to the thread pool, where one read
 * is passed to receiveTCPData and any returned bytes are written back before the connection is
 * closed.
 */
namespace TenetSDK.tenet.tcp
{
    using System;
    using System.Threading;
    using global::TenetSDK.tenet.basics;
    using System.Net.Sockets;
    using global::TenetSDK.tenet.log;
    using System.Net;

    internal class Tenet_TCPServer
    {
        private static String TAG = "Tenet_TCPServer";

        private Thread executor;
        private Thread serverExec;
        private ComCallback callback;

        private int port = 0;
        private TcpListener tcpListener;
        private bool running = false;
       
        public Tenet_TCPServer(ComCallback callback, int port)
        {
            this.callback = callback;
            this.port = port;
        }

        public void start()
        {
            if (null == executor)
            {
                executor = new Thread(WatchTask);
                executor.IsBackground = true;
            }
            running = true;
            executor.Start();
            // This cap applies to the whole process's thread pool, and the runtime rejects values
            // below the processor count.
            ThreadPool.SetMaxThreads(5, 5);
        }

        public void stop()
        {
            running = false;
            if (tcpListener != null)
            {
                // Stopping the listener makes a blocked AcceptTcpClient throw, which ends
                // ServerTask through its catch.
                tcpListener.Stop();
            }
        }

        private void WatchTask()
        {
            while (running)
            {
                if (tcpListener == null)
                {
                    tcpListener = new TcpListener(IPAddress.Parse(TenetConfig.TCP_SERVER_IP), port);
                    tcpListener.Start();
                    serverExec = new Thread(ServerTask);
                    serverExec.IsBackground = true;
                    serverExec.Start();
                }
                // A lost listener is replaced within about 5 seconds, and the IP is read from
                // TenetConfig each time a new one is created.
                Thread.Sleep(5*1000);
            }
        }

        private void ServerTask()
        {
            if (tcpListener != null)
            {
                try
                {
                    while (true)
                    {
                        Logcat.i(TAG, "TCPServer wait receiving...");
                        TcpClient tcpClient = tcpListener.AcceptTcpClient();
                        HandleTask task = new HandleTask();
                        task.tcpClient = tcpClient;
                        task.callback = callback;
                        ThreadPool.QueueUserWorkItem(new WaitCallback(task.doProcess));
                    }
                }
                catch (Exception e)
                {
                    // Clearing the field is what lets WatchTask create a new listener and accept
                    // thread.
                    tcpListener.Stop();
                    tcpListener = null;
                    Logcat.e(TAG, "AcceptTcpClient error："+e.ToString());
                }
            }  
        }

        private class HandleTask
        {
            public TcpClient tcpClient = null;
            public ComCallback callback = null;
            public void doProcess(Object param)
            {
                if (null == tcpClient)
                    return;

                try
                {
                    IPAddress addr = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address;
                    int readLen = 0;
                    // Only one Read of at most 128 bytes is made; e.g. 11 or more bytes go to the
                    // callback, while 10 or fewer are ignored and the client is simply closed.
                    byte[] aResults = new byte[128];
                    NetworkStream ns = tcpClient.GetStream();
                    readLen = ns.Read(aResults, 0, aResults.Length);
                    if (readLen > 10)
                    {
                        byte[] data = new byte[readLen];
                        System.Array.Copy(aResults, data, readLen);
                        // The callback gets the remote address as text and an exact-length copy of
                        // what was read; a null result means no reply is written.
                        byte[] reply = callback.receiveTCPData(addr.ToString(), data);
                        if (null != reply)
                        {
                            Logcat.d(TAG, "send data [" + ByteUtils.byte2HexString(reply) + "] to " + addr.ToString());
                            ns.Write(reply, 0, reply.Length);
                            ns.Flush();
                        }
                    }
                }
                catch (Exception e)
                {
                    Logcat.e(TAG, "doProcess error："+e.ToString());
                }
                finally
                {
                    // This close runs after success, failure or a short read alike, so every
                    // accepted client is closed.
                    try{
                        tcpClient.Close();
                    }catch(Exception e){
                        Logcat.e(TAG, "error：" + e.ToString());
                    }
                    
                }
            }
        }

    }
}
