namespace TenetSDK
{
    using System;

    public interface TenetCallback
    {
        /// <summary>
        /// 實施報告（上報无人机状态）
        /// </summary>
        /// <param name="ip">IP地址</param>
        /// <param name="mac">mac地址</param>
        /// <param name="states">设备状态</param>
        /// <returns>true=>successed, false->failed</returns>
        bool UltraReport(string ip, string mac, byte[] states);

        /// <summary>
        /// 接收数据（uint8*8，8台低档無人機的前景時間）
        /// </summary>
        /// <param name="ip">IP地址</param>
        /// <param name="mac">mac地址</param>
        /// <param name="states">设备状态</param>
        /// <returns>無人機的前景時間, ms</returns>
        byte[] GetLotNums(string ip, string mac, byte[] states);

        /// <summary>
        /// 獲取网络参数（文本格式）
        /// </summary>
        /// <param name="ip"></param>
        /// <returns>返回网络参数</returns>
        string GetNetParam(string ip, string mac, int deviceType, Int16 deviceID);

    }
}
