/*
 * Byte helpers: hex text to and from bytes, bytes to bits, and little-endian packing of an int.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PGS325CL
{
  public static class Utils
  {
    /// <summary>
    /// Uppercase hex, two digits a byte, no separators; for example {0x0A, 0xFF} gives "0AFF".
    /// </summary>
    public static string byte2HexString(byte[] data) => BitConverter.ToString(data).Replace("-", string.Empty);

    public static byte[] hexString2Byte(string hex)
    {
      // Two hex digits make one byte, and a trailing odd digit is ignored: "ABC" gives the single
      // byte 0xAB.
      var bytes = new byte[hex.Length / 2];
      for (int i = 0; i < bytes.Length; i++)
        bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
      return bytes;
    }

    /// <summary>One int, 0 or 1, a bit: 8 a byte, lowest bit first.</summary>
    public static int[] getValueByBit(byte[] data)
    {
      var bits = new int[data.Length * 8];
      for (int i = 0; i < bits.Length; i++)
        bits[i] = (data[i / 8] >> (i % 8)) & 1;
      return bits;
    }

    public static void putBytesToList(List<byte> list, byte[] bytes) => list.AddRange(bytes);

    /// <summary>The int's 4 bytes, lowest first.</summary>
    public static byte[] int2ByteArray(int value) =>
      new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };

    public static byte[] arraylistTobytes(List<byte> list) => list.ToArray();
  }
}
