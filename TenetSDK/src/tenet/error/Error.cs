using System;

namespace TenetSDK.tenet.error
{
    /**
    * @Class Error
    * @Description 协议错误
    */
    class Error
    {
        /// <summary>
        /// 头部CRC校验失败：抛出携带该信息的异常
        /// </summary>
        /// <param name="msg">错误信息</param>
        public static void crc2ErrorException(String msg)
        {
            throw new Exception(msg);
        }
    }
}
