/*
 * Sends UDP datagrams asynchronously, with repeats. addCmd queues a payload with a repeat count, a
 * minimum interval and a destination, which defaults to the limited broadcast address. A
 * background thread wakes every 50 ms, takes one queued entry, sends it if its interval has passed
 * and it has sends left, and re-queues it while sends remain. The UdpClient is created on the
 * first send and closed by stop.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;

using System.Threading;
using System.Collections.Concurrent;

using TenetSDK.tenet.log;
using TenetSDK.tenet.basics;

namespace TenetSDK.tenet.udp
{
    /**
     * @Title Tenet UDP通信客户端
     * @Description UDP消息发送器
     *  消息发送方法：通过addCmd添加命令到列队通过线程异步发送
     */
    class Tenet_UDPSender
    {
        public static String TAG = "Tenet_UDPSender";

        private UdpClient client = null;

        private ConcurrentQueue<DataHolder> queue;

        private int port;

        private Thread executor;

        /// <summary>
        /// The worker loop checks this flag; stop clears it, which ends the loop after the current
        /// pass.
        /// </summary>
        private bool running = false;

        public Tenet_UDPSender(int port)
        {
            this.port = port;
        }

        /// <summary>
        /// 通过线程启动udp敬爱发送服务
        /// </summary>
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

        /// <summary>
        /// 停止发送服务并释放UDP客户端
        /// </summary>
        public void stop()
        {
            running = false;
            if (client != null)
            {
                client.Close();
                client = null;
            }
        }

        /// <summary>
        /// 添加命令到发送列队
        /// </summary>
        /// <param name="data">数据体</param>
        /// <param name="times">发送次数</param>
        /// <param name="period">发送间隔（毫秒）</param>
        public void addCmd(byte[] data, int times, long period)
        {
            addCmd(data, times, period, "255.255.255.255");
        }

        /// <summary>
        /// 添加命令到发送列队
        /// </summary>
        /// <param name="data">数据体</param>
        /// <param name="times">发送次数</param>
        /// <param name="period">发送间隔（毫秒）</param>
        public void addCmd(byte[] data, int times, long period, String sendIP)
        {
            if (null == queue)
            {
                queue = new ConcurrentQueue<DataHolder>();
            }
            // New commands are dropped silently once 6666 entries are waiting; entries re-queued
            // through addItem bypass this cap.
            if (queue.Count < 6666)
            {
                queue.Enqueue(new DataHolder(data, times, period, sendIP));
            }
        }

        /// <summary>
        /// 增加命令项到列队
        /// </summary>
        /// <param name="holder">命令数据体</param>
        private void addItem(DataHolder holder)
        {
            if (null == queue)
            {
                queue = new ConcurrentQueue<DataHolder>();
            }
            queue.Enqueue(holder);
        }

        /// <summary>
        /// Task异步任务线程
        /// </summary>
        private void task()
        {
            while (running)
            {
                // Only one entry is examined per 50 ms pass, so with n entries queued each is
                // revisited about every n×50 ms, and period acts as a minimum.
                Thread.Sleep(50);
                try
                {
                    if (queue != null && queue.Count > 0)
                    {
                        long time = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                        DataHolder holder = null;
                        queue.TryDequeue(out holder);
                        if (null == holder)
                        {
                            continue;
                        }
                        // lastTime starts at 0, so the first send happens on the first pass. For
                        // example, times 3 and period 1000 send at once and then at least 1 s
                        // apart, and after the third send the entry is not re-queued. A times
                        // value of 0 or less sends nothing and drops the entry.
                        if ((time - holder.lastTime) >= holder.period && holder.sendTimes < holder.times)
                        {
                            sendData(holder.data, holder.sendIP);
                            // sendData catches its own errors, so a failed send still counts
                            // toward times.
                            holder.sendTimes++;
                            holder.lastTime = time;
                        }
                        if (holder.sendTimes < holder.times)
                        {
                            addItem(holder);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    Logcat.e(TAG, "task exception：" + e.ToString());
                }
            }
        }

        /// <summary>
        /// 发送UDP数据
        /// </summary>
        /// <param name="data">数据体</param>
        private void sendData(byte[] data, String sendIP)
        {
            try
            {
                Logcat.d(TAG, "sendData data：["
                        + ByteUtils.byte2HexString(data) + "] to(" + sendIP + ")");
                // The destination port is the one given to the constructor; sendIP is parsed on
                // every send, and an unparsable address is logged and skipped.
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(sendIP), port);
                if (client == null)
                {
                    client = new UdpClient();
                }
                client.Send(data, data.Length, endPoint);
            }
            catch (System.Exception e)
            {
                Logcat.e(TAG, "sendData exception：" + e.ToString());
            }
        }


        /// <summary>
        /// 命令数据体
        /// </summary>
        private class DataHolder
        {
            public byte[] data;
            public int times;
            public long period;
            /// <summary>
            /// The worker thread updates sendTimes and lastTime to track repeats.
            /// </summary>
            public int sendTimes = 0;
            public long lastTime = 0;
            public String sendIP = "";
            public DataHolder(byte[] data, int times, long period, String sendIP)
            {
                this.data = data;
                this.times = times;
                this.period = period;
                this.sendIP = sendIP;
            }
        }
    }


}
