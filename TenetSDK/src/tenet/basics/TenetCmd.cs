namespace TenetSDK.tenet.basics
{
    /**
    * @Title Tenet SDK Cmd 
    * @Description 全局协议常量类
    */
    internal class TenetCmd
    {
        /// <summary>
        /// 帧头字符
        /// </summary>
        public static byte SIGN = 0x7F;

        /// <summary>
        /// 协议版本
        /// </summary>
        public static short VERSION = 0x0100;

        /// <summary>
        /// 主机类型
        /// </summary>
        public static byte DEVICE_TYPE = 0x80;

        /// <summary>
        /// 响应信息
        /// </summary>
        public static byte REP_ADD = 0x80;

        /// <summary>
        /// 搜索局域网内rs232 设备
        /// </summary>
        public static byte UDP_SCAN = 0x10;

        /// <summary>
        /// 响应 搜索局域网内rs232 设备
        /// </summary>
        public static byte REP_UDP_SCAN = 0x90;

        /// <summary>
        /// 设置硬币机UDP模式
        /// </summary>
        public static byte UDP_SET_IP = 0x11;

        /// <summary>
        /// 设置硬币机灯光参数
        /// </summary>
        public static byte UDP_SET_LED_PARAM = 0x12;

        /// <summary>
        /// 设置硬币机批次号
        /// </summary>
        public static byte UDP_SET_LOTNUM = 0x13;

        /// <summary>
        /// 硬币机复位
        /// </summary>
        public static byte UDP_RESET = 0x14;

        /// <summary>
        /// 将硬币机连接设置为Pipe模式
        /// </summary>
        public static byte TCP_NET_PARAM = 0x15;

        /// <summary>
        /// 重启设备
        /// </summary>
        public static byte UDP_RESTART = 0x16;

        /// <summary>
        /// 设置硬币机屏幕文字
        /// </summary>
        public static byte TCP_SET_SCREEN_TITLE = 0x20;

        /// <summary>
        /// 设置硬币机批次号
        /// </summary>
        public static byte TCP_SET_LOTNUM = 0x21;

        /// <summary>
        /// 设置硬币机批次号(节点)
        /// </summary>
        public static byte TCP_SET_LOTNUM_BY_NODE = 0x23;

        /// <summary>
        /// 上报所有硬币信息
        /// </summary>
        public static byte TCP_ULTRA_MSG = 0x30;

        /// <summary>
        /// 上报特殊币信息
        /// </summary>
        public static byte TCP_SPECIALLOT = 0x31;

        /// <summary>
        /// 锁机上报
        /// </summary>
        public static byte TCP_LOCK_MSG = 0x40;

        /// <summary>
        /// 锁定/解锁硬币机器
        /// </summary>
        public static byte TCP_LOCK_CONTROL = 0x41;
    }
}
