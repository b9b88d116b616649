/*
 * Holds one protocol frame as public fields, filled either by the TDTools unpacker or by the
 * constructors for outgoing replies.
 */
using System.Net.Sockets;

namespace TenetSDK.tenet.basics
{
    /**
    * @Class Package
    * @Description 数据封装
    */
    class TDPackage
    {
      public int seqNum;
      public byte sign;
      public short version;
      public byte deviceType;
      public short deviceID;
      public byte cmd;
      /// <summary>
      /// Packing writes the data bytes only when this equals data.Length.
      /// </summary>
      public int dataLen;
      public byte[] data;

      /// <summary>
      /// The packer does not read this; the TCP reply sets it to LEN_HEAD plus the data length.
      /// </summary>
      public int len = 0;

      public static int LEN_HEAD = 19;

      public TDPackage()
      {
      }

      public TDPackage(int seqNum, byte sign, short version, byte deviceType , short deviceID,
              byte cmd, int dataLen, byte[] data)
      {
          this.seqNum = seqNum;
          this.sign = sign;
          this.version = version;
          this.deviceType = deviceType;
          this.deviceID = deviceID;
          this.cmd = cmd;
          this.dataLen = dataLen;
          this.data = data;
      }
      public TDPackage(int seqNum, byte sign, short version, byte deviceType, short deviceID,
              byte cmd)
      {
          this.seqNum = seqNum;
          this.sign = sign;
          this.version = version;
          this.deviceType = deviceType;
          this.deviceID = deviceID;
          this.cmd = cmd;
      }

      /// <summary>
      /// Short form for frames sent from this side: sign, version and device type come from
      /// TenetCmd, deviceID is 0, and dataLen stays 0 with no data.
      /// </summary>
      public TDPackage(int seqNum, byte cmd)
      {
          this.seqNum = seqNum;
          this.sign = TenetCmd.SIGN;
          this.version = TenetCmd.VERSION;
          this.deviceType = TenetCmd.DEVICE_TYPE;
          this.deviceID = 0;
          this.cmd = cmd;
      }
    }

}
