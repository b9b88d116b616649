/*
 * Plays controllers against the agent's controller server. Frames from Helpers.Frame are sent from
 * loopback addresses that the test binds, so the server sees each controller under its own IP.
 * Each test calls StartServer, which starts the server only once for the shared fixture. Each test
 * also uses its own controller id and address, so rows in the shared database do not collide.
 * Results are checked in the replies, reduced to command byte and data hex, in pushes and posts,
 * and through the SQLite providers.
 */
using PGS325Agent;
using PGS325CL;
using PGS325CL.Provider;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The controller server as TryConnectServer starts it, and test code in the
/// controllers' place. The scan broadcasts: these tests run in a private network namespace.
/// </summary>
[Collection("agent")]
public class ControllerTests
{
  readonly AgentFixture agent;
  public ControllerTests(AgentFixture agent) => this.agent = agent;

  static byte[] Report(int online, int state, int length = 40)
  {
    var states = new byte[length];
    states[0] = (byte)online;
    states[20] = (byte)state;
    return states;
  }

  /// <summary>
  /// The controller id goes ahead of the data, as hex bytes, inside the frame.
  /// </summary>
  static byte[]? Send(string ip, string id, byte cmd, byte[] data, bool goodCrc = true) =>
    Helpers.Exchange(ip, Helpers.Frame(cmd, Utils.hexString2Byte(id).Concat(data).ToArray(), goodCrc));

  /// <summary>The reply's cmd and data.</summary>
  static string Reply(byte[]? frame) => frame == null ? "none" : $"{frame[10]:X2}:{Utils.byte2HexString(frame.Skip(15).ToArray())}";

  static ControllerNode Register(string ip, string id)
  {
    Assert.StartsWith("95:15" + ip.Split('.').Aggregate("", (h, b) => h + int.Parse(b).ToString("X2")), Reply(Send(ip, id, 0x15, new byte[0])));
    Helpers.WaitFor(() => new SQLiteControllerProvider().GetDeviceByMAC(id) != null, 20000);
    return new SQLiteControllerProvider().GetDeviceByMAC(id)!;
  }

