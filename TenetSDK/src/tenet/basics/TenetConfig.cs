using System;

namespace TenetSDK.tenet.basics
{
    /**
    * @Title Tenet SDK Config 
    * @Description 全局信息配置类
    */
    class TenetConfig
    {
        /// <summary>
        /// UDP通信客户端端口
        /// </summary>
        public static int UDP_CLIENT_PORT = 8621;

        /// <summary>
        /// UDP通信服务端端口
        /// </summary>
        public static int UDP_SERVER_PORT = 8622;

        /// <summary>
        /// TCP通信通信端口
        /// </summary>
        public static int TCP_SERVER_PORT = 8623;

        /// <summary>
        /// 设备连接TCP服务器IP地址（取本机IP）
        /// </summary>
        public static String TCP_SERVER_IP = TDTools.getLocalIP();

        /// <summary>
        /// TCP通信心跳判断时长：单位（秒）
        /// </summary>
        public static int TCP_HEART_BEAT = 15;
    }
}
