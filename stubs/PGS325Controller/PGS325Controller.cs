// A stand-in PGS325 controller board (a device) for runs here, not the real thing.
// Answers the Tenet UDP scan, asks the server for net params, sends state reports over
// TCP (one frame per connection) and prints the reserved-lot command it is sent.
// Frames it sends: 19-byte head (seq, 0x7F, 0x0100, type, id, cmd, dataLen, check byte, 3 zero
// bytes) then data; byte2Package wants the check byte (head[15]) == XOR of head bytes 0..14.
// Frames the SDK sends have a 15-byte head (package2Byte writes no check bytes).
namespace PGS325Controller
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    internal static class Program
    {
        private const int ScanPort = 8621;          // TenetConfig.UDP_CLIENT_PORT
        private const int ServerUdpPort = 8622;     // TenetConfig.UDP_SERVER_PORT
        private const int HeadLen = 19;
        private const byte DeviceType = 0x01;

        private static IPAddress ownIp, serverIp;
        private static int serverPort, lotPort, delayMs = 1000, seq = 0;
        private static byte[] id;
        private static short deviceId;

        private const string Usage =
            "usage: PGS325Controller.exe <own-ip> <id-hex24> <server-ip> <server-port> [--lot-port N] [--delay MS] [report-hex ...]\n"
            + "  own-ip 127.0.0.x of this device; id-hex24 its 12-byte id; server-ip/port the Tenet TCP server\n"
            + "  --lot-port N: TCP port on own-ip for reserved-lot 0x31 (default server-port); --delay MS: before each send (1000)\n"
            + "  report-hex: 80 hex chars = 20 online + 20 state bytes (a shorter one is sent as given)\n"
            + "Sends net-param 0x15, then one report 0x30 per report-hex; listens UDP 0.0.0.0:8621; runs until killed.";

        private static int Main(string[] args)
        {
            List<byte[]> reports = new List<byte[]>();
            try
            {
                ownIp = IPAddress.Parse(args[0]);
                id = Hex(args[1]);
                if (id.Length != 12)
                    throw new ArgumentException("id must be 24 hex chars");
                serverIp = IPAddress.Parse(args[2]);
                serverPort = int.Parse(args[3]);
                lotPort = serverPort;
                for (int i = 4; i < args.Length; i++)
                {
                    if (args[i] == "--lot-port")
                        lotPort = int.Parse(args[++i]);
                    else if (args[i] == "--delay")
                        delayMs = int.Parse(args[++i]);
                    else
                        reports.Add(Hex(args[i]));
                }
            }
            catch (Exception)
            {
                Console.WriteLine(Usage);
                return 2;
            }
            Console.SetOut(TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }));
            deviceId = ownIp.GetAddressBytes()[3];
            Log("id " + ToHex(id) + " deviceID " + deviceId + ", server " + serverIp + ":" + serverPort
                + ", listening udp 0.0.0.0:" + ScanPort + " and tcp " + ownIp + ":" + lotPort);
            UdpClient rx = new UdpClient();     // scan / set-ip arrive as broadcasts to 255.255.255.255:8621
            rx.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            rx.Client.Bind(new IPEndPoint(IPAddress.Any, ScanPort));
            TcpListener lot = new TcpListener(ownIp, lotPort);
            lot.Start();
            new Thread(() => UdpLoop(rx)) { IsBackground = true }.Start();
            new Thread(() => LotLoop(lot)) { IsBackground = true }.Start();

            Thread.Sleep(delayMs);
            Exchange("net-param", 0x15, id);
            foreach (byte[] states in reports)
            {
                Thread.Sleep(delayMs);
                Exchange("report(" + states.Length + " state bytes)", 0x30, id.Concat(states).ToArray());
            }
            Log("sends done; still listening (kill to stop)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void UdpLoop(UdpClient rx)
        {
            UdpClient tx = new UdpClient(new IPEndPoint(ownIp, 0));
            while (true)
            {
                try
                {
                    IPEndPoint from = null;
                    Frame f = new Frame(rx.Receive(ref from));
                    Log("udp <- " + from + " " + f);
                    if (f.Cmd == 0x10)
                    {
                        // data: 2 lead bytes, the 12-byte id (server reads [2..13]), xor of the id
                        byte[] reply = new byte[2].Concat(id).Concat(new[] { Xor(id, 0, 12) }).ToArray();
                        byte[] frame = BuildFrame(0x90, reply);
                        tx.Send(frame, frame.Length, new IPEndPoint(from.Address, ServerUdpPort));
                        Log("scan -> answered 0x90 to " + from.Address + ":" + ServerUdpPort + " data " + ToHex(reply));
                    }
                    else if (f.Cmd == 0x11)
                        Log("set-ip for deviceID " + f.DevId + (f.DevId == deviceId ? " (me)" : " (not me)"));
                }
                catch (Exception e)
                {
                    Log("udp error: " + e.Message);
                }
            }
        }

        private static void LotLoop(TcpListener listener)
        {
            while (true)
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        client.ReceiveTimeout = 5000;
                        Frame f = new Frame(ReadAll(client.GetStream()));
                        Log("tcp lot <- " + client.Client.RemoteEndPoint + " " + f);
                        if (f.Cmd == 0x31 && f.Data.Length >= 32)
                        {
                            string lotId = ToHex(f.Data.Take(12).ToArray());
                            Log("reserved lot for id " + lotId + (lotId == ToHex(id) ? " (me)" : " (not me)"));
                            for (int line = 0; line < 5; line++)
                                Log("  line " + (line + 1) + " mask 0x" + BitConverter.ToInt32(f.Data, 12 + 4 * line).ToString("X8"));
                        }
                    }
                }
                catch (Exception e)
                {
                    Log("lot listener error: " + e.Message);
                }
            }
        }

        private static void Exchange(string what, byte cmd, byte[] data)
        {
            byte[] frame = BuildFrame(cmd, data);
            try
            {
                using (TcpClient client = new TcpClient(new IPEndPoint(ownIp, 0)))
                {
                    client.ReceiveTimeout = 5000;
                    client.Connect(serverIp, serverPort);
                    client.GetStream().Write(frame, 0, frame.Length);
                    Log(what + " -> cmd 0x" + cmd.ToString("X2") + " frame " + ToHex(frame));
                    Log(what + " <- " + new Frame(ReadAll(client.GetStream())));
                }
            }
            catch (Exception e)
            {
                Log(what + " failed: " + e.Message);
            }
        }

        private static byte[] BuildFrame(byte cmd, byte[] data)
        {
            byte[] frame = new byte[HeadLen + data.Length];
            BitConverter.GetBytes(Interlocked.Increment(ref seq)).CopyTo(frame, 0);
            frame[4] = 0x7F;
            BitConverter.GetBytes((short)0x0100).CopyTo(frame, 5);
            frame[7] = DeviceType;
            BitConverter.GetBytes(deviceId).CopyTo(frame, 8);
            frame[10] = cmd;
            BitConverter.GetBytes(data.Length).CopyTo(frame, 11);
            frame[15] = Xor(frame, 0, 15);
            data.CopyTo(frame, HeadLen);
            return frame;
        }

        private class Frame
        {
            public byte Cmd;            // 0 when the bytes are not a frame
            public short DevId;
            public byte[] Data;

            // Accepts the SDK's 15-byte-head frames and this stub's own 19-byte-head frames.
            public Frame(byte[] buf)
            {
                Data = buf;
                if (buf.Length < 15 || buf[4] != 0x7F)
                    return;
                Cmd = buf[10];
                DevId = BitConverter.ToInt16(buf, 8);
                Data = buf.Skip(buf.Length == HeadLen + BitConverter.ToInt32(buf, 11) ? HeadLen : 15).ToArray();
            }

            public override string ToString()
            {
                string note = Cmd == 0 ? " (not a frame)" : "";
                if (Cmd == 0x95 || Cmd == 0x10 || Cmd == 0x11)
                    note = " (ip " + string.Join(".", Data.Skip(1).Take(4)) + ")";
                else if (Cmd == 0xB0 && Data.Length >= 1)
                    note = Data[0] == 0 ? " (accepted)" : " (refused)";
                return "cmd 0x" + Cmd.ToString("X2") + " deviceID " + DevId + " data " + ToHex(Data) + note;
            }
        }

        private static byte[] ReadAll(Stream s)
        {
            MemoryStream ms = new MemoryStream();
            s.CopyTo(ms);                   // until the peer closes (or the 5 s receive timeout throws)
            return ms.ToArray();
        }

        private static byte Xor(byte[] b, int start, int count)
        {
            return b.Skip(start).Take(count).Aggregate((byte)0, (x, y) => (byte)(x ^ y));
        }

        private static byte[] Hex(string s)
        {
            return Enumerable.Range(0, (s.Length + 1) / 2)     // an odd length makes Substring throw
                .Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();
        }

        private static string ToHex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "");
        }

        private static void Log(string msg)
        {
            Console.WriteLine("[ctrl " + ownIp + "] " + msg);    // Console.Out is synchronized, autoflush
        }
    }
}
