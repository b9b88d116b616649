/*
 * Routes device traffic between the transport classes and the platform callback. Start creates TCP
 * and UDP servers that pass received bytes back here through ComCallback, along with TCP and UDP
 * senders. receiveTCPData unpacks a frame, gets the answer data from the platform for each command
 * and returns a packed reply. receiveUDPData turns timely scan responses into TenetSDK.SetNetParam
 * calls.
 */
using System;
using System.Linq;
using TenetSDK.tenet.basics;
using TenetSDK.tenet.log;
using TenetSDK.tenet.tcp;
using TenetSDK.tenet.udp;

namespace TenetSDK.tenet.server
{
    /**
    * Tenet服务管理
    */
    class TenetServer : ComCallback
    {
        public static String TAG = "TenetServer";
        public Tenet_TCPServer tcpServer = null;			// TCP 通信服务
        public Tenet_TCPSender tcpSender = null;			// TCP 发送通道
        public Tenet_UDPServer udpServer = null;			// UDP 通信服务
        public Tenet_UDPSender udpSender = null;			// UDP 发送通
        public TenetCallback callback = null;			// Platform 回调接口
        /// <summary>
        /// Holds the millisecond tick of the last UDP scan; scan responses are acted on only within
        /// 60 seconds of it.
        /// </summary>
        public long udpScanTime = 0;						// UDP扫描后连接TCP有效时间

        private bool active = false;

        public TenetServer(TenetCallback callback)
        {
            this.callback = callback;
        }


        /**
         * 启动服务
         */
        public void Start()
        {
            if(!active)
            {
                Logcat.i(TAG, "start TenetServer");
                
                // Each transport is created fresh here because Stop discards the old instances;
                // the servers get this object as their receive callback.
                tcpServer = new Tenet_TCPServer(this, TenetConfig.TCP_SERVER_PORT);		// TCP
                tcpServer.start();
                tcpSender = new Tenet_TCPSender();
                tcpSender.start();

                udpServer = new Tenet_UDPServer(this, TenetConfig.UDP_SERVER_PORT);		// UDP
                udpServer.start();
                udpSender = new Tenet_UDPSender(TenetConfig.UDP_CLIENT_PORT);
                udpSender.start();
                active = true;
            }
        }

        public void Stop()
        {
            if (active)
            {
                tcpServer.stop();
                tcpSender.stop();
                udpServer.stop();
                udpSender.stop();
            }
            // References are cleared even when the server is not active, and active is reset, so
            // the next Start builds new objects and threads instead of reusing stopped ones.
            tcpServer = null;
            tcpSender = null;
            udpServer = null;
            udpSender = null;
            active = false;
        }
        /**
         * TCP 数据接收回调
         *
         * 所有来源于设备的TCP请求都会通过该回调交予Dragon Sign 处理，Raw数据经过协议栈
         * 解包及校验后将上报的信息按照模型的非结构化数据直接提供给使用者，这种弱耦合的方式
         * 使得用户能够更容易的扩展以及维护相关业务逻辑。而备服务器端SDK当提供了相关的
         * Byte2Json的和Json2Byte的基础示例程序供使用者参考。
         *
         * @param ip   请求设备端IP地址
         * @param data 请求数据体
         */
        byte[] ComCallback.receiveTCPData(String ip, byte[] data)
        {
            Logcat.d(TAG, "reciveTCPData：["
                    + ByteUtils.byte2HexString(data) + "] form(" + ip + ")");
            TDPackage p = TDTools.byte2Package(data);
            // byte2Package returns null for null input or input shorter than 16 bytes, and then no
            // reply bytes are returned.
            if (null == p)
            {
                return null;
            }
            // 初始化设备响应
            TDPackage ack = new TDPackage(p.seqNum, TenetCmd.SIGN, TenetCmd.VERSION , TenetCmd.DEVICE_TYPE,
                p.deviceID, (byte) (p.cmd + TenetCmd.REP_ADD));

            // The ack above echoes seqNum and deviceID and adds REP_ADD to the command, e.g. 0x30
            // becomes 0xB0; the byte cast wraps, so 0x90 would become 0x10.
            byte[] subData = null;
            String id = null;
            if (p.cmd == TenetCmd.TCP_NET_PARAM)
            {							//「Pipe」设置网络参数
                // The first 12 data bytes are the device key, rendered as a 24-character hex id;
                // shorter data gives a shorter id.
                byte[] key = p.data.Take(12).ToArray();
                id = ByteUtils.byte2HexString(key);
                // 获取网络参数
                String ipAddr = callback.GetNetParam(ip, id, p.deviceType, p.deviceID);		// 平台回调
                if (!TDTools.isIPAddr(ipAddr))
                {
                    ipAddr = ip;
                }
                // The payload is the chosen device IP, this host's TCP server IP and four zero
                // bytes (12 bytes); makeCRCData then prepends the command byte and appends the
                // XOR, making 14 bytes in all.
                subData = TDTools.Param2Bytes(ipAddr, TenetConfig.TCP_SERVER_IP, null);
                subData = TDTools.makeCRCData(subData);
            }
            else if (p.cmd == TenetCmd.TCP_ULTRA_MSG)
            {						// 「Ultra」上报
                byte[] key = p.data.Take(12).ToArray();
                id = ByteUtils.byte2HexString(key);			// 获取硬币数据体
                // Up to 40 bytes after the key form the report body. The reply is one byte: 0x00
                // when the platform accepts the report and 0x7F otherwise.
                byte[] body = p.data.Skip(12).Take(40).ToArray();
                bool flag = callback.UltraReport(ip, id, body);		// 平台回调
                if (!flag)
                {
                    subData = new byte[] { 0x7F };
                }
                else
                {
                    subData = new byte[] { 0x00 };
                }
            }
            else if (p.cmd == TenetCmd.TCP_SET_LOTNUM_BY_NODE)
            {		// 锁设备号
                byte[] key = p.data.Take(12).ToArray();
                id = ByteUtils.byte2HexString(key);
                // 获取节点锁的数据体
                byte[] body = p.data.Skip(12).Take(16).ToArray();
                // Bytes 12–27 go to the platform, whose returned bytes become the reply data; null
                // falls back to the single byte 0x7F.
                subData = callback.GetLotNums(ip, id, body);		// 平台回调
                if (null == subData)
                {
                    subData = new byte[] { 0x7F };
                }
            }
            // Commands not handled above leave subData null, so the reply is the header alone with
            // dataLen 0.
            int subDataLen = 0;
            if (null != subData)
            {
                subDataLen = subData.Length;
            }
            ack.dataLen = subDataLen;
            ack.data = subData;
            ack.len = TDPackage.LEN_HEAD + subDataLen;
            // 写通道
            return TDTools.package2Byte(ack);
        }

