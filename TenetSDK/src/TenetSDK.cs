/*
 * Static entry point of the SDK. Start wraps the caller's TenetCallback in one TenetServer and
 * keeps it in a static field, and every command method reads that field. Each command method first
 * checks that server and its sender, and does nothing if Start has not succeeded yet. Commands are
 * built as TDPackage objects by the two build helpers, which share one sequence counter. They are
 * then turned into bytes with TDTools.package2Byte and queued on the server's UDP or TCP sender
 * rather than sent at once. setConfig changes the shared TenetConfig values that later commands
 * read.
 */
namespace TenetSDK
{
    using System;
    using System.Collections.Generic;
    using tenet.basics;
    using tenet.server;
    using global::TenetSDK.tenet.log;

    public class TenetSDK
    {
        /// <summary>
        /// Null until Start receives a non-null callback; each such Start call replaces it with a
        /// new server.
        /// </summary>
        private static TenetServer service;

        /// <summary>
        /// SDK 启动函数
        /// </summary>
        /// <param name="callback">回调方法</param>
        /// <returns>返回启动结果</returns>
        public static int Start(TenetCallback callback)
        {
            // A null callback leaves any earlier server in place and returns 0; otherwise the
            // result is 1.
            if(null != callback)
            {
                service = new TenetServer(callback);
                service.Start();
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// 自定义参数（可选）
        /// </summary>
        /// <param name="serverIP">服务器IP</param>
        /// <param name="tcpPort">端口</param>
        public static void setConfig(String serverIP, int tcpPort)
        {
            // An invalid IP string keeps the previous server IP, while the port is stored without
            // any check.
            if (TDTools.isIPAddr(serverIP))
            {
                TenetConfig.TCP_SERVER_IP = serverIP;
            }
            TenetConfig.TCP_SERVER_PORT = tcpPort;
        }

        private static void Reset()
        {
            if(service != null && null != service.udpSender)
            {
                TDPackage pkg = buildUDPPackage(TenetCmd.UDP_RESET, null);
                service.udpSender.addCmd(TDTools.package2Byte(pkg), 1, 200L);
            }
        }

        private static void Restart()
        {
            if (service != null && null != service.udpSender)
            {
                TDPackage pkg = buildUDPPackage(TenetCmd.UDP_RESTART, null);
                service.udpSender.addCmd(TDTools.package2Byte(pkg), 1, 200L);
            }
        }

        /// <summary>
        /// 扫描网络中网棒设备（返回设备信息）
        /// </summary>
        public static void ScanDevice()
        {
            if (service != null && service.udpSender != null && null!=service.callback)
            {
                byte[] ipBytes = TDTools.ipToBytes(TenetConfig.TCP_SERVER_IP);
                TDPackage pkg = buildUDPPackage(TenetCmd.UDP_SCAN, ipBytes);
                pkg.deviceType = 0;
                // The scan start time, in milliseconds derived from DateTime.Now.Ticks, is stored
                // on the server before the scan command is queued.
                service.udpScanTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                service.udpSender.addCmd(TDTools.package2Byte(pkg), 3, PERIOD_NORMAL);
            }
        }

        /// <summary>
        /// 设置IP地址
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="cpuId"></param>
        /// <param name="deviceID"></param>
        public static void SetNetParam(String ip, String cpuId, Int16 deviceID)
        {
            if (service != null && null != service.udpSender)
            {
                // The payload carries the requested device IP together with the configured server
                // IP, and deviceID is set on the header below.
                byte[] data = TDTools.Param2Bytes(ip, TenetConfig.TCP_SERVER_IP, null);
                TDPackage pkg = buildUDPPackage(TenetCmd.UDP_SET_IP, data);
                pkg.deviceType = 0;
                pkg.deviceID = deviceID;
                service.udpSender.addCmd(TDTools.package2Byte(pkg), 1, PERIOD_NORMAL);
            }
        }

        /// <summary>
        /// 设置刷碼指示灯状態
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="cpuId"></param>
        /// <param name="data"></param>
        public static void SetReservedLot(String ip, String cpuId, byte[] data)
        {
            if (service != null && null != service.tcpSender)
            {
                // The payload is the bytes parsed from the hex cpuId string followed by the
                // caller's data bytes, in that order.
                var buffer = new List<byte>();

                ByteUtils.putBytesToList(buffer, ByteUtils.hexString2Byte(cpuId));
                ByteUtils.putBytesToList(buffer, data);
                TDPackage pkg = buildTCPPackage(TenetCmd.TCP_SPECIALLOT, ByteUtils.arraylistTobytes(buffer));
                // Queued on the TCP sender for the given device IP and the configured TCP port,
                // with a count of 1 and PERIOD_NORMAL, so the call returns before any connection
                // is made.
                service.tcpSender.addCmd(ip, TenetConfig.TCP_SERVER_PORT, TDTools.package2Byte(pkg), 1, PERIOD_NORMAL);
            }

        }

        /// <summary>
        /// Period value passed with queued commands; the TCP sender compares periods in
        /// milliseconds, so 5000 means 5 seconds there.
        /// </summary>
        public static long PERIOD_NORMAL = 5000L;
        /// <summary>
        /// Shared by both build helpers, so UDP and TCP packages draw from one sequence that runs 0
        /// up to int.MaxValue - 1 and then restarts at 0.
        /// </summary>
        private static int seqNum = 0;
        private static TDPackage buildUDPPackage(byte cmd, byte[] data)
        {
            if (seqNum >= int.MaxValue)
            {
                seqNum = 0;
            }
            TDPackage pkg = new TDPackage(seqNum++, cmd);
            int dataLen = 0;
            if (data != null && data.Length > 0)
            {
                // Only a non-empty UDP payload goes through makeCRCData, and dataLen is taken
                // afterwards, so it counts the bytes that call returns; null or empty data gives
                // dataLen 0.
                data = TDTools.makeCRCData(data);
                dataLen = data.Length;
            }
            pkg.dataLen = dataLen;
            pkg.data = data;
            pkg.len = TDPackage.LEN_HEAD + dataLen;
            return pkg;
        }

        /// <summary>
        /// Same as buildUDPPackage except the payload is used unchanged; e.g. 12 payload bytes give
        /// dataLen 12 and len LEN_HEAD + 12.
        /// </summary>
        private static TDPackage buildTCPPackage(byte cmd, byte[] data)
        {
            if (seqNum >= int.MaxValue)
            {
                seqNum = 0;
            }
            TDPackage pkg = new TDPackage(seqNum++, cmd);
            int dataLen = 0;
            if (null != data)
            {
                dataLen = data.Length;
            }
            pkg.dataLen = dataLen;
            pkg.data = data;
            pkg.len = TDPackage.LEN_HEAD + dataLen;
            return pkg;
        }
    }

    
}
