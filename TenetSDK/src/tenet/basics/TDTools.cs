/*
 * Implements the wire format and helpers around it. package2Byte and byte2Package convert a
 * TDPackage to and from bytes, and makeCRC supplies the XOR check byte used both to verify
 * received headers and to seal network-parameter payloads built by Param2Bytes and makeCRCData.
 * isIPAddr and ipToBytes handle dotted IPv4 strings, and getLocalIP picks the local address that
 * TenetConfig publishes as the TCP server IP. Multi-byte fields use BitConverter, so they are in
 * the host's byte order, which is little-endian on x86 and x64.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using TenetSDK.tenet.error;

namespace TenetSDK.tenet.basics
{
    /**
     * @Class TenetTools
     * @Description 公共函数库
     */
    class TDTools
    {

        /**
         * 封装数据体
         * @param p
         * @return
         */
        public static byte[] package2Byte(TDPackage p)
        {
            // Fields go out in declaration order with no padding: seqNum 4 bytes, sign 1, version
            // 2, deviceType 1, deviceID 2, cmd 1 and dataLen 4, giving 15 bytes before any data.
            List<Byte> bytes = new List<byte>();
            // int seqNum;
            ByteUtils.putBytesToList(bytes, BitConverter.GetBytes(p.seqNum));
            // byte sign;
            bytes.Add(p.sign);
            // short version;
            ByteUtils.putBytesToList(bytes, BitConverter.GetBytes(p.version));
            // byte deviceType;
            bytes.Add(p.deviceType);
            // short deviceID;
            ByteUtils.putBytesToList(bytes, BitConverter.GetBytes(p.deviceID));
            // byte cmd;
            bytes.Add(p.cmd);
            // int dataLen;
            ByteUtils.putBytesToList(bytes, BitConverter.GetBytes(p.dataLen));
            // byte[] data;
            if (p.dataLen > 0 && null != p.data && p.data.Length == p.dataLen)
            {
                // The body is appended only when dataLen is positive and equals data.Length;
                // otherwise the frame is just the 15 field bytes, still stating dataLen.
                foreach (byte b in p.data)
                {
                    bytes.Add(b);
                }
            }
            return ByteUtils.arraylistTobytes(bytes);
        }

        /**
         * 解包成结构化数据包
         * @param data
         * @return 结构化数据包
         */
        public static TDPackage byte2Package(byte[] data)
        {
            // 头部字段读取至第16个字节（CRC位），不足则无法解包
            if (null == data || data.Length < 16)
            {
                return null;
            }
            // data receives every byte from offset LEN_HEAD on, regardless of the dataLen field
            // read below.
            byte[] head = data.Take(TDPackage.LEN_HEAD).ToArray();
            byte[] subData = data.Skip(TDPackage.LEN_HEAD).Take(data.Length - TDPackage.LEN_HEAD).ToArray();//手工实现CopyOf
            TDPackage p = new TDPackage();
            // seqNum
            p.seqNum = BitConverter.ToInt32(head.Take(4).ToArray(), 0);
            // sign
            p.sign = head[4];
            // version
            p.version = BitConverter.ToInt16(head.Skip(5).Take(2).ToArray(), 0);
            // deviceType
            p.deviceType = head[7];
            // deviceID
            p.deviceID = BitConverter.ToInt16(head.Skip(8).Take(2).ToArray(), 0);
            // cmd
            p.cmd = head[10];
            // dataLen
            p.dataLen = BitConverter.ToInt32(head.Skip(11).Take(4).ToArray(), 0);
            // data
            p.data = subData;
            // Byte 15 is the header check byte, the XOR of bytes 0–14 computed with makeCRC and
            // compared here.
            byte bHeadcrc = head[15];
            byte bCrc = makeCRC(head.Take(15).ToArray());
            if (bHeadcrc != bCrc)
            {
                Error.crc2ErrorException("Head Crc Error form(" + head.ToString() + ")");
            }
            return p;
        }

        /**
         * 合成通讯参数
         * @param ip1
         * @param ip2
         * @param param
         * @return
         */
        public static byte[] Param2Bytes(string ip1, string ip2, string param)
        {
            List<Byte> list = new List<byte>();
            // IP Address
            string[] sAry = ip1.Split('.');
            foreach (string item in sAry)
            {

                // Each dotted part is parsed as a decimal byte, so a part above 255 or a
                // non-number throws; a dotted quad yields four bytes.
                list.Add(Convert.ToByte(item));
            }

            // 第二个IP地址
            list.AddRange(ipToBytes(ip2));
            // Four zero bytes follow the two addresses, so with two dotted quads the fixed part is
            // 12 bytes before the optional ASCII param.
            int i = 4;
            while (i != 0)
            {
                list.Add(0);
                i--;
            }

            // 参数内容
            byte[] bb = null;
            if (null != param)
            {
                bb = System.Text.Encoding.ASCII.GetBytes(param);
                foreach (byte b in bb)
                {
                    list.Add(b);
                }
            }
            return list.ToArray();
        }

        /**
         * 合成有效数据结构
         *
         * [命令] + [数据] + [CRC校验]
         *
         * @param data
         * @return
         */
        public static byte[] makeCRCData(byte[] data)
        {
            // The command byte sits outside the check because only the data is XORed: data
            // {0x0A,0x0B} gives {0x15,0x0A,0x0B,0x01}.
            List<Byte> list = new List<byte>();
            // 增加协议呢
            list.Add(TenetCmd.TCP_NET_PARAM);

            // 数据区
            ByteUtils.putBytesToList(list, data);

            // CRC校验位
            list.Add(makeCRC(data));
            return ByteUtils.arraylistTobytes(list);
        }

        /**
     * 制作数据体CRC校验位
     * @param data
     * @return
     */
        public static byte makeCRC(byte[] data)
        {
            // Returns the XOR of all the bytes, e.g. {0x01,0x02,0x04} gives 0x07; an empty array
            // makes data[0] throw, so callers must pass at least one byte.
            byte temp = data[0];
            for (int i = 1; i < data.Length; i++)
            {
                temp ^= data[i];
            }
            return temp;
        }

        /// <summary>
        /// 正则表达式判断String是否是以小数点分格式的IP地址
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool isIPAddr(String str)
        {
            // Tests only the shape of four dotted groups of 1–3 digits; whether the whole string
            // must match depends on PatternCheck. Callers treat false as a cue to fall back to the
            // requesting device's IP.
            return new PatternCheck(@"(\d{1,3}\.){3}(\d{1,3})").Check(str);
        }

        /// <summary>
        /// 以小数点分格式的IP地址转为4字节数组
        /// </summary>
        /// <param name="ip">IP地址</param>
        /// <returns>4字节数组</returns>
        public static byte[] ipToBytes(String ip)
        {
            // The result has one byte per dotted part, so its length follows the input rather than
            // being fixed at four.
            return ip.Split('.').Select(item => Convert.ToByte(item)).ToArray();
        }

        /// <summary>
        /// 获取本机IP地址
        /// </summary>
        /// <returns>IP地址</returns>
        public static String getLocalIP()
        {
            // This literal is returned if no adapter qualifies or if enumeration throws.
            String localIP = "192.168.1.101";
            try
            {
                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface adapter in adapters)
                {
                    IPInterfaceProperties adapterProperties = adapter.GetIPProperties();

                    // NOTE:一些Mac 地址开头的虚拟或无效网卡
                    String macString = adapter.GetPhysicalAddress().ToString();
                    if (macString.StartsWith("0050") || macString.StartsWith("0005")
                        || macString.StartsWith("000F") || macString.StartsWith("0014"))
                    {
                        continue;
                    }
                    // Only adapters with a gateway count. Among them, each IPv4 unicast address
                    // whose first part is not 127, 0 or 169 overwrites localIP, so the last match
                    // across all adapters wins.
                    if (adapterProperties.GatewayAddresses.FirstOrDefault() != null)
                    {
                        foreach (UnicastIPAddressInformation ip in adapterProperties.UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily.ToString() == "InterNetwork")
                            {
                                String[] p = ip.Address.ToString().Split('.');
                                if (p[0] == "127" || p[0] == "0" || p[0] == "169")
                                {
                                    continue;
                                }
                                localIP = ip.Address.ToString();
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {

            }
            return localIP;
        }
    }
}