        /**
         * UDP数据接收回调
         *
         * 所有来源于设备的UDP请求都会通过该回调交予Dragon Sign 处理，Raw数据经过协议栈
         * 解包及校验后将上报的信息按照模型的非结构化数据直接提供给使用者，这种弱耦合的方式
         * 使得用户能够更容易的扩展以及维护相关业务逻辑。而备服务器端SDK当提供了相关的
         * Byte2Json的和Json2Byte的基础示例程序供使用者参考。
         *
         * @param ip   请求设备端IP地址
         * @param data 请求数据体
         */
        void ComCallback.receiveUDPData(String ip , byte[] data)
        {
            Logcat.d(TAG, "reciveUDPData：["
                + ByteUtils.byte2HexString(data) + "] form(" + ip + ")");
            TDPackage p = TDTools.byte2Package(data);
            if (null != p)
            {
                try
                {
                    byte[] subData = p.data;
                    // Only scan responses (UDP_SCAN plus REP_ADD) are handled, and only when the
                    // data is longer than 13 bytes, because the key is read from bytes 2–13.
                    if (p.cmd == (TenetCmd.UDP_SCAN + TenetCmd.REP_ADD)
                            && null != subData && subData.Length > 13)
                    {
                        //增加此处判断规则，对于UDP扫描响应的数据包
                        //在60秒有效时间内接收该数据包，才调用（SetNetParam）方法，
                        //实现连接远程TCP服务器
                        long tick = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                        // While udpScanTime is still at its initial 0, the difference is the whole
                        // millisecond tick count, so responses are ignored until the field holds a
                        // time within the last minute.
                        if ((tick - udpScanTime) < 60000)
                        {
                            byte[] key = subData.Skip(2).Take(12).ToArray();
                            String id = ByteUtils.byte2HexString(key);
                            String ipAddr = callback.GetNetParam(ip, id, p.deviceType, p.deviceID);
                            if (!TDTools.isIPAddr(ipAddr))
                            {
                                ipAddr = ip;
                            }
                            TenetSDK.SetNetParam(ipAddr, id, p.deviceID);
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Any exception from the platform callback or SetNetParam is logged, and the
                    // datagram is dropped.
                    Logcat.e(TAG, "reciveUDPData error:" + e.Message);
                }
            }
        }
    }
}