  /// <summary>
  /// The scan reaches a controller, whose answer registers it and gets its net params (its own
  /// address and the server's) under a sequence number of their own.
  /// </summary>
  [Fact]
  public void ScannedControllerIsRegistered()
  {
    agent.StartServer();
    const string id = "A1A2A3A4A5A6A7A8A9AAABAC";
    using (var device = new UdpClient(new IPEndPoint(IPAddress.Any, 8621)))
    using (var own = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.5"), 0)))
    {
      // With a receive timeout, a scan that never comes fails the test instead of hanging it.
      device.Client.ReceiveTimeout = 10000;
      TenetSDK.TenetSDK.setConfig("abc", Config.agentConfig.TenetServerPort);
      Program.Agent!.Server.Scan_PGS_Devices();
      var from = new IPEndPoint(IPAddress.Any, 0);
      var scan = device.Receive(ref from);
      // The scan frame is cmd 0x10.
      Assert.Equal("10:157F0000017E", $"{scan[10]:X2}:{Utils.byte2HexString(scan.Skip(15).ToArray())}");
      var answer = Helpers.Frame(0x90, new byte[] { 0, 0 }.Concat(Utils.hexString2Byte(id)).Concat(new byte[] { 0 }).ToArray());
      // The controller's 0x90 answer goes to the agent on UDP 8622.
      own.Send(answer, answer.Length, new IPEndPoint(IPAddress.Loopback, 8622));
      byte[] setIp;
      // Frames are skipped until the set-IP frame, cmd 0x11, arrives.
      do
        setIp = device.Receive(ref from);
      while (setIp[10] != 0x11);
      // The set-IP frame's first four bytes must differ from the scan's.
      Assert.NotEqual(scan.Take(4), setIp.Take(4));
      Assert.Equal("157F000005" + "7F000001" + "00000000", Utils.byte2HexString(setIp.Skip(15).Take(13).ToArray()));
    }
    Helpers.WaitFor(() => new SQLiteControllerProvider().GetDeviceByMAC(id) != null, 20000);
    var node = new SQLiteControllerProvider().GetDeviceByMAC(id)!;
    Assert.Equal("127.0.0.5", node.ip);
    // A scanned controller is stored with scan_ultrasonic 1; ReportRules shows that sensor
    // discovery depends on this flag.
    Assert.Equal(1, node.scan_ultrasonic);
    // Net params now answer with the address registered from the scan.
    Assert.StartsWith("95:157F000005", Reply(Send("127.0.0.5", id, 0x15, new byte[0])));
  }

  /// <summary>Reports discover then change sensors, pushed to clients and posted under their spaces.</summary>
  [Fact]
  public void UltraReportReachesClientsAndEndpoint()
  {
    agent.StartServer();
    const string id = "0102030405060708090A0B0C";
    Register("127.0.0.6", id);
    var posted = new BlockingCollection<string>();
    using (var client = new Client().Login())
    using (var endpoint = new HttpListener())
    {
      // The client completes a state round trip before the report whose push it waits for.
      client.Ask("state");
      // The test listens on the agent's configured endpoint and stands in for the service that
      // receives space posts, collecting each body.
      endpoint.Prefixes.Add(Config.agentConfig.PosotEndPoint);
      endpoint.Start();
      Task.Run(() =>
      {
        while (endpoint.IsListening)
        {
          var context = endpoint.GetContext();
          posted.Add(new System.IO.StreamReader(context.Request.InputStream).ReadToEnd());
          context.Response.Close();
        }
      });
      Assert.Equal("B0:00", Reply(Send("127.0.0.6", id, 0x30, Report(0b11, 0b11))));
      Assert.NotNull(client.Next(t => t.Contains("\"command\":\"state\"") && t.Contains($" {id} 127.0.0.6")));
      Assert.Equal(1, new SQLiteSensorProvider().GetSensorByMacAndCode(id, 1, 1)!.state);
      // 0b01 clears bit 1, so sensor 1 drops to state 0 and A-002 is posted again with state 0.
      Assert.Equal("B0:00", Reply(Send("127.0.0.6", id, 0x30, Report(0b11, 0b01))));
      Assert.Equal(0, new SQLiteSensorProvider().GetSensorByMacAndCode(id, 1, 1)!.state);
      // Three bodies are taken, waiting up to 5 s each; a missing one becomes "". The first two
      // may come in either order, but the change must come third.
      var bodies = Enumerable.Range(0, 3).Select(_ => posted.TryTake(out var b, 5000) ? b : "").ToList();
      Assert.Contains("{\"space\":\"A-001\",\"online\":1,\"state\":1}", bodies);
      Assert.Contains("{\"space\":\"A-002\",\"online\":1,\"state\":1}", bodies);
      Assert.Equal("{\"space\":\"A-002\",\"online\":1,\"state\":0}", bodies[2]);
    }
  }

  /// <summary>
  /// Reports that are short, repeated, with a bad head, or come while the handler is stopped are
  /// refused, and net params then answer the controller's own address; lot numbers are refused;
  /// only a scanning controller discovers sensors.
  /// </summary>
  [Fact]
  public void ReportRules()
  {
    agent.StartServer();
    const string id = "B1B2B3B4B5B6B7B8B9BABBBC";
    var node = Register("127.0.0.7", id);
    // A frame with a bad check byte gets no reply at all.
    Assert.Equal("none", Reply(Send("127.0.0.7", id, 0x30, Report(1, 1), goodCrc: false)));
    // Lot numbers (cmd 0x23) are refused with 7F.
    Assert.Equal("A3:7F", Reply(Send("127.0.0.7", id, 0x23, new byte[16])));
    // While the handler is stopped, net params are still answered with the controller's address,
    // but reports are refused.
    agent.StartServer().Stop();
    Assert.StartsWith("95:157F000007", Reply(Send("127.0.0.7", id, 0x15, new byte[0])));
    Assert.Equal("B0:7F", Reply(Send("127.0.0.7", id, 0x30, Report(1, 1))));
    agent.StartServer().Play();
    // After Play, a 30-byte block is refused as short.
    Assert.Equal("B0:7F", Reply(Send("127.0.0.7", id, 0x30, Report(1, 1, 30))));
    // Scanning is turned off for this controller and saved, so the reports below cannot discover
    // sensors.
    node.scan_ultrasonic = 0;
    new SQLiteControllerProvider().AddOrUpdateDevice(node, BizObject.CurrentUser);
    // The first well-formed report is accepted. Sending the same report again is refused as
    // repeated.
    Assert.Equal("B0:00", Reply(Send("127.0.0.7", id, 0x30, Report(1, 1))));
    Assert.Equal("B0:7F", Reply(Send("127.0.0.7", id, 0x30, Report(1, 1))));
    Assert.Null(new SQLiteSensorProvider().GetSensorByMacAndCode(id, 1, 0));
    // The accepted report leaves no sensor and no stored states, only zeros.
    Assert.Equal(new byte[40], new SQLiteSensorProvider().GetRecentStatesByControllerMac(id));
  }

  /// <summary>A reserved bay goes to its controller as its line's bit; the finders find.</summary>
  [Fact]
  public void ReservedLotReachesController()
  {
    var handler = agent.StartServer();
    const string id = "C1C2C3C4C5C6C7C8C9CACBCC";
    Register("127.0.0.8", id);
    var states = Report(0, 0);
    states[4] = states[24] = 1 << 5;
    Assert.Equal("B0:00", Reply(Send("127.0.0.8", id, 0x30, states)));
    var recent = new SQLiteSensorProvider().GetRecentStatesByControllerMac(id);
    // The stored recent states equal the block sent, byte for byte.
    Assert.Equal(states, recent);
    // The test listens on the controller's own address at the server port, where the agent
    // connects to send the reservation frames.
    var device = new TcpListener(IPAddress.Parse("127.0.0.8"), Config.agentConfig.TenetServerPort);
    device.Start();
    try
    {
      // Each call accepts one connection from the agent, reads one frame and reduces it with
      // Reply.
      Func<string> received = () =>
      {
        using (var tcp = device.AcceptTcpClient())
        {
          var buf = new byte[256];
          int n = tcp.GetStream().Read(buf, 0, buf.Length);
          return Reply(buf.Take(n).ToArray());
        }
      };
      handler.ReserveUltra(id, 2, 5);
      Assert.Equal("31:" + id + "00000000" + "20000000" + new string('0', 24), received());
      Assert.Equal(1, handler.findUltra(id, 2, 5).is_private);
      handler.UnReserveUltra(id, 2, 5);
      // Unreserving sends all five ints as zero.
      Assert.Equal("31:" + id + new string('0', 40), received());
    }
    finally
    {
      // The listener is stopped even on failure, so the address and port are freed.
      device.Stop();
    }
    Assert.Equal(id, handler.findNodeByIP("127.0.0.8").mac);
    Assert.Equal("127.0.0.8", handler.findNodeByMac(id).ip);
    Assert.Null(handler.findScreen(id, 0));
    // The first argument becomes the controller's stored ip.
    handler.setIPByMac("127.0.0.9", id, "127.0.0.10");
    Assert.Equal("127.0.0.9", handler.findNodeByMac(id).ip);
  }
}
