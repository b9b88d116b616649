/*
 * Converts between byte arrays, hex strings and List<byte> buffers. The frame code builds bytes in
 * a List<byte> with putBytesToList and turns them into an array with arraylistTobytes, while
 * byte2HexString renders frames for logs and device ids.
 */
using System;
using System.Collections.Generic;

namespace TenetSDK.tenet.basics
{
    /// <summary>
    /// Raw数据指令数据处理
    /// </summary>
    class ByteUtils
    {
        /// <summary>
        /// 字节数组转为16进制字符串
        /// </summary>
        /// <param name="data">字节数组</param>
        /// <returns>16进制字符串</returns>
        public static String byte2HexString(Byte[] data)
        {
            // BitConverter gives uppercase pairs joined by dashes, e.g. {0x0A,0x1B} becomes
            // "0A-1B", so removing the dashes yields "0A1B"; null input throws.
            return BitConverter.ToString(data, 0).Replace("-", string.Empty);
        }

        /// <summary>
        /// 16进制的字符串转为字节数组
        /// </summary>
        /// <param name="hex">16进制的字符串</param>
        /// <returns></returns>
        public static byte[] hexString2Byte(String hex)
        {
            // The length is halved with integer division, so an odd trailing character is ignored
            // ("0A1" gives {0x0A}); a non-hex pair makes Convert throw.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int value = Convert.ToInt32(hex.Substring(i * 2, 2), 16);
                bytes[i] = (byte)value;
            }
            return bytes;
        }


        /// <summary>
        /// 字节数组转入到LIST列表
        /// </summary>
        /// <param name="list">字节数组列表</param>
        /// <param name="bytes">字节数组</param>
        public static void putBytesToList(List<Byte> list, byte[] bytes)
        {
            if (list != null && bytes != null && bytes.Length > 0)
            {
                for (int j = 0; j < bytes.Length; j++)
                {
                    list.Add(bytes[j]);
                }
            }
        }


        /// <summary>
        /// 列表转换为字节数组
        /// </summary>
        /// <param name="list">字节数组列表</param>
        /// <returns>字节数组</returns>
        public static byte[] arraylistTobytes(List<Byte> list)
        {
            if (list != null && list.Count > 0)
            {
                byte[] bytes = new byte[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    bytes[i] = list[i];
                }
                return bytes;
            }
            // A null or empty list gives null rather than an empty array.
            return null;
        }

    }
}
