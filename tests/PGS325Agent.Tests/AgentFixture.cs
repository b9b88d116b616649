/*
 * The agent as the service host starts it: Program.Main (under plain Mono ServiceBase.Run returns at
 * once), then OnStart, on the agent's own App.config and a fresh database. Helpers: a command
 * websocket client and the controller's frames.
 */
using PGS325Agent;
using PGS325Agent.SVC_CODE;
using PGS325CL;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using WebSocketSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("agent")]
public class AgentCollection : ICollectionFixture<AgentFixture> { }

public class AgentFixture
{
  public AgentFixture()
  {
    foreach (var old in new[] { "pgs325.db", "logs" }.Select(f => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f)))
      if (Directory.Exists(old))
        Directory.Delete(old, true);
      else
        File.Delete(old);
    typeof(PGSLicense).Assembly.EntryPoint.Invoke(null, null);
    typeof(ServiceBase).GetMethod("OnStart", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
      .Invoke(Program.Agent, new object[] { new string[0] });
    Helpers.WaitFor(() => File.Exists(SimpleLog.FileName) && File.ReadAllText(SimpleLog.FileName).Contains("SCHEDULE:"), 20000);
  }

  bool serverStarted;

  /// <summary>What TryConnectServer starts once the licence is active; the handler works as under one.</summary>
  public PGSServerHandler StartServer()
  {
    if (!serverStarted)
    {
      if (PGSServerHandler.OnStateChanged == null)
        PGSServerHandler.OnStateChanged += WSSessionCmds.OnStateChanged;
      Program.Agent!.Server.StartTenetServer();
      PGSLicense.OnVerify = WSSessionCmds.OnLicenseVerify;
      serverStarted = true;
      Thread.Sleep(500);
    }
    return Program.Agent!.Server.handler!;
  }
}

public static class Helpers
{
  public static void WaitFor(Func<bool> condition, int ms = 8000)
  {
    var end = DateTime.Now.AddMilliseconds(ms);
    while (!condition())
    {
      Assert.True(DateTime.Now < end, "timed out");
      Thread.Sleep(50);
    }
  }

  /// <summary>
  /// A controller's frame as TDTools.byte2Package reads it: a 19-byte head, its fields, then their
  /// XOR as the check byte and 3 zero bytes; then the data.
  /// </summary>
  public static byte[] Frame(byte cmd, byte[] data, bool goodCrc = true)
  {
    var f = new List<byte> { 1, 0, 0, 0, 0x7F, 0, 1, 0x01, 7, 0, cmd };
    f.AddRange(BitConverter.GetBytes(data.Length));
    byte x = 0;
    f.ForEach(b => x ^= b);
    f.AddRange(new byte[] { (byte)(goodCrc ? x : x ^ 1), 0, 0, 0 });
    f.AddRange(data);
    return f.ToArray();
  }

  /// <summary>Sends one frame from a controller's own address and returns the reply, or null for none.</summary>
  public static byte[]? Exchange(string fromIp, byte[] frame)
  {
    using (var tcp = new System.Net.Sockets.TcpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Parse(fromIp), 0)))
    {
      tcp.Connect("127.0.0.1", Config.agentConfig.TenetServerPort);
      var s = tcp.GetStream();
      s.Write(frame, 0, frame.Length);
      s.ReadTimeout = 5000;
      var buf = new byte[256];
      int n = s.Read(buf, 0, buf.Length);
      return n == 0 ? null : buf.Take(n).ToArray();
    }
  }
}

/// <summary>A client of the command websocket.</summary>
public class Client : IDisposable
{
  readonly BlockingCollection<string> inbox = new BlockingCollection<string>();
  readonly WebSocket ws;
  public string token = "";

  public Client(string path = "/pgs", int port = 0)
  {
    ws = new WebSocket($"ws://127.0.0.1:{(port > 0 ? port : Config.agentConfig.PGS_Port)}{path}");
    ws.OnMessage += (s, e) => inbox.Add(e.Data);
    ws.Connect();
  }

  public void SendText(string text) => ws.Send(text);

  public void Send(string command) => SendText(new PGSProtocol("test") { command = command, authtoken = token }.Message);

  /// <summary>The next text that matches, skipping others; null when none comes in time.</summary>
  public string? Next(Func<string, bool> match, int ms = 5000)
  {
    var end = DateTime.Now.AddMilliseconds(ms);
    while (inbox.TryTake(out var text, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
      if (match(text))
        return text;
    return null;
  }

  /// <summary>The reply to a command: the next message that carries the command sent.</summary>
  public PGSProtocol Ask(string command, string? replyCommand = null)
  {
    Send(command);
    var text = Next(t => PGSProtocol.Analyze(t).command == (replyCommand ?? command.Split(' ')[0]));
    Assert.NotNull(text);
    return PGSProtocol.Analyze(text!);
  }

  public Client Login()
  {
    token = Ask($"login {Config.agentConfig.AdminUser} {Config.agentConfig.AdminPassword}").authtoken;
    Assert.StartsWith("authtoken:", token);
    return this;
  }

  public void Dispose() => ws.Close();
}
