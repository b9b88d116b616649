/*
 * Receives UDP datagrams on a fixed port and hands them to a ComCallback on a separate thread. A
 * receive thread blocks on the socket and queues each datagram with its sender's IP. A process
 * thread drains the queue every 50 ms and calls receiveUDPData in arrival order. Both loops run
 * while client is non-null, so stop ends them by clearing and closing it.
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
     * @Title Tenet UDP 通讯Server服务
     * @Description 用于接收客户端发送来的相应及上报信息
     */
    class Tenet_UDPServer
    {
        public static String TAG = "Tenet_UDPServer";

        private UdpClient client = null;

        private ConcurrentQueue<DataHolder> queue;

        private ComCallback callback;
        private int port;

        public Tenet_UDPServer(ComCallback callback , int port){
            this.callback = callback;
            this.port = port;
        }

        /// <summary>
        /// 处理RAW数据
        /// </summary>
        /// <param name="data">RAW数据</param>
        private void addData(byte[] data,string ip) {
            if (null == queue)
            {
                queue = new ConcurrentQueue<DataHolder>();
            }
            // Datagrams that arrive while 6666 are already waiting are dropped.
            if (queue.Count < 6666)
            {
                queue.Enqueue(new DataHolder(data, ip));
            }
        }

        private Thread serverExec;
        private Thread handleExec;
        /// <summary>
        /// 启动UDP数据服务
        /// </summary>
        public void start()
        {
            // Binding the port here throws if the port is already in use, before either thread
            // starts.
            client = new UdpClient(port);
            if (null == serverExec)
            {
                serverExec = new Thread(receiveData);
                serverExec.IsBackground = true;
            }
            serverExec.Start();
    

            if (null == handleExec)
            {
                handleExec = new Thread(process);
                handleExec.IsBackground = true;
            }
            handleExec.Start();
        }

        /// <summary>
        /// 停止UDP数据服务
        /// </summary>
        public void stop()
        {
            // client is cleared before Close, so the blocked Receive fails, the error is logged,
            // and both loops then see null and exit.
            UdpClient c = client;
            client = null;
            if (c != null)
            {
                c.Close();
            }
        }

        /// <summary>
        /// 启动线程持续接受客户端UDP数据
        /// </summary>
        private void receiveData()
        {
            byte[] revData = null;
            IPEndPoint point = null;
            try
            {
                point = new IPEndPoint(IPAddress.Any, port);
            }
            catch (Exception e)
            {
                Logcat.e(TAG, "init fail：" + e.ToString());
            }
            while (client != null)
            {
                try
                {
                    Logcat.i(TAG, "UDPServer wait receiving...");
                    // Receive overwrites point with the sender's endpoint, and the source IP is
                    // taken from it.
                    revData = client.Receive(ref point);
                    String ip = point.Address.ToString();
                    addData(revData,ip);
                }
                catch (Exception e)
                {
                    Logcat.e(TAG, "recived error：" + e.ToString());
                }
            }

        }

        /// <summary>
        /// 通过线程处理UDP队列中的数据再通过回调函数发送出去
        /// </summary>
        private void process()
        {
            while (client != null)
            {
                Thread.Sleep(50);
                try
                {
                    // The whole queue is drained on each pass; an exception from the callback ends
                    // the pass and leaves later entries for the next one.
                    while (queue != null && queue.Count > 0)
                    {
                        DataHolder obj = null;
                        queue.TryDequeue(out obj);
                        if (null == obj)
                        {
                            continue;
                        }
                        // Callbacks run on this thread one at a time, so the receive thread keeps
                        // reading while a slow callback works.
                        callback.receiveUDPData(obj.ip, obj.data);
                    }
                }
                catch (System.Exception e)
                {
                    Logcat.e(TAG, "process error：" + e.ToString());
                }
            }
        }


        /// <summary>
        /// UDP RAW数据体
        /// </summary>
        private class DataHolder
        {
            public byte[] data;
            public string ip;
            public DataHolder(byte[] data, string ip)
            {
                this.data = data;
                this.ip = ip;
            }
        }

    }
}
