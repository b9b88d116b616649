/*
 * Queues outgoing TCP messages and sends them from one background thread, each up to a set number
 * of times with a minimum gap between sends. The worker wakes every 50 ms, takes one holder off
 * the front, sends it if its interval has passed, and re-queues it at the end until its count is
 * reached. Every send opens a fresh connection, writes and closes. start must run before anything
 * is sent, and stop ends the loop only after the current pass.
 */
namespace TenetSDK.tenet.tcp
{
    using System;
    using System.Collections.Concurrent;
    using System.Net.Sockets;
    using System.Threading;
    using global::TenetSDK.tenet.basics;
    using global::TenetSDK.tenet.log;

    internal class Tenet_TCPSender
    {
        public static String TAG = "Tenet_TCPSender";

        /// <summary>
        /// Created lazily by addCmd or addItem, so the worker idles until the first command
        /// arrives.
        /// </summary>
        private ConcurrentQueue<DataHolder> queue;
        private Thread executor;
        private bool running = false;
        public void start()
        {
            if (null == executor)
            {
                executor = new Thread(task);
                executor.IsBackground = true;
            }
            running = true;
            executor.Start();
        }

        public void addCmd(String serverIP, int serverPort, byte[] data, int times, long period)
        {
            if (null == queue)
            {
                queue = new ConcurrentQueue<DataHolder>();
            }
            // New commands are dropped once 6666 are waiting; holders re-queued through addItem
            // bypass this limit.
            if (queue.Count < 6666)
            {
                queue.Enqueue(new DataHolder(serverIP, serverPort, data, times, period));
            }
        }

        private void addItem(DataHolder holder)
        {
            if (null == queue)
            {
                queue = new ConcurrentQueue<DataHolder>();
            }
            queue.Enqueue(holder);
        }

        public void stop()
        {
            running = false;
        }

        private void task()
        {
            while (running)
            {
                Thread.Sleep(50);
                try
                {
                    // Only one holder is handled per 50 ms pass, so with 10 queued holders each is
                    // checked about every 500 ms.
                    if (queue != null && queue.Count > 0)
                    {
                        long now = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                        DataHolder holder = null;
                        queue.TryDequeue(out holder);
                        if (null != holder)
                        {
                            // lastTime starts at 0, so the first send happens on the first check;
                            // e.g. times 3 with period 5000 sends now and then twice more at least
                            // 5 s apart, while times 0 is never sent and is dropped.
                            if (now - holder.lastTime >= holder.period && holder.sendTimes < holder.times)
                            {
                                sendData(holder.serverIP, holder.serverPort, holder.data);
                                // A send is counted even if sendData failed, because sendData logs
                                // and swallows its own exceptions.
                                holder.sendTimes++;
                                holder.lastTime = now;
                            }
                            if (holder.sendTimes < holder.times)
                            {
                                addItem(holder);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logcat.e(TAG, "task exception：" + e.ToString());
                }
            }
        }

        private void sendData(String serverIP, int serverPort, byte[] data)
        {
            try
            {
                Logcat.d(TAG, "sendData data：[" + ByteUtils.byte2HexString(data) + "] to(" + serverIP + ")");
                // The 100 ms sleep after flushing keeps the connection open briefly before using
                // disposes it; no reply is read.
                using (TcpClient tcpClient = new TcpClient(serverIP, serverPort))
                {
                    NetworkStream ns = tcpClient.GetStream();
                    ns.Write(data, 0, data.Length);
                    ns.Flush();
                    Thread.Sleep(100);
                    tcpClient.Close();
                }
            }
            catch (Exception e)
            {
                Logcat.e(TAG, "sendData exception：" + e.ToString());
            }
        }

        private class DataHolder
        {
            public String serverIP;
            public int serverPort;
            public byte[] data;
            public int times;
            public long period;
            /// <summary>
            /// Sends made so far and the millisecond time of the last one, both starting at 0.
            /// </summary>
            public int sendTimes;
            public long lastTime;

            public DataHolder(String serverIP, int serverPort, byte[] data, int times, long period)
            {
                this.serverIP = serverIP;
                this.serverPort = serverPort;
                this.data = data;
                this.times = times;
                this.period = period;
            }
        }

    }
}
